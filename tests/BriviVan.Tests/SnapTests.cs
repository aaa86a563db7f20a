/*
 * Checks virtual snap points on baked clones end to end and SnapIndex directly. SnapTests reads
 * the Snap lines printed for ghosts beside a turned, scaled clone; SnapIndexTests compares
 * SnapIndex.TryNearest with a brute-force scan under a rotated, unevenly scaled owner, then checks
 * the inclusive limit and a zero-scale axis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static BriviVan.Tests.Game;

namespace BriviVan.Tests
{
    public class SnapTests
    {
        [Fact]
        public void GhostsSnapOntoTheSnapPointsOfARotatedScaledBakedClone()
        {
            using var game = new Game();
            game.Blueprint("S", Piece("woodwall", 0, 0, 0));
            game.Settings("EnableVirtualSnapping = true");
            game.Run("bake S");

            // The clone at (10,0,10) is turned 90 and doubled, so the woodwall snap point at local
            // (1,0,0), which lands at (21,0,20) for the vanilla wall at x=20, maps to (0,0,-2) and
            // lies at (10,0,8).
            string output = game.Run("place BakedPrefab_S 10 0 10 90 2", "ghost woodwall 11.2 0 8.1", "ghost woodwall 11.2 0 9",
                "ghost woodwall 11.2 0 8.1 1", "ghost woodwall 11.2 0 8.1 0", "place woodwall 20 0 20", "ghost woodwall 22.2 0 20.1");

            string[] snaps = output.Split('\n').Where(l => l.StartsWith("Snap:")).ToArray();
            // The ghost's snap point sits 1 to its left at (10.2,0,8.1); moving it onto (10,0,8)
            // shifts the ghost by (-0.2,0,-0.1).
            Assert.Equal("Snap: _snappoint (10.200, 0.000, 8.100) -> BakedPrefab_S(Clone)/PrefabBaker_VirtualReceiverProxy (10.000, 0.000, 8.000)", snaps[0]);
            Assert.Contains("Ghost snapped to (11.000, 0.000, 8.000)", output);
            // At z=9 the ghost point is about 1.02 from the receiver, too far to snap.
            Assert.Equal("Snap: none", snaps[1]);
            Assert.Equal("Snap: none", snaps[2]);
            // A last ghost argument of 0 repeats the first result, while 1 finds nothing.
            Assert.Equal(snaps[0], snaps[3]);
            Assert.Equal("Snap: _snappoint (21.200, 0.000, 20.100) -> woodwall(Clone)/_snappoint (21.000, 0.000, 20.000)", snaps[4]);

            game.Settings("EnableVirtualSnapping = false");
            Assert.Contains("Snap: none", game.Run("place BakedPrefab_S 10 0 10 90 2", "ghost woodwall 11.2 0 8.1"));
        }
    }

    /// <summary>
    /// Sharing a collection with StartTests makes xunit run the two classes one after the other.
    /// </summary>
    [Collection("in-process")]
    public class SnapIndexTests
    {
        private static Transform Owner(Vector3 scale)
        {
            var owner = new GameObject("owner").transform;
            owner.position = new Vector3(3f, 1f, -2f);
            owner.rotation = Quaternion.Euler(10f, 30f, 0f);
            owner.localScale = scale;
            return owner;
        }

        /// <summary>
        /// Seed 7 gives the same points every run, on a 0.1 grid from -20 to 19.9 per axis.
        /// </summary>
        private static List<Vector3> Points(int count)
        {
            var random = new System.Random(7);
            return Enumerable.Range(0, count).Select(_ => new Vector3(random.Next(-200, 200) / 10f, random.Next(-200, 200) / 10f, random.Next(-200, 200) / 10f)).ToList();
        }

        /// <summary>The nearest point by scanning them all in world space, the first of equals winning.</summary>
        private static bool Scan(List<Vector3> points, Transform owner, Vector3 query, float limit, out Vector3 nearest)
        {
            nearest = Vector3.zero;
            float best = float.MaxValue;
            foreach (Vector3 world in points.Select(p => owner.localToWorldMatrix.MultiplyPoint3x4(p)))
            {
                float distance = (world - query).sqrMagnitude;
                // Squared distances avoid square roots, and <= lets a point exactly at the limit
                // count.
                if (distance <= limit * limit && distance < best) { best = distance; nearest = world; }
            }
            return best < float.MaxValue;
        }

        [Theory]
        [InlineData(1.5f)]
        [InlineData(25f)]
        public void GridAndDirectScanFindTheSameNearestPoint(float limit)
        {
            List<Vector3> points = Points(400);
            var index = new SnapIndex(points);
            Transform owner = Owner(new Vector3(0.5f, 1f, 2f));
            var random = new System.Random(11);
            int found = 0;
            for (int i = 0; i < 200; i++)
            {
                // Even queries start within 1 local unit of a real point, odd ones anywhere in a
                // slightly wider box, so both hits and misses occur; the owner's scale stretches
                // these offsets.
                Vector3 near = points[random.Next(points.Count)] + new Vector3(random.Next(-10, 10) / 10f, random.Next(-10, 10) / 10f, random.Next(-10, 10) / 10f);
                Vector3 query = owner.TransformPoint(i % 2 == 0 ? near : new Vector3(random.Next(-220, 220) / 10f, random.Next(-220, 220) / 10f, random.Next(-220, 220) / 10f));
                bool expected = Scan(points, owner, query, limit, out Vector3 nearest);
                Assert.Equal(expected, index.TryNearest(owner, query, limit, out Vector3 actual, out float square));
                if (!expected) continue;
                found++;
                Assert.True((actual - nearest).magnitude < 1e-3f, actual + " vs " + nearest);
                Assert.Equal((nearest - query).sqrMagnitude, square, 2);
            }
            // Guards against a pass in which every query missed.
            Assert.True(found > 20);
        }

        [Fact]
        public void TheLimitIsInclusive()
        {
            var index = new SnapIndex(new List<Vector3> { Vector3.zero });
            Transform owner = new GameObject("origin").transform;

            Assert.True(index.TryNearest(owner, new Vector3(2f, 0f, 0f), 2f, out Vector3 nearest, out float square));
            Assert.Equal(4f, square);
            // A miss still sets square, here 4, the limit squared, not the query's 4.0401.
            Assert.False(index.TryNearest(owner, new Vector3(2.01f, 0f, 0f), 2f, out _, out square));
            Assert.Equal(4f, square);
        }

        [Fact]
        public void ANearZeroScaleIsSearchedInWorldSpace()
        {
            // With y scaled to 0, local (1,5,0) lands where (1,0,0) would, so a query 0.3 above
            // gives 0.09; the point at (-4,0,0) is out of range.
            var index = new SnapIndex(new List<Vector3> { new Vector3(1f, 5f, 0f), new Vector3(-4f, 0f, 0f) });
            Transform owner = Owner(new Vector3(1f, 0f, 1f));
            Vector3 flattened = owner.TransformPoint(new Vector3(1f, 5f, 0f));

            Assert.True(index.TryNearest(owner, flattened + Vector3.up * 0.3f, 0.5f, out Vector3 nearest, out float square));
            Assert.True((nearest - flattened).magnitude < 1e-4f);
            Assert.True(Math.Abs(square - 0.09f) < 1e-4f);
        }
    }
}
