// The start: loads the plug-in as the mod loader does, reads the maps and paints one as the game does.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using SlopeSafePaving;
using UnityEngine;

if (args.Length < 5 || !Enum.TryParse(args[0], out TerrainModifier.PaintType type))
{
    Console.WriteLine("usage: dotnet run --project example -- <Dirt|Cultivate|Paved|Reset> <x> <z> <radius> <map> [<neighbour map>...]");
    return 1;
}
var plugin = new Plugin();
// Unity calls these private messages by name.
void Call(string message) => typeof(Plugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
Call("Awake");
Heightmap[] maps = args.Skip(4).Select(Load).ToArray();
var terrain = new TerrainComp { m_hmap = maps[0] };
var point = new Vector3(Number(args[1]), 0f, Number(args[2]));
terrain.PaintCleared(point, point, new TerrainOp.Settings { m_paintType = type, m_paintRadius = Number(args[3]) });
for (int z = 0; z <= maps[0].m_width; z++) Console.WriteLine(string.Concat(Enumerable.Range(0, maps[0].m_width + 1).Select(x => terrain.m_paintMask[x, z] == null ? '.' : '#')));
Call("OnDestroy");
return 0;

static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
// First line: centre x y z and scale; then one row of heights a z, x = 0 first.
static Heightmap Load(string path)
{
    float[][] rows = File.ReadAllLines(path).Where(line => line.Trim().Length > 0).Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Number).ToArray()).ToArray();
    var heights = new float[rows.Length - 1, rows.Length - 1];
    for (int z = 1; z < rows.Length; z++) for (int x = 0; x < rows[z].Length; x++) heights[x, z - 1] = rows[z][x];
    float[] head = rows[0];
    return new Heightmap(new Vector3(head[0], head[1], head[2]), head[3], heights);
}
