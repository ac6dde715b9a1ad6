/*
 * Puts one 60 × 20 × 60 box collider at the origin, so land covers x and z from -30 to 30, then
 * builds the nav grid once in the static constructor and checks FindPath, LineFree, Reachable and
 * Blocked against it. The grid is static and shared, so the restamp over a 240 m square covers the
 * island whether or not the grid already existed.
 */
using SeeFight3D.Ships;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The nav grid's rules as the ship motor relies on them, around one square island
    /// 60 m across at the origin.</summary>
    public class ShipNavGridTests
    {
        /// <summary>
        /// Both points lie outside the island, and the straight line between them passes through
        /// it, because z runs from 3 to 12.7.
        /// </summary>
        static readonly Vector3 West = new Vector3(-100f, 0f, 3f), East = new Vector3(97.3f, 0f, 12.7f);

        static ShipNavGridTests()
        {
            var isle = new GameObject("Isle");
            isle.AddComponent<BoxCollider>().size = new Vector3(60f, 20f, 60f);
            ShipNavGrid.EnsureBuilt(300f);
            // Stamped again in case another test built the grid before the island stood.
            ShipNavGrid.Restamp(new Rect(-120f, -120f, 240f, 240f));
        }

        [Fact]
        public void PathGoesAroundTheIslandAndEndsOnTheTarget()
        {
            Assert.False(ShipNavGrid.LineFree(West, East));
            Assert.True(ShipNavGrid.Reachable(West, East));
            var path = ShipNavGrid.FindPath(West, East);
            Assert.True(path.Count > 1);
            Assert.Equal(East, path[path.Count - 1]);
            Vector3 at = West;
            foreach (var p in path)
            {
                Assert.True(ShipNavGrid.LineFree(at, p), $"leg {at} -> {p} crosses land");
                at = p;
            }
        }

        [Fact]
        public void NoRouteIntoLand()
        {
            Assert.True(ShipNavGrid.Blocked(Vector3.zero));
            // The origin is inside the box, so the path comes back empty rather than ending near
            // the shore.
            Assert.Empty(ShipNavGrid.FindPath(West, Vector3.zero));
            Assert.False(ShipNavGrid.Reachable(West, Vector3.zero));
        }

        [Fact]
        public void AClearLineIsJustTheTarget()
        {
            var to = new Vector3(90f, 0f, -80f);
            var path = ShipNavGrid.FindPath(new Vector3(-90f, 0f, -80f), to);
            Assert.Single(path);
            Assert.Equal(to, path[0]);
        }
    }
}
