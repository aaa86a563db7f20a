/*
 * Runs the Rolling Pin through scripted Game sessions and checks the console output, the saved
 * AlwaysBake and NeverBake lists, spawned effects, list-time tint and a later bake. Each test
 * places pieces, equips the tool, picks a mode with select and clicks at an aimed piece.
 */
using System.IO;
using System.Linq;
using Xunit;
using static BriviVan.Tests.Game;

namespace BriviVan.Tests
{
    public class RollingPinTests
    {
        [Fact]
        public void EachModeWritesTheOverrideAndTheNextBakeFollowsIt()
        {
            using var game = new Game();
            game.Blueprint("P", Piece("wood_floor", 0, 0, 0), Piece("piece_chest_wood", 0, 0.2f, 0));

            // The nine clicks all change a list: woodwall, wood_floor and the chest enter
            // AlwaysBake, wood_floor leaves it through mode 1, wood_door enters NeverBake, and
            // fire_pit ends in neither list after modes 2, 3, 2 and 4.
            string output = game.Run("place woodwall 0 0 0", "place wood_floor 6 0 0", "place wood_door 12 0 0", "place fire_pit 18 0 0",
                "place piece_chest_wood 24 0 0", "equip PrefabBaker_RollingPin",
                "select 0", "aim woodwall", "click", "aim wood_floor", "click", "select 1", "click",
                "select 2", "aim wood_door", "click", "aim fire_pit", "click", "select 3", "click",
                "select 2", "click", "select 4", "click",
                "select 0", "aim piece_chest_wood", "click", "list", "bake P");

            Assert.Equal(9, output.Split("override updated").Length - 1);
            // The chest was added after woodwall yet is listed first, so the stored list is not in
            // click order.
            Assert.Equal("piece_chest_wood, woodwall", game.Setting("AlwaysBake"));
            Assert.Equal("wood_door", game.Setting("NeverBake"));
            Assert.NotEmpty(Objects(output, "fx_guardstone_permitted_add"));
            Assert.NotEmpty(Objects(output, "fx_guardstone_permitted_removed"));
            // fx_drown is the effect counted for refused clicks in the next test, and none of
            // these clicks is refused.
            Assert.Empty(Objects(output, "fx_drown"));
            // Blueprint P holds wood_floor and the chest, and with the chest now in AlwaysBake
            // both bake as static.
            Assert.Contains("Baked P: 2 static, 0 originals, 0 skipped", output);
        }

        [Fact]
        public void ProtectedPrefabsUnchangedListsAndEmptyAimAreRejected()
        {
            using var game = new Game();
            // Seven clicks are refused: BelbevanInvisibleWall in modes 0 and 2, CargoCrate in mode
            // 0, Haldor, woodwall in modes 1 and 4 because it is in no list, and the Terrain aim.
            string output = game.Run("place BelbevanInvisibleWall -30 0 0", "place CargoCrate -22 0 0", "place Haldor -14 0 0", "place woodwall -6 0 0",
                "equip PrefabBaker_RollingPin", "select 0", "aim BelbevanInvisibleWall", "click", "select 2", "click",
                "select 0", "aim CargoCrate", "click", "select 2", "click", "select 0", "aim Haldor", "click",
                "select 1", "aim woodwall", "click", "select 4", "click", "select 0", "aim Terrain", "click", "list");

            Assert.Equal(2, output.Split("BelbevanInvisibleWall is protected. No change.").Length - 1);
            Assert.Contains("CargoCrate is protected. No change.", output);
            Assert.Contains("override updated for CargoCrate", output);
            Assert.Contains("Haldor is protected. No change.", output);
            Assert.Equal(2, output.Split("no override changes for woodwall.").Length - 1);
            Assert.Contains("Rolling Pin target not found", output);
            Assert.Equal(6, Objects(output, "fx_drown").Length);
            Assert.Equal("", game.Setting("AlwaysBake"));
            // CargoCrate's protection blocks mode 0 but not mode 2, so it alone reaches NeverBake.
            Assert.Equal("CargoCrate", game.Setting("NeverBake"));
        }

        [Fact]
        public void ListedPiecesNearbyAreTintedAndRestored()
        {
            using var game = new Game();
            game.Settings("AlwaysBake = woodwall", "NeverBake = wood_floor");
            const string Blue = "tint[0]_Color=RGBA(0.440, 0.640, 0.880, 1.000)";

            // Mode 0 tints only the listed woodwall nearby, mode 2 tints the NeverBake wood_floor,
            // unequipping clears tint, and once mode 1 removes woodwall the last list shows none.
            string output = game.Run("place woodwall 0 0 0", "place wood_floor 3 0 0", "place woodwall 30 0 0", "aim woodwall",
                "equip PrefabBaker_RollingPin", "select 0", "list", "select 2", "list", "equip", "list",
                "equip PrefabBaker_RollingPin", "select 1", "click", "list");

            // Skip(1) drops the text before the first list, so lists[2] also holds the re-equip
            // and click output that precedes the fourth list.
            string[] lists = output.Split("> list").Skip(1).ToArray();
            Assert.Contains(Blue, Objects(lists[0], "woodwall")[0]);
            Assert.DoesNotContain("tint", Objects(lists[0], "woodwall")[1]);
            Assert.DoesNotContain("tint", Objects(lists[0], "wood_floor")[0]);
            Assert.DoesNotContain("tint", Objects(lists[1], "woodwall")[0]);
            Assert.Contains(Blue, Objects(lists[1], "wood_floor")[0]);
            Assert.DoesNotContain("tint", lists[2]);
            Assert.Contains("override updated for woodwall", lists[2]);
            Assert.DoesNotContain("tint", lists[3]);
        }

        [Fact]
        public void HammerAndHoeKeepTheirTablesAndTheHammerStillPlaces()
        {
            using var game = new Game();
            // Terrain is aimed so the Hammer's click places a woodwall; slot 0 of the Rolling Pin
            // then shows a mode with no ghost.
            string output = game.Run("equip Hoe", "equip Hammer", "select 0", "aim Terrain", "click",
                "equip PrefabBaker_RollingPin", "select 0");

            Assert.Contains("Equipped Hoe; pieces: \n", output);
            Assert.Contains("Equipped Hammer; pieces: $piece_woodwall, $piece_woodfloor, $piece_stonewall, $piece_chest, $piece_wooddoor, $piece_firepit, $piece_walltorch, $piece_banner01, $piece_workbench\n", output);
            Assert.Contains("Selected $piece_woodwall; ghost: yes", output);
            Assert.Single(output.Split("[Game] Placed woodwall(Clone)").Skip(1));
            Assert.Contains("Selected Add to Always Bake; ghost: no", output);
        }
    }
}
