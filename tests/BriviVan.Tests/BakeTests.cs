/*
 * Each test builds a fresh temporary game folder with Game, writes PlanBuild blueprint files and
 * sometimes a settings file, then runs the host process with console commands such as bake,
 * complete, place and list. The assertions check its console output and the files it leaves in the
 * bakes and PlanBuild folders. MeshReadbackTests instead calls BelbevanMeshExtractor.ReadRawMesh
 * directly, on meshes whose CPU copy was released. It also flips the shared static
 * SystemInfo.supportsAsyncGPUReadback, so it sits in the "in-process" collection, and xUnit does
 * not run tests of one collection in parallel with each other.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using static BriviVan.Tests.Game;

namespace BriviVan.Tests
{
    public class BakeTests
    {
        [Fact]
        public void BakeOneBlueprintWritesFlexReportAndWrapper()
        {
            using var game = new Game();
            // Twelve lines, but the expected totals are 4 static, 6 originals and 1 skipped, which
            // is eleven, so FireFlies is the line expected in none of the counts. The static four
            // are the floor, the two woodwalls and the stone wall, and piece_missing is the
            // skipped one. The second woodwall passes three rotation numbers instead of the
            // default four.
            game.Blueprint("Keep",
                Piece("wood_floor", 0, 0, 0), Piece("woodwall", 0, 0.2f, 1), Piece("woodwall", 2, 0.2f, 1, "0;90;0"),
                Piece("stone_wall_4x2", 4, 0, 0), Piece("piece_chest_wood", 0, 0.2f, 0), Piece("fire_pit", 2, 0.2f, 0),
                Piece("Haldor", 1, 0.2f, 1), Piece("Beech1", 6, 0, 3), Piece("piece_banner01", 1, 0.2f, -1),
                Piece("InvisibleWall", -2, 0, 0), Piece("FireFlies", 0, 1, 0), Piece("piece_missing", 0, 0, 0));

            string output = game.Run("bake Keep");

            Assert.Contains("[Message TopLeft] [PrefabBaker] Keep: 0%", output);
            Assert.Contains("[Message TopLeft] [PrefabBaker] Keep: Complete! Restart Valheim to load the prefab.", output);
            Assert.Contains("[PrefabBaker] Baked Keep: 4 static, 6 originals, 1 skipped", output);
            Assert.True(File.Exists(Path.Combine(game.Bakes, "BakedPrefab_Keep.flex")));
            string[] report = File.ReadAllLines(Path.Combine(game.Bakes, "BakedPrefab_Keep_report.txt"));
            // Three unique static prefabs give four submeshes, because the stone wall's split box
            // has two and the floor and woodwall boxes one each.
            Assert.Equal(new[] { "Blueprint: Keep", "Instances: 4", "Unique prefabs: 3", "Submeshes: 4", "Skipped lines: 1", "Special objects: 6" }, report.Take(6));
            // World uploads stone_wall_4x2's mesh non-readable, so its 24 vertices must come back
            // through GPU readback; the entry is keyed prefab/mesh name.
            Assert.Contains("stone_wall_4x2/box_split: GPU readback succeeded (24 vertices)", report);
            Assert.Contains("MISSING SPECIAL PREFAB: piece_missing", report);
            string[] wrapper = File.ReadAllLines(Path.Combine(game.PlanBuild, "BakedBluePrint_Keep.blueprint"));
            Assert.Equal("#Name:BakedBluePrint_Keep", wrapper[0]);
            // The wrapper ends with a single piece line: the baked prefab, empty category,
            // position 0;0;0, identity quaternion 0;0;0;1, empty info, scale 1;1;1.
            Assert.Equal("BakedPrefab_Keep;;0;0;0;0;0;0;1;;1;1;1;", wrapper.Last());
        }

        [Fact]
        public void BakeAllBakesSourceBlueprintsButNotWrappers()
        {
            using var game = new Game();
            game.Blueprint("A", Piece("wood_floor", 0, 0, 0));
            game.Blueprint("b", Piece("woodwall", 0, 0, 0), Piece("fire_pit", 2, 0, 0));
            // A file already carrying the BakedBluePrint_ prefix counts as a wrapper, so the batch
            // expects two sources and no BakedPrefab_Old.flex.
            game.Blueprint("BakedBluePrint_Old", "BakedPrefab_Old;;0;0;0;0;0;0;1;;1;1;1;");

            string output = game.Run("bake");

            Assert.Contains("Batch starting: 2 source blueprints", output);
            Assert.Contains("Baked A: 1 static, 0 originals, 0 skipped", output);
            // In b, the woodwall becomes static geometry and the fire pit stays an original.
            Assert.Contains("Baked b: 1 static, 1 originals, 0 skipped", output);
            Assert.Contains("Batch complete: 2 succeeded, 0 failed", output);
            Assert.Contains("[Message TopLeft] [PrefabBaker] Batch complete: 2 succeeded, 0 failed. Restart Valheim to load updated prefabs.", output);
            Assert.Equal(new[] { "BakedPrefab_A.flex", "BakedPrefab_b.flex" }, Directory.GetFiles(game.Bakes, "*.flex").Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void CompletionOffersBlueprintFileNames()
        {
            using var game = new Game();
            game.Blueprint("beta");
            game.Blueprint("Alpha");
            game.Blueprint("BakedBluePrint_x");

            string output = game.Run("complete bake");

            // Completion lists the wrapper file as well, unlike the bake-all count in the test
            // above.
            Assert.Contains("> complete bake\n  Alpha\n  BakedBluePrint_x\n  beta\n", output);
        }

        [Fact]
        public void MistakesWarnAndWriteNothing()
        {
            using var game = new Game();
            // All four commands go to one process: bake before any PlanBuild folder exists, a name
            // that climbs out of the folder, an unknown name, and completion with nothing to
            // offer.
            string output = game.Run("bake", "bake ../x", "bake Nope", "complete bake");

            Assert.Contains("Blueprint directory missing", output);
            Assert.Contains("Invalid blueprint name", output);
            Assert.Contains("Blueprint not found", output);
            // Completion with no blueprints prints no names, so the echoed quit follows at once.
            Assert.Contains("> complete bake\n> quit", output);
            Assert.Empty(Directory.GetFiles(game.Bakes));
            // None of the failed commands may create the PlanBuild folder.
            Assert.False(Directory.Exists(game.PlanBuild));

            // Blueprint creates the folder, here holding only a wrapper, which bake-all must not
            // treat as a source.
            game.Blueprint("BakedBluePrint_Only", "BakedPrefab_Only;;0;0;0;0;0;0;1;;1;1;1;");
            Assert.Contains("No source blueprints found", game.Run("bake"));
            Assert.Empty(Directory.GetFiles(game.Bakes));
        }

        [Fact]
        public void TransformsTakeQuaternionsOrEulerAnglesAndMalformedLinesAreSkipped()
        {
            using var game = new Game();
            // Expected: 2 static (the floor and the Euler woodwall with an info text), 3 originals
            // (the chests), and 3 skipped lines. The skipped ones are the fire pit with five
            // rotation numbers, the woodwall line that stops after its rotation, and the one with
            // x as a coordinate. The first chest's quaternion (0, 0.7071068, 0, 0.7071068) is 90
            // degrees about Y, matching the second chest's Euler 0;90;0.
            game.Blueprint("T",
                Piece("wood_floor", 0, 0, 0),
                Piece("piece_chest_wood", 1, 0, 0, "0;0.7071068;0;0.7071068", "1;2;1"),
                Piece("piece_chest_wood", -1, 0, 0, "0;90;0", "2;1;1"),
                Piece("fire_pit", 0, 0, 0, "0;0;0;1;0"),
                "piece_chest_wood;Misc;0;0;2;0;0;0;1;FineWood:3;1;1;3",
                "woodwall;Misc;0;0;-2;0;90;0;Welcome home;1;1;1;",
                "woodwall;Misc;0;0;0;0;0;0;1",
                "woodwall;Misc;x;0;0;0;0;0;1;;1;1;1");

            Assert.Contains("Baked T: 2 static, 3 originals, 3 skipped", game.Run("bake T"));
            // Placing at 10 0 10 shifts each piece, so chest local (1,0,0) becomes (11,0,10) and
            // chest local (0,0,2) becomes (10,0,12).
            string[] chests = Objects(game.Run("place BakedPrefab_T 10 0 10", "list"), "piece_chest_wood");

            Assert.Equal(3, chests.Length);
            Near(new[] { 11f, 0f, 10f }, Vector(chests[0]));
            // Rotations are read back from text, so they get a looser tolerance of 0.1 than
            // positions.
            Near(new[] { 0f, 90f, 0f }, Vector(chests[0], "rot="), 0.1f);
            Near(new[] { 1f, 2f, 1f }, Vector(chests[0], "scale="));
            Near(new[] { 9f, 0f, 10f }, Vector(chests[1]));
            Near(new[] { 0f, 90f, 0f }, Vector(chests[1], "rot="), 0.1f);
            Near(new[] { 2f, 1f, 1f }, Vector(chests[1], "scale="));
            Near(new[] { 10f, 0f, 12f }, Vector(chests[2]));
            Near(new[] { 1f, 1f, 3f }, Vector(chests[2], "scale="));
        }

        [Fact]
        public void CategoryPrecedenceDecidesWhatIsBaked()
        {
            using var game = new Game();
            game.Blueprint("C", Piece("woodwall", 0, 0, 0), Piece("piece_chest_wood", 2, 0, 0), Piece("CargoCrate", 4, 0, 0),
                Piece("Haldor", 6, 0, 0), Piece("wood_door", 8, 0, 0), Piece("FireFlies", 0, 1, 0), Piece("InvisibleWall", -2, 0, 0));
            game.Settings("AlwaysBake = piece_chest_wood, CargoCrate, Haldor, woodwall, FireFlies", "NeverBake = woodwall", "BakeDoors = true");

            // Always: chest; Never beats Always: woodwall; crate, trader forced original; boundary kept as
            // collision; excluded FireFlies skipped; BakeDoors turns the door into geometry.
            Assert.Contains("Baked C: 2 static, 4 originals, 0 skipped", game.Run("bake C"));
            string placed = game.Run("place BakedPrefab_C 0 0 0", "list");
            Assert.Single(Objects(placed, "woodwall"));
            Assert.Single(Objects(placed, "CargoCrate"));
            Assert.Single(Objects(placed, "Haldor"));
            Assert.Single(Objects(placed, "boundary_BelbevanInvisibleWall"));
            Assert.Empty(Objects(placed, "wood_door"));
            Assert.Empty(Objects(placed, "piece_chest_wood"));

            // Settings rewrites the whole file, so BakeDoors is gone here and the door stays an
            // original: static falls from 2 to 1 and originals rise from 4 to 5.
            game.Settings("AlwaysBake = piece_chest_wood, CargoCrate, Haldor, woodwall, FireFlies", "NeverBake = woodwall");
            Assert.Contains("Baked C: 1 static, 5 originals, 0 skipped", game.Run("bake C"));
        }
    }

    [Collection("in-process")]
    public class MeshReadbackTests
    {
        /// <summary>
        /// Two triangles' worth of vertices, where the second submesh uses the last three.
        /// </summary>
        private static readonly Vector3[] Vertices = { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(2, 0, 0), new Vector3(3, 0, 0), new Vector3(2, 1, 0) };
        private static readonly Vector2[] Uvs = { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(0.5f, 0), new Vector2(1, 0.5f), new Vector2(0.5f, 1) };

        private static Mesh NonReadable(IndexFormat format)
        {
            var mesh = new Mesh { indexFormat = format, vertices = Vertices, uv = Uvs, subMeshCount = 2 };
            mesh.SetTriangles(new[] { 0, 1, 2 }, 0, true, 0);
            // The second submesh repeats indices 0,1,2 with base vertex 3, so after readback its
            // indices are expected as absolute 3,4,5.
            mesh.SetTriangles(new[] { 0, 1, 2 }, 1, true, 3);
            // UploadMeshData(true) drops the CPU-side copy, which makes the mesh non-readable and
            // forces the GPU path.
            mesh.UploadMeshData(true);
            return mesh;
        }

        [Theory]
        [InlineData(IndexFormat.UInt16)]
        [InlineData(IndexFormat.UInt32)]
        public void NonReadableMeshIsRecoveredThroughGpuReadback(IndexFormat format)
        {
            var warnings = new List<string>();
            var raw = BelbevanMeshExtractor.ReadRawMesh(NonReadable(format), "p", warnings);

            Assert.Equal(Vertices, raw.Vertices);
            Assert.Equal(Uvs, raw.UVs);
            Assert.Equal(new[] { 0, 1, 2 }, raw.Triangles[0]);
            Assert.Equal(new[] { 3, 4, 5 }, raw.Triangles[1]);
            // The mesh has no name, so the warning key is "p/" with an empty part after the slash.
            Assert.Equal(new[] { "p/: GPU readback succeeded (6 vertices)" }, warnings);
        }

        [Fact]
        public void WithoutReadbackSupportTheMeshIsReportedAndSkipped()
        {
            var warnings = new List<string>();
            // The flag is static and shared, so it is restored in finally to keep later tests from
            // seeing readback switched off.
            SystemInfo.supportsAsyncGPUReadback = false;
            try { Assert.Null(BelbevanMeshExtractor.ReadRawMesh(NonReadable(IndexFormat.UInt16), "p", warnings)); }
            finally { SystemInfo.supportsAsyncGPUReadback = true; }
            Assert.Contains("GPU recovery unavailable: NotSupportedException", Assert.Single(warnings));
        }
    }
}
