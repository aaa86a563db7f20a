/*
 * Loads the plugin through the BepInEx chainloader in the test process, checks what it registers,
 * then checks that destroying the manager object undoes it. A separate test checks how startup
 * rewrites an old config file. The first test sets the game root and world, starts the chainloader
 * and raises the vanilla-prefabs event before any assert.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Xunit;

namespace BriviVan.Tests
{
    [Collection("in-process")]
    public class StartTests
    {
        [Fact]
        public void LoaderStartsThePluginAndOnDestroyUndoesIt()
        {
            using var game = new Game();
            Paths.SetGameRoot(game.Root);
            World.Create(Path.Combine(game.Root, "worlds", "world.zdos"));
            Chainloader.Start(Path.Combine(AppContext.BaseDirectory, "BriviVan.dll"));
            PrefabManager.InvokeOnVanillaPrefabsAvailable();
            // Looked up once so the same method can be checked while patched and after teardown.
            var snapSearch = AccessTools.Method(typeof(Player), "FindClosestSnapPoints");

            Assert.NotNull(BelbevanPlugin.Instance);
            Assert.Contains(CommandManager.Instance.CustomCommands, c => c.Name == "bake");
            Assert.Contains(Harmony.GetPatchInfo(snapSearch).Postfixes, p => p.owner == "PrefabBaker.patches");
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "UpdatePlacement")).Prefixes, p => p.owner == "PrefabBaker.patches");
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "PrefabBaker_RollingPin");
            Assert.Equal("piece_workbench", recipe.m_craftingStation.name);
            Assert.Equal(2, recipe.m_resources.Single(r => r.m_resItem.name == "Wood").m_amount);
            string[] sections = File.ReadAllLines(game.ConfigFile).Where(l => l.StartsWith("[")).ToArray();
            Assert.Equal(new[] { "[General]" }, sections);
            // A receiver under the probe index must answer TryGet while the plugin runs and stop
            // after teardown.
            var receiving = new UnityEngine.GameObject("receiving", typeof(ZNetView));
            SnapReceiver.SetIndex("probe", new SnapIndex(new List<UnityEngine.Vector3> { UnityEngine.Vector3.zero }));
            SnapReceiver.Attach(receiving, "probe");
            Assert.True(receiving.GetComponent<SnapReceiver>().TryGet(out _, out _));

            // Destroying the chainloader's manager object runs OnDestroy on the plugin.
            UnityEngine.Object.DestroyImmediate(Chainloader.ManagerObject);

            Assert.Null(BelbevanPlugin.Instance);
            Assert.False(receiving.GetComponent<SnapReceiver>().TryGet(out _, out _));
            Assert.Empty(SnapReceiver.Active);
            // GetPatchInfo may return null once no patches remain, so either form passes.
            Assert.True(Harmony.GetPatchInfo(snapSearch) == null || Harmony.GetPatchInfo(snapSearch).Postfixes.Count == 0);
        }
    }

    public class ConfigTests
    {
        [Fact]
        public void StartConsolidatesTheConfigIntoOneGeneralSectionAndBacksUpOnce()
        {
            using var game = new Game();
            // BakeSnow is false under [Old] and true under [General], and AlwaysBake appears
            // twice.
            string[] original = { "[Old]", "BakeSnow = false", "EternalFire = true", "[General]", "BakeSnow = true", "Unknown = 1", "AlwaysBake = a", "AlwaysBake = b" };
            Directory.CreateDirectory(Path.GetDirectoryName(game.ConfigFile));
            File.WriteAllLines(game.ConfigFile, original);

            game.Run();

            string[] lines = File.ReadAllLines(game.ConfigFile);
            // Only [General] remains, the unknown key is dropped, the later AlwaysBake value b is
            // kept once, BakeSnow keeps true and EternalFire carries over from [Old].
            Assert.Equal(new[] { "[General]" }, lines.Where(l => l.StartsWith("[")));
            Assert.DoesNotContain(lines, l => l.StartsWith("Unknown"));
            Assert.Equal("b", game.Setting("AlwaysBake"));
            Assert.Equal("true", game.Setting("BakeSnow"));
            Assert.Equal("true", game.Setting("EternalFire"));
            Assert.Single(lines, l => l.StartsWith("AlwaysBake"));
            string backup = game.ConfigFile + ".before-general-consolidation.bak";
            Assert.Equal(original, File.ReadAllLines(backup));

            // A section added after consolidation is not merged, and the backup is not rewritten.
            File.AppendAllLines(game.ConfigFile, new[] { "[Other]", "NeverBake = x" });
            game.Run();

            Assert.Equal(original, File.ReadAllLines(backup));
            Assert.Equal("", game.Setting("NeverBake"));
        }
    }
}
