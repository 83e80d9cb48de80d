/*
 * Loads Plugin the way the mod loader would, calling its private Unity messages Awake and
 * OnDestroy by reflection, and first writes a config file when a test needs one. The console is
 * captured so that log lines can be asserted. Paint builds a fresh terrain map and returns a text
 * grid of the vertices that received the paint type, so each expectation is just another Grid
 * predicate. Dispose always unloads the plugin and deletes the config, because the patch and the
 * settings are static and would otherwise leak into the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Xunit;
// Patches and settings are static, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace SlopeSafePaving.Tests
{
    // Each test loads Plugin as the mod loader does, then paints through the patched TerrainComp.PaintCleared.
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// ConfigPath matches the path the BaseUnityPlugin stub builds from the GUID, so a file
        /// written here is the one Awake reads.
        /// </summary>
        const string Guid = "cz.calvivo.slopesafepaving", ConfigPath = "BepInEx/config/" + Guid + ".cfg";
        static readonly MethodInfo PaintCleared = AccessTools.Method(typeof(TerrainComp), "PaintCleared");
        readonly TextWriter console = Console.Out; readonly StringWriter log = new StringWriter();
        Plugin plugin;
        public PluginTests() { Console.SetOut(log); }
        /// <summary>
        /// Unloading removes this plugin's patch from PaintCleared, a shared static method that
        /// every later test also patches and paints through.
        /// </summary>
        public void Dispose() { if (plugin != null) Call("OnDestroy"); if (File.Exists(ConfigPath)) File.Delete(ConfigPath); Console.SetOut(console); }
        void Load(string config = null)
        {
            // The directory may not exist in the test folder. When config is null no file is
            // written, so every setting keeps its default.
            if (config != null) { Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)); File.WriteAllText(ConfigPath, config); }
            plugin = new Plugin(); Call("Awake");
        }
        // Unity calls these private messages by name.
        void Call(string message) { typeof(Plugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null); }
        /// <summary>
        /// GetPatchInfo gives null for a method that no one has patched. Checking Owners for the
        /// GUID tells this plugin's patch apart from the one another Harmony instance adds in the
        /// version test.
        /// </summary>
        static bool Patched() { Patches info = Harmony.GetPatchInfo(PaintCleared); return info != null && info.Owners.Contains(Guid); }
        // An 8 by 8 map centred on the origin: flat up to x = 5, then rising 2 a vertex (63 degrees), with a flat
        // neighbour map to the west and none to the north, south or east. Returns its grid, rows z = 0..8, # painted.
        static string Paint(TerrainModifier.PaintType type)
        {
            // Clearing the list drops maps from earlier calls, so only the two maps made here can
            // act as neighbours.
            Heightmap.Loaded.Clear();
            var heights = new float[9, 9];
            // Heights 2, 4 and 6 at x = 6..8 rise 2 per vertex at scale 1: atan(2) is about 63.4
            // degrees, steeper than the default 45 degree limit.
            for (int x = 6; x <= 8; x++) for (int z = 0; z <= 8; z++) heights[x, z] = (x - 5) * 2f;
            var comp = new TerrainComp { m_hmap = new Heightmap(new Vector3(0f, 0f, 0f), 1f, heights) };
            // This map is never stored; the constructor registering it in Heightmap.Loaded is what
            // makes it the west neighbour.
            new Heightmap(new Vector3(-8f, 0f, 0f), 1f, new float[9, 9]);
            comp.PaintCleared(new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new TerrainOp.Settings { m_paintType = type, m_paintRadius = 20f });
            // A vertex counts as painted only when its mask holds exactly the requested type.
            return Grid((x, z) => comp.m_paintMask[x, z] == type);
        }
        static string Grid(Func<int, int, bool> painted)
        {
            var text = new StringBuilder();
            for (int z = 0; z <= 8; z++) { for (int x = 0; x <= 8; x++) text.Append(painted(x, z) ? '#' : '.'); text.Append('\n'); }
            return text.ToString();
        }
        static readonly string All = Grid((x, z) => true);

        [Fact]
        public void LoadBindsSettingsFromTheConfigFileAndPatchesPaint()
        {
            Load("[Paving]\nMaxSlopeDegrees = 30\nUseWideEdgeProtection = true\n");
            Assert.True(Plugin.Enabled.Value); Assert.Equal(30f, Plugin.MaxSlope.Value); Assert.True(Plugin.UseWideEdgeProtection.Value); Assert.Equal(1, Plugin.EdgeProtection.Value);
            Assert.True(Patched());
            Assert.Contains("Slope Safe Paving 1.0.4 loaded. Maximum paving slope: 30; edge mode: wide, cells=1", log.ToString());
        }

        [Fact]
        public void PavedSkipsSteepGroundAndEdgesWithoutNeighbour()
        {
            Load();
            Assert.Contains("Maximum paving slope: 45; edge mode: local terrain triangles", log.ToString());
            // Column 5 is flat but borders the rise, so column 4 is the last one painted. Rows z =
            // 0 and 8 lie on the edges that have no neighbour map.
            Assert.Equal(Grid((x, z) => x <= 4 && z > 0 && z < 8), Paint(TerrainModifier.PaintType.Paved));
            // 63.4 degrees passes a 64 degree limit; the east edge still has no neighbour.
            Plugin.MaxSlope.Value = 64f;
            Assert.Equal(Grid((x, z) => x <= 7 && z > 0 && z < 8), Paint(TerrainModifier.PaintType.Paved));
        }

        [Fact]
        public void WideEdgeProtectionStopsFurtherFromTheDrop()
        {
            Load("[Paving]\nUseWideEdgeProtection = true\n");
            // One cell of wide protection takes a further column and row off each blocked side,
            // leaving columns 0..3 and rows 2..6.
            Assert.Equal(Grid((x, z) => x <= 3 && z >= 2 && z <= 6), Paint(TerrainModifier.PaintType.Paved));
            Plugin.EdgeProtection.Value = 2;
            // Two cells take off one more on each blocked side. The west side never shrinks, since
            // its neighbour map is flat.
            Assert.Equal(Grid((x, z) => x <= 2 && z >= 3 && z <= 5), Paint(TerrainModifier.PaintType.Paved));
        }

        [Fact]
        public void OtherPaintAndDisabledFilterPaintEverything()
        {
            Load();
            // Dirt is not filtered, so even steep vertices and edge vertices are painted.
            Assert.Equal(All, Paint(TerrainModifier.PaintType.Dirt));
            Plugin.Enabled.Value = false;
            Assert.Equal(All, Paint(TerrainModifier.PaintType.Paved));
        }

        /// <summary>
        /// Adds a Nop after every load of m_paintHeightCheck, which changes the code around that
        /// field so that Plugin's patch no longer finds what it expects.
        /// </summary>
        static IEnumerable<CodeInstruction> BreakAnchor(IEnumerable<CodeInstruction> code)
        {
            foreach (CodeInstruction instruction in code)
            {
                yield return instruction;
                if (instruction.LoadsField(AccessTools.Field(typeof(TerrainOp.Settings), "m_paintHeightCheck"))) yield return new CodeInstruction(OpCodes.Nop);
            }
        }

        [Fact]
        public void UnsupportedGameVersionLogsAndLeavesPaintUnmodified()
        {
            var game = new Harmony("tests.gameversion");
            try
            {
                // This is applied before Load so that Plugin meets the altered method. The finally
                // block removes it again, because it changes a shared static method.
                game.Patch(PaintCleared, transpiler: new HarmonyMethod(typeof(PluginTests), nameof(BreakAnchor)));
                Load();
                Assert.Contains("could not patch this game version; filter is inactive", log.ToString());
                Assert.False(Patched());
                // With no filter installed, Paved paints steep ground and edges alike.
                Assert.Equal(All, Paint(TerrainModifier.PaintType.Paved));
            }
            finally { game.UnpatchAll(game.Id); }
        }

        [Fact]
        public void UnloadRemovesThePatch()
        {
            Load();
            // Clearing plugin keeps Dispose from calling OnDestroy a second time.
            Call("OnDestroy"); plugin = null;
            Assert.False(Patched());
            Assert.Equal(All, Paint(TerrainModifier.PaintType.Paved));
        }

        [Fact]
        public void PavedIsRefusedWhenTheMapOrItsScaleIsMissing()
        {
            Load();
            var paved = new TerrainOp.Settings { m_paintType = TerrainModifier.PaintType.Paved };
            // AllowPaint is called directly here; without a map it refuses Paved.
            Assert.False(PavingPatch.AllowPaint(null, 0, 0, paved));
            // A map with scale 0 is refused as well.
            Assert.False(PavingPatch.AllowPaint(new Heightmap(new Vector3(0f, 0f, 0f), 0f, new float[9, 9]), 4, 4, paved));
            // Null settings are allowed even without a map.
            Assert.True(PavingPatch.AllowPaint(null, 0, 0, null));
        }
    }
}
