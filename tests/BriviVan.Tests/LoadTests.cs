/*
 * Every Run starts a new host process, so these tests bake in one run and check in later ones what
 * the saved .flex files and saved world rebuild at startup. Placement and the `list` output show
 * where baked chunks, kept originals and the spawner clone end up, and which components, materials
 * and ZDO flags they carry. Settings written between runs change what loading produces without
 * rebaking. One test damages files to check that a bad bake is reported while the others still
 * load.
 */
using System.IO;
using System.Linq;
using Xunit;
using static BriviVan.Tests.Game;

namespace BriviVan.Tests
{
    public class LoadTests
    {
        [Fact]
        public void SavedBakeLoadsAndItsClonePlacesTheOriginals()
        {
            using var game = new Game();
            // Two floors and a woodwall become the three static pieces; the invisible wall, chest
            // and trader are the three special objects.
            game.Blueprint("L", Piece("wood_floor", 0, 0, 0), Piece("wood_floor", 2, 0, 0), Piece("woodwall", 0, 0.2f, 1),
                Piece("InvisibleWall", -2, 0, 0), Piece("piece_chest_wood", 1, 0.2f, 0), Piece("Haldor", 0, 0.2f, -1));
            game.Settings("BakeSnow = false");
            game.Run("bake L");

            // The fourth number turns the bake 90 degrees about Y, which sends local +X to -Z. The
            // chest at local (1,0.2,0) lands at (10,0.2,9), the trader at (0,0.2,-1) at
            // (9,0.2,10), and the boundary at (-2,0,0) at (10,0,12).
            string output = game.Run("place BakedPrefab_L 10 0 10 90", "list");

            Assert.Contains("Loaded BakedPrefab_L: 3 pieces, 1 chunks, 3 special objects, 0 skipped; snow=off", output);
            string[] chunks = output.Split('\n').Where(l => l.Contains("BakedPrefab_L_chunk_")).ToArray();
            // Each World box has 24 vertices, so three static pieces give 72 across all chunks.
            Assert.Equal(72, chunks.Sum(c => int.Parse(c.Split("verts=")[1].Split(' ')[0])));
            Assert.All(chunks, c => Assert.Contains("[MeshFilter, MeshRenderer, MeshCollider]", c));
            string boundary = Assert.Single(Objects(output, "boundary_BelbevanInvisibleWall"));
            Assert.Contains("[BoxCollider]", boundary);
            Near(new[] { 10f, 0f, 12f }, Vector(boundary));
            string chest = Assert.Single(Objects(output, "piece_chest_wood"));
            Near(new[] { 10f, 0.2f, 9f }, Vector(chest));
            Near(new[] { 0f, 90f, 0f }, Vector(chest, "rot="), 0.1f);
            Assert.Contains("prefabbaker_dungeon_original=true", chest);
            Near(new[] { 9f, 0.2f, 10f }, Vector(Assert.Single(Objects(output, "Haldor"))));
            string clone = Assert.Single(Objects(output, "BakedPrefab_L"));
            Assert.Contains("[ZNetView, BelbevanDynamicSpawner] zdo{prefabbaker_original_0=true prefabbaker_original_1=true}", clone);
        }

        [Fact]
        public void DamagedFilesAreReportedAndTheOthersStillLoad()
        {
            using var game = new Game();
            game.Blueprint("Good", Piece("wood_floor", 0, 0, 0));
            game.Run("bake Good");
            byte[] good = File.ReadAllBytes(Path.Combine(game.Bakes, "BakedPrefab_Good.flex"));
            // Eight arbitrary bytes must fail on the signature, and half of a good file must fail
            // with end of stream, while Good still loads.
            File.WriteAllBytes(Path.Combine(game.Bakes, "BakedPrefab_Bad.flex"), new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            File.WriteAllBytes(Path.Combine(game.Bakes, "BakedPrefab_Cut.flex"), good.Take(good.Length / 2).ToArray());

            // No commands: the run only loads the bakes at startup and quits.
            string output = game.Run();

            Assert.Contains("Cannot load " + Path.Combine(game.Bakes, "BakedPrefab_Bad.flex") + ": System.IO.InvalidDataException: Unsupported FLEX file signature", output);
            Assert.Contains("Cannot load " + Path.Combine(game.Bakes, "BakedPrefab_Cut.flex") + ": System.IO.EndOfStreamException", output);
            Assert.Contains("Loaded BakedPrefab_Good: 1 pieces", output);
        }

        [Fact]
        public void ProtectedDecorationsDoNotWearAndLockedSceneryDoesNotSettle()
        {
            using var game = new Game();
            game.Blueprint("W", Piece("wood_floor", 0, 0, 0), Piece("piece_banner01", 0, 0.2f, 0), Piece("Beech1", 1, 2, 1));
            game.Run("bake W");

            // The first banner and tree in the list are expected to be the baked ones and the
            // second the plain ones placed after them. After waiting, the plain banner has worn to
            // 85–95 health and the plain tree placed at y 3 has settled to 0, while the baked tree
            // stays kinematic at (11,2,11).
            string output = game.Run("place BakedPrefab_W 10 0 10", "place piece_banner01 0 0 0", "place Beech1 0 3 5", "wait 10", "list");

            string[] banners = Objects(output, "piece_banner01");
            Assert.Contains("BelbevanProtectedDecoration", banners[0]);
            Assert.DoesNotContain("health=", banners[0]);
            // The health value runs up to the next space, and the closing brace is trimmed when it
            // is the last ZDO entry.
            Assert.InRange(float.Parse(banners[1].Split("health=")[1].Split(' ')[0].TrimEnd('}'), System.Globalization.CultureInfo.InvariantCulture), 85f, 95f);
            string[] trees = Objects(output, "Beech1");
            Assert.Contains("kinematic=True staticPhysics=off", trees[0]);
            Near(new[] { 11f, 2f, 11f }, Vector(trees[0]));
            Near(new[] { 0f, 0f, 5f }, Vector(trees[1]));
        }

        [Fact]
        public void AfterARestartTheWorldComesBackWithoutDuplicateOriginals()
        {
            using var game = new Game();
            game.Blueprint("R", Piece("wood_floor", 0, 0, 0), Piece("piece_chest_wood", 0, 0.2f, 0), Piece("piece_banner01", 1, 0.2f, 0), Piece("Beech1", 3, 0, 3));
            game.Settings("BakeSnow = false");
            game.Run("bake R");
            // Bake, place and list happen in three processes, so the final list sees only what was
            // saved, and each original must appear once.
            game.Run("place BakedPrefab_R 10 0 10");

            string output = game.Run("list");

            Assert.Single(Objects(output, "BakedPrefab_R"));
            Assert.Contains("prefabbaker_dungeon_original=true", Assert.Single(Objects(output, "piece_chest_wood")));
            string banner = Assert.Single(Objects(output, "piece_banner01"));
            Assert.Contains("BelbevanDungeonVisualFix, BelbevanProtectedDecoration", banner);
            Assert.Contains("materials=[wood_mat_PrefabBaker_NoSnow]", banner);
            Assert.Contains("kinematic=True staticPhysics=off", Assert.Single(Objects(output, "Beech1")));
        }

        [Fact]
        public void SurfacesUnderARoofLoseTheirSnowAndAllDoWhenBakeSnowIsOff()
        {
            using var game = new Game();
            game.Blueprint("Open", Piece("wood_floor", 0, 0, 0));
            // The second floor 3 units up roofs the lower one, so Covered is expected to mix
            // snowless and normal materials.
            game.Blueprint("Covered", Piece("wood_floor", 0, 0, 0), Piece("wood_floor", 0, 3, 0));
            game.Run("bake Open", "bake Covered");

            string output = game.Run("place BakedPrefab_Open 0 0 0", "place BakedPrefab_Covered 20 0 0", "list");

            string[] open = output.Split('\n').Where(l => l.Contains("BakedPrefab_Open_chunk_")).ToArray();
            string[] covered = output.Split('\n').Where(l => l.Contains("BakedPrefab_Covered_chunk_")).ToArray();
            Assert.All(open, c => Assert.Contains("materials=[wood_mat]", c));
            Assert.Contains(covered, c => c.Contains("materials=[wood_mat_PrefabBaker_NoSnow]"));
            Assert.Contains(covered, c => c.Contains("materials=[wood_mat]"));

            // No rebake follows, so the change to all-snowless chunks must come from the setting
            // as read when the bake loads.
            game.Settings("BakeSnow = false");
            string[] off = game.Run("place BakedPrefab_Open 0 0 0", "list").Split('\n').Where(l => l.Contains("BakedPrefab_Open_chunk_")).ToArray();
            Assert.NotEmpty(off);
            Assert.All(off, c => Assert.Contains("materials=[wood_mat_PrefabBaker_NoSnow]", c));
        }
    }
}
