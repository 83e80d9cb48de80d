/*
 * Keeps paved-road painting off terrain steeper than a configured angle. Awake binds the settings
 * and has Harmony rewrite TerrainComp.PaintCleared. The transpiler inserts a call to AllowPaint at
 * the point where each grid vertex has either passed or bypassed the paint height check, and a
 * false result takes the loop's skip branch. AllowPaint samples vertex heights around the point,
 * reading neighbouring heightmaps past the map's edge, and hands them to SlopeRule, which compares
 * terrain gradients against the tangent of the maximum angle. The config entries are static and
 * shared, and AllowPaint lets all paint through while Enabled is still unbound.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
namespace SlopeSafePaving
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        const string Guid = "cz.calvivo.slopesafepaving";
        const string Name = "Slope Safe Paving";
        const string Version = "1.0.4";
        /// <summary>
        /// These entries are null until Awake binds them and are read by PavingPatch.AllowPaint
        /// each time paint is applied.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> MaxSlope;
        internal static ConfigEntry<int> EdgeProtection;
        internal static ConfigEntry<bool> UseWideEdgeProtection;
        Harmony harmony;
        /// <summary>
        /// Settings are bound before patching so the startup log and the guard read bound values.
        /// </summary>
        void Awake()
        {
            Enabled = Config.Bind("Paving", "Enabled", true, "Skip steep terrain when painting paved roads.");
            MaxSlope = Config.Bind("Paving", "MaxSlopeDegrees", 45f, new ConfigDescription("Maximum terrain slope to pave, in degrees. Lower values protect gentler slopes too.", new AcceptableValueRange<float>(0f, 89f)));
            UseWideEdgeProtection = Config.Bind("Paving", "UseWideEdgeProtection", false, "False: check only terrain triangles touching the paint point, allowing paving closer to cliff edges. True: use the wider protective margin from version 1.0.1.");
            EdgeProtection = Config.Bind("Paving", "EdgeProtectionCells", 1, new ConfigDescription("Extra grid cells checked only when UseWideEdgeProtection is true. Ignored by the default local triangle filter.", new AcceptableValueRange<int>(1, 2)));
            harmony = new Harmony(Guid);
            try
            {
                harmony.PatchAll(typeof(Plugin).Assembly);
                Logger.LogInfo("Slope Safe Paving " + Version + " loaded. Maximum paving slope: " + MaxSlope.Value + "; edge mode: " + (UseWideEdgeProtection.Value ? "wide, cells=" + EdgeProtection.Value : "local terrain triangles"));
            }
            catch (Exception exception)
            {
                // Any patch applied before the exception is removed, so the game runs without the
                // guard rather than with a partial rewrite.
                harmony.UnpatchSelf();
                Logger.LogError("Slope Safe Paving could not patch this game version; filter is inactive. " + exception);
            }
        }
        void OnDestroy() { if (harmony != null) harmony.UnpatchSelf(); }
    }
    /// <summary>
    /// Only a Transpiler is declared here, so Harmony rewrites the method body and adds no prefix
    /// or postfix.
    /// </summary>
    [HarmonyPatch(typeof(TerrainComp), "PaintCleared")]
    internal static class PavingPatch
    {
        /// <summary>
        /// Returns true to let the original code paint vertex (x, z) and false to skip it; the
        /// inserted IL passes the same map, x and z that the method gives to GetHeight.
        /// </summary>
        internal static bool AllowPaint(Heightmap map, int x, int z, TerrainOp.Settings settings)
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value) return true;
            if (settings == null || settings.m_paintType != TerrainModifier.PaintType.Paved) return true;
            // From here on only paved paint is being decided, so missing data skips the vertex
            // instead of painting it.
            if (map == null || Plugin.MaxSlope == null || Plugin.UseWideEdgeProtection == null || Plugin.EdgeProtection == null) return false;
            float scale = map.m_scale;
            if (scale <= 0f || float.IsNaN(scale) || float.IsInfinity(scale)) return false; // never touch a world whose scale we cannot prove
            float degrees = Plugin.MaxSlope.Value;
            bool wideEdge = Plugin.UseWideEdgeProtection.Value;
            Vector3 origin = map.transform.position;
            // The default mode samples the centre and six neighbours, which are the vertices of
            // the six grid triangles that share the centre.
            if (!wideEdge)
            {
                var heights = new LocalHeights
                {
                    Center = Sample(map, origin, x, z, scale),
                    West = Sample(map, origin, x - 1, z, scale),
                    East = Sample(map, origin, x + 1, z, scale),
                    South = Sample(map, origin, x, z - 1, scale),
                    North = Sample(map, origin, x, z + 1, scale),
                    NorthWest = Sample(map, origin, x - 1, z + 1, scale),
                    SouthEast = Sample(map, origin, x + 1, z - 1, scale),
                };
                return SlopeRule.AllowsLocalSurface(heights, scale, degrees);
            }
            // The setting is clamped to 1 or 2 again here. With 1, the radius is 2 and a 5x5 grid
            // is sampled, and AllowsFootprint checks the gradient at the 3x3 cells around the
            // point.
            int protection = Math.Max(1, Math.Min(2, Plugin.EdgeProtection.Value));
            int radius = protection + 1;
            float[,] wideHeights = new float[2 * radius + 1, 2 * radius + 1];
            for (int dz = -radius; dz <= radius; dz++) for (int dx = -radius; dx <= radius; dx++) wideHeights[dx + radius, dz + radius] = Sample(map, origin, x + dx, z + dz, scale);
            return SlopeRule.AllowsFootprint(wideHeights, scale, degrees);
        }
        /// <summary>
        /// Indices from 0 to m_width inclusive are read from this map and offset by its world y.
        /// Indices outside that range are converted to a world position and read from whichever
        /// heightmap covers it.
        /// </summary>
        static float Sample(Heightmap current, Vector3 origin, int x, int z, float spacing)
        {
            if (x >= 0 && z >= 0 && x <= current.m_width && z <= current.m_width) return current.GetHeight(x, z) + origin.y;
            // The point is placed relative to the map's centre, one spacing per grid index, so
            // index m_width / 2 lands on origin.
            Vector3 point = origin + new Vector3((x - current.m_width / 2) * spacing, 0f, (z - current.m_width / 2) * spacing);
            float height; Heightmap neighbour = Heightmap.FindHeightmap(point);
            // NaN makes every later slope comparison false, so a vertex whose neighbour map cannot
            // be found is not paved.
            return neighbour != null && neighbour.GetWorldHeight(point, out height) ? height : float.NaN;
        }
        /// <summary>
        /// The original signature is checked first so that ldarg.3 below loads the Settings
        /// parameter. The rewrite then requires exactly one matching height-check block, or it
        /// throws and Awake undoes all patching.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            ParameterInfo[] originalParameters = __originalMethod.GetParameters();
            if (__originalMethod.IsStatic || __originalMethod.DeclaringType != typeof(TerrainComp) || originalParameters.Length != 3 ||
                originalParameters[0].ParameterType != typeof(Vector3) || originalParameters[1].ParameterType != typeof(Vector3) || originalParameters[2].ParameterType != typeof(TerrainOp.Settings))
                throw new InvalidOperationException("Unsupported terrain paint method signature");
            var code = new List<CodeInstruction>();
            // Copies are edited and returned, which leaves Harmony's input list untouched.
            foreach (CodeInstruction instruction in instructions) code.Add(new CodeInstruction(instruction));
            MethodInfo getHeight = AccessTools.Method(typeof(Heightmap), "GetHeight", new Type[] { typeof(int), typeof(int) });
            MethodInfo guard = AccessTools.Method(typeof(PavingPatch), "AllowPaint");
            FieldInfo paintHeightCheck = AccessTools.Field(typeof(TerrainOp.Settings), "m_paintHeightCheck");
            int patched = 0;
            for (int start = 0; start < code.Count; start++)
            {
                if (!code[start].LoadsField(paintHeightCheck)) continue;
                int heightCall = start + 1;
                while (heightCall < code.Count && heightCall - start < 18 && !code[heightCall].Calls(getHeight)) heightCall++;
                if (heightCall >= code.Count || heightCall - start >= 18) continue;
                // loadStart is the first of the map, x and z loads that feed GetHeight. nextLoop is
                // the bgt whose target skips this point.
                int loadStart = start + 2, nextLoop = heightCall + 2;
                // The expected shape is: height check flag, brfalse, map, x and z loads,
                // GetHeight, one more instruction, then bgt, with the brfalse target on the
                // instruction after the bgt.
                if ((code[start + 1].opcode != OpCodes.Brfalse && code[start + 1].opcode != OpCodes.Brfalse_S) || nextLoop >= code.Count ||
                    (code[nextLoop].opcode != OpCodes.Bgt && code[nextLoop].opcode != OpCodes.Bgt_S)) continue;
                int join = nextLoop + 1;
                // The join label is what makes both paths meet the guard. A disabled height check
                // jumps there, and a passed check falls through to it.
                if (join >= code.Count || !(code[start + 1].operand is Label) || !code[join].labels.Contains((Label)code[start + 1].operand) ||
                    code[loadStart].opcode != OpCodes.Ldarg_0 || !code[loadStart + 1].LoadsField(AccessTools.Field(typeof(TerrainComp), "m_hmap"))) continue;
                var load = new List<CodeInstruction>();
                for (int copyIndex = loadStart; copyIndex < heightCall; copyIndex++)
                {
                    // The loads are executed a second time, so they must be straight-line code.
                    // Their labels and blocks are dropped because the copies are built from opcode
                    // and operand only.
                    if (code[copyIndex].blocks.Count > 0 || code[copyIndex].opcode.FlowControl == FlowControl.Branch || code[copyIndex].opcode.FlowControl == FlowControl.Cond_Branch)
                        throw new InvalidOperationException("Unsupported control flow inside terrain height sample");
                    load.Add(new CodeInstruction(code[copyIndex].opcode, code[copyIndex].operand));
                }
                if (code[join].blocks.Count > 0) throw new InvalidOperationException("Unsupported exception boundary at terrain paint guard");
                load.Add(new CodeInstruction(OpCodes.Ldarg_3));
                load.Add(new CodeInstruction(OpCodes.Call, guard));
                // A false guard result jumps where a failed height check would, skipping this
                // vertex.
                load.Add(new CodeInstruction(OpCodes.Brfalse, code[nextLoop].operand));
                // Moving join's labels onto the first inserted instruction sends the brfalse from
                // the disabled height check through the guard as well.
                load[0].labels.AddRange(code[join].labels); code[join].labels.Clear();
                code.InsertRange(join, load);
                patched++;
                // Scanning resumes after the inserted code, so the copied loads are not matched
                // again.
                start = join + load.Count;
            }
            if (patched != 1) throw new InvalidOperationException("Expected one terrain paint height guard, found " + patched);
            return code;
        }
    }
    internal static class SlopeRule
    {
        /// <summary>
        /// Takes a 3x3 grid indexed [x, z] with the centre at [1, 1]. The [2, 2] and [0, 0] corners
        /// are not read, because the triangle split uses only the north-west to south-east
        /// diagonal.
        /// </summary>
        internal static bool AllowsLocalSurface(float[,] heights, float spacing, float degrees)
        {
            if (heights == null || heights.GetLength(0) != 3 || heights.GetLength(1) != 3) return false;
            return AllowsLocalSurface(new LocalHeights { Center = heights[1, 1], West = heights[0, 1], East = heights[2, 1], South = heights[1, 0], North = heights[1, 2], NorthWest = heights[0, 2], SouthEast = heights[2, 0] }, spacing, degrees);
        }
        internal static bool AllowsLocalSurface(LocalHeights h, float spacing, float degrees)
        {
            double limit;
            if (!TryLimit(spacing, degrees, out limit)) return false;
            // Each call passes a right-angle corner vertex, its neighbour one step along x and its
            // neighbour one step along z, so the six triangles are the grid cells around the
            // centre split along that diagonal. Every one of them must pass.
            return AllowsTriangle(h.Center, h.West, h.South, spacing, limit) && AllowsTriangle(h.South, h.SouthEast, h.Center, spacing, limit) && AllowsTriangle(h.East, h.Center, h.SouthEast, spacing, limit) &&
                AllowsTriangle(h.West, h.Center, h.NorthWest, spacing, limit) && AllowsTriangle(h.North, h.NorthWest, h.Center, spacing, limit) && AllowsTriangle(h.Center, h.East, h.North, spacing, limit);
        }
        static bool TryLimit(float spacing, float degrees, out double limitSquared)
        {
            limitSquared = 0.0;
            if (spacing <= 0f || float.IsNaN(spacing) || float.IsInfinity(spacing) || degrees < 0f || degrees >= 90f || float.IsNaN(degrees)) return false;
            // Example: 45 degrees gives a tangent of 1, so the squared limit is about 1.000001.
            // With a spacing of 1, a rise of 1 along x and 0 along z gives 1, which passes.
            double tangent = Math.Tan(degrees * Math.PI / 180.0);
            limitSquared = tangent * tangent + 0.000001; // small tolerance for rounded heights
            return true;
        }
        /// <summary>
        /// For a right triangle on the grid, the two edge differences divided by the spacing are
        /// exactly the plane's x and z gradient. The squared gradient magnitude is the squared
        /// tangent of its slope angle, so no square root or arctangent is needed.
        /// </summary>
        static bool AllowsTriangle(float corner, float alongX, float alongZ, float spacing, double limitSquared)
        {
            double xSlope = ((double)alongX - corner) / spacing, zSlope = ((double)alongZ - corner) / spacing;
            return xSlope * xSlope + zSlope * zSlope <= limitSquared;
        }
        /// <summary>
        /// Only interior cells are tested; the outer ring only supplies neighbour heights. Any grid
        /// smaller than 3x3 is rejected.
        /// </summary>
        internal static bool AllowsFootprint(float[,] heights, float spacing, float degrees)
        {
            double limit;
            if (heights == null || heights.GetLength(0) < 3 || heights.GetLength(1) < 3 || !TryLimit(spacing, degrees, out limit)) return false;
            for (int z = 1; z < heights.GetLength(1) - 1; z++) for (int x = 1; x < heights.GetLength(0) - 1; x++)
                    if (!AllowsGradient(heights[x, z], heights[x - 1, z], heights[x + 1, z], heights[x, z - 1], heights[x, z + 1], spacing, limit)) return false;
            return true;
        }
        internal static bool Allows(float center, float left, float right, float back, float front, float spacing, float degrees)
        { double limit; return TryLimit(spacing, degrees, out limit) && AllowsGradient(center, left, right, back, front, spacing, limit); }
        /// <summary>
        /// Each axis takes the steeper of the two one-sided differences. Example: heights 0, 1 and
        /// 3 along x with a spacing of 1 give an xSlope of 2.
        /// </summary>
        static bool AllowsGradient(float center, float left, float right, float back, float front, float spacing, double limitSquared)
        {
            double xSlope = Math.Max(Math.Abs(center - left), Math.Abs(right - center)) / spacing, zSlope = Math.Max(Math.Abs(center - back), Math.Abs(front - center)) / spacing;
            return xSlope * xSlope + zSlope * zSlope <= limitSquared;
        }
    }
    /// <summary>
    /// Holds the seven vertex heights used by the local triangle test. North-east and south-west
    /// are omitted because no triangle touching the centre uses them.
    /// </summary>
    internal struct LocalHeights { internal float Center, West, East, South, North, NorthWest, SouthEast; }
}
