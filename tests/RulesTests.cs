/*
 * Unit checks of the number readers' fallbacks, of Settings.Clamp on non-finite and out-of-range
 * values, of Water's projection and lane test, and of the clamping applied when ships and aircraft
 * load from config.
 */
using UnityEngine;
using Xunit;

namespace RecoveryFleet.Tests
{
    public class RulesTests
    {
        [Theory]
        [InlineData("NaN")]
        [InlineData("Infinity")]
        [InlineData("-Infinity")]
        [InlineData(null)]
        [InlineData("1,5x")]
        public void UnreadableNumbersTakeTheFallback(string text)
        {
            var node = new ConfigNode("N");
            if (text != null) node.AddValue("key", text);
            // Non-finite text, a missing key, and text with a comma and a trailing letter all
            // return the given fallback. Int without a fallback gives 0.
            Assert.Equal(7f, Value.Float(node, "key", 7));
            Assert.Equal(7d, Value.Double(node, "key", 7));
            Assert.Equal(0, Value.Int(node, "key"));
        }

        [Fact]
        public void ClampTakesInfinitiesToTheBoundsAndNaNToTheDefault()
        {
            // Positive infinity goes to spawn's upper bound 2200 and negative infinity to delay's
            // lower bound 0. NaN goes to airOrbit's default 85, and out-of-range integers go to
            // their nearest bound.
            var settings = new Settings { spawn = float.PositiveInfinity, delay = float.NegativeInfinity, airOrbit = float.NaN, boats = -3, quality = 9 };
            settings.Clamp();
            Assert.Equal(2200f, settings.spawn);
            Assert.Equal(0f, settings.delay);
            Assert.Equal(85f, settings.airOrbit);
            Assert.Equal(0, settings.boats);
            Assert.Equal(3, settings.quality);
        }

        [Fact]
        public void WaterProjectsBackItsPointsAndAnIslandBlocksALane()
        {
            var world = new World();
            double radius = world.Body.Radius;
            // Land 3 m high exists only where the body's z lies 400 to 420 m out and y is within 5
            // m; everywhere else is water 200 m down.
            world.Body.pqsController.terrainHeight = d => d.z * radius > 400 && d.z * radius < 420 && System.Math.Abs(d.y * radius) < 5 ? 3 : -200;
            var water = new Water(world.Body, 0, 0);
            Vector2 point = water.Project(water.Point(new Vector2(300, -200)));
            Assert.InRange((point - new Vector2(300, -200)).magnitude, 0, .1f);
            // A point mirrored through the body's centre lies on the far side and projects to an
            // infinite x.
            Assert.True(float.IsInfinity(water.Project(world.Body.position * 2 - (Vector3d)water.Point(Vector2.zero)).x));
            // The lane toward (1000, 0) crosses the island and is refused, while the lane toward
            // (0, 1000) stays on water.
            Assert.False(water.Corridor(Vector2.zero, new Vector2(1000, 0), 2, 1.25f, 12));
            Assert.True(water.Corridor(Vector2.zero, new Vector2(0, 1000), 2, 1.25f, 12));
        }

        [Fact]
        public void ShipAndAircraftLoadsClampSpeedsAndHeightAndDropRunawayVelocities()
        {
            var node = new ConfigNode("SHIP");
            node.AddValue("speed", "99"); node.AddValue("vx", "30");
            // Speeds over the limit are clamped, to 25 for ships and 80 for aircraft. Too-large
            // velocity components are reset to 0, and an aircraft altitude of 5 is raised to 32.
            ConfigNode ship = new Ship(node, 0).Save();
            Assert.Equal("25", ship.GetValue("speed"));
            Assert.Equal("0", ship.GetValue("vx"));
            node = new ConfigNode("AIRCRAFT");
            node.AddValue("speed", "99"); node.AddValue("vx", "90"); node.AddValue("altitude", "5");
            ConfigNode aircraft = new Aircraft(node).Save();
            Assert.Equal("80", aircraft.GetValue("speed"));
            Assert.Equal("0", aircraft.GetValue("vx"));
            Assert.Equal("32", aircraft.GetValue("altitude"));
        }
    }
}
