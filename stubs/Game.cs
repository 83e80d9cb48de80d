// Stand-in for the game's terrain types, written only from what the plug-in calls and says in its comments.
using System;
using System.Collections.Generic;
using UnityEngine;
public class TerrainModifier { public enum PaintType { Dirt, Cultivate, Paved, Reset } }
public class TerrainOp { public class Settings { public TerrainModifier.PaintType m_paintType; public bool m_paintHeightCheck; public float m_paintRadius; } }
public class Heightmap : MonoBehaviour
{
    // Every map in the world, searched by FindHeightmap.
    public static readonly List<Heightmap> Loaded = new List<Heightmap>();
    public int m_width; public float m_scale;
    readonly float[,] heights;
    // Heights are local and indexed [x, z], 0 through width on both axes; position is the map's centre.
    public Heightmap(Vector3 position, float scale, float[,] heights) { transform.position = position; m_scale = scale; m_width = heights.GetLength(0) - 1; this.heights = heights; Loaded.Add(this); }
    public float GetHeight(int x, int z) { return heights[x, z]; }
    public static Heightmap FindHeightmap(Vector3 point) { float height; return Loaded.Find(map => map.GetWorldHeight(point, out height)); }
    public bool GetWorldHeight(Vector3 point, out float height)
    {
        float fx = (point.x - transform.position.x) / m_scale + m_width / 2, fz = (point.z - transform.position.z) / m_scale + m_width / 2;
        height = 0f;
        if (!(fx >= 0f && fz >= 0f && fx <= m_width && fz <= m_width)) return false;
        int x = Math.Min((int)fx, m_width - 1), z = Math.Min((int)fz, m_width - 1); float tx = fx - x, tz = fz - z;
        // Bilinear between the four vertices of the cell that holds the point.
        height = (heights[x, z] * (1 - tx) + heights[x + 1, z] * tx) * (1 - tz) + (heights[x, z + 1] * (1 - tx) + heights[x + 1, z + 1] * tx) * tz + transform.position.y;
        return true;
    }
}
public class TerrainComp : MonoBehaviour
{
    public Heightmap m_hmap;
    // The paint type on each vertex of m_hmap, [x, z], null where none was painted.
    public TerrainModifier.PaintType?[,] m_paintMask;
    public void PaintCleared(Vector3 worldPos, Vector3 levelPos, TerrainOp.Settings settings)
    {
        int width = m_hmap.m_width; float scale = m_hmap.m_scale; Vector3 origin = m_hmap.transform.position;
        if (m_paintMask == null) m_paintMask = new TerrainModifier.PaintType?[width + 1, width + 1];
        float level = levelPos.y - origin.y;
        for (int x = 0; x <= width; x++)
            for (int z = 0; z <= width; z++)
            {
                float dx = origin.x + (x - width / 2) * scale - worldPos.x, dz = origin.z + (z - width / 2) * scale - worldPos.z;
                if (dx * dx + dz * dz > settings.m_paintRadius * settings.m_paintRadius) continue;
                if (settings.m_paintHeightCheck && m_hmap.GetHeight(x, z) > level) continue;
                m_paintMask[x, z] = settings.m_paintType;
            }
    }
}
