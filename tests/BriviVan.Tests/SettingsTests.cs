/*
 * Compares how settings act on a baked clone's original pieces and on vanilla copies, and where
 * bakes are written and loaded from. The first test scores use, hit and fire results under two
 * sets of settings; the second moves bake output under the installation folder.
 */
using System.IO;
using System.Linq;
using Xunit;
using static BriviVan.Tests.Game;

namespace BriviVan.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Keeps the output lines that begin with start.
        /// </summary>
        private static string[] Lines(string output, string start) => output.Split('\n').Where(l => l.StartsWith(start)).ToArray();

        [Fact]
        public void OriginalSettingsActOnBakerOriginalsOnly()
        {
            using var game = new Game();
            // The clone's originals come first under each name, so the unsuffixed chest and bush
            // are refused while #1 works; with two carrots baked, #2 is the vanilla carrot.
            game.Blueprint("O", Piece("wood_floor", 0, 0, 0), Piece("fire_pit", 2, 0.2f, 0), Piece("piece_chest_wood", 0, 0.2f, 0),
                Piece("RaspberryBush", -2, 0.2f, 0), Piece("Pickable_Carrot", -2, 0.2f, 2), Piece("Pickable_Carrot", -1, 0.2f, 2), Piece("CargoCrate", 2, 0.2f, 2));
            game.Run("bake O");

            game.Settings("EternalFire = true", "DisableContainerInteractions = true", "DisableVegetationInteractions = true");
            string on = game.Run("place BakedPrefab_O 10 0 10", "place fire_pit 0 0 5", "place piece_chest_wood 3 0 5", "place RaspberryBush 6 0 5",
                "place Pickable_Carrot 9 0 5", "place CargoCrate 12 0 5",
                "use piece_chest_wood", "use piece_chest_wood#1", "use RaspberryBush", "use RaspberryBush#1", "use Pickable_Carrot", "use Pickable_Carrot#2",
                "hit CargoCrate 20", "hit CargoCrate#1 20", "hit piece_chest_wood 500", "hit piece_chest_wood#1 500", "wait 15", "list");

            // Each Use line is cut to the text between ": " and the first ";".
            Assert.Equal(new[] { "nothing happens", "done", "nothing happens", "done", "done", "done" }, Lines(on, "Use ").Select(l => l.Split(": ")[1].Split(';')[0]));
            string[] hits = Lines(on, "Hit ");
            Assert.DoesNotContain("health", hits[0]);
            Assert.Contains("health=30", hits[1]);
            // Both chests take 500 damage and only the baked original remains.
            Assert.Single(Objects(on, "piece_chest_wood"));
            string[] fires = Objects(on, "fire_pit");
            // The invariant culture keeps the decimal point readable on any locale.
            Assert.True(float.Parse(fires[0].Split("fuel=")[1].Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture) > 9f, fires[0]);
            Assert.Contains("burning=True", fires[0]);
            Assert.Contains("burning=False", fires[1]);

            // The results show the earlier three settings no longer apply: the chest and bush
            // work, the crate takes damage, the fire goes out, and now the baked carrot is
            // refused.
            game.Settings("InfiniteOriginalHealth = false", "DisableCropInteractions = true");
            string off = game.Run("use piece_chest_wood", "use RaspberryBush", "use Pickable_Carrot#1", "hit CargoCrate 20", "wait 40", "list");

            Assert.Equal(new[] { "done", "done", "nothing happens" }, Lines(off, "Use ").Select(l => l.Split(": ")[1].Split(';')[0]));
            Assert.Contains("health=30", Lines(off, "Hit ")[0]);
            Assert.Contains("burning=False", Objects(off, "fire_pit")[0]);
        }

        [Fact]
        public void GlobalOutputGoesUnderTheInstallationAndLoadsFromThere()
        {
            using var game = new Game { Profile = Path.Combine(Path.GetTempPath(), "brivivan-profile-" + System.Guid.NewGuid().ToString("N")) };
            game.Blueprint("G", Piece("wood_floor", 0, 0, 0));
            string installed = Path.Combine(game.Root, "BepInEx", "PrefabBakerBakes", "BakedPrefab_G.flex");

            game.Run("bake G");
            Assert.True(File.Exists(Path.Combine(game.Bakes, "BakedPrefab_G.flex")));
            Assert.False(File.Exists(installed));

            game.Settings("BakeOutputLocation = Global");
            game.Run("bake G");
            Assert.True(File.Exists(installed));
            // With the profile copy gone, a run with no commands can only load the bake from the
            // installation folder.
            File.Delete(Path.Combine(game.Bakes, "BakedPrefab_G.flex"));
            Assert.Contains("Loaded BakedPrefab_G: 1 pieces", game.Run());
        }
    }
}
