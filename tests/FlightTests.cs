/*
 * Drives the simulated flight world through a recovery fleet's life. Helpers.Start builds a fresh
 * world and add-on, with optional setting changes, and World.Run advances game time. Each test
 * then reads FlightFleet.Live's status or its private operation. The checks cover when a splashed
 * capsule starts an operation, which vessels qualify, how the fleet is dispatched out of the
 * camera's view and how land blocks its lanes, where ships park and how they hide with the map,
 * and how the helicopter orbits, climbs over terrain and is dropped when it fails.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RecoveryFleet.Tests
{
    public class FlightTests
    {
        [Fact]
        public void SplashedCalmCapsuleStartsAnOperationAfterTheSettleTimeAndIsSeen()
        {
            // With default settings the capsule is still Standby at 4.5 s and Waiting by 6 s, so
            // the settle time falls between the two. Once the operation starts, the vessel is
            // recorded as seen and an incident is saved.
            var world = Helpers.Start();
            World.Run(4.5f);
            Assert.Equal("Standby", FlightFleet.Live.Status);
            World.Run(1.5f);
            Assert.Equal("Waiting", FlightFleet.Live.Status);
            Assert.Contains(world.Capsule.id, FleetSave.Current.Seen);
            Assert.NotNull(FleetSave.Current.Incident);
        }

        /// <summary>
        /// Makes a young capsule with mission time 3 fly downward at 5 m/s for half a second so
        /// that a descent is observed, then sets it splashed and still.
        /// </summary>
        private static void Descend(Vessel vessel)
        {
            vessel.missionTime = 3; vessel.Splashed = false; vessel.situation = Vessel.Situations.FLYING; vessel.verticalSpeed = -5;
            World.Run(.5f);
            vessel.Splashed = true; vessel.situation = Vessel.Situations.SPLASHED; vessel.verticalSpeed = 0;
        }

        [Theory]
        [InlineData("debris", false)]
        [InlineData("EVA", false)]
        [InlineData("uncrewed", false)]
        [InlineData("uncrewed, crewOnly off", true)]
        [InlineData("drifting", false)]
        [InlineData("bobbing", false)]
        [InlineData("landed", false)]
        [InlineData("no command part", false)]
        [InlineData("young, no descent seen", false)]
        [InlineData("young, descent seen", true)]
        [InlineData("made active while flying young", false)]
        public void OnlyAnEligibleVesselStartsAnOperation(string vessel, bool starts)
        {
            var world = Helpers.Start();
            Vessel capsule = world.Capsule;
            // Each case changes one property of the default calm, splashed capsule, and only two
            // of the cases must leave Standby.
            switch (vessel)
            {
                case "debris": capsule.vesselType = VesselType.Debris; break;
                case "EVA": capsule.vesselType = VesselType.EVA; break;
                case "uncrewed": capsule.crew = 0; break;
                case "uncrewed, crewOnly off": capsule.crew = 0; FlightFleet.Live.Options.crewOnly = false; break;
                case "drifting": capsule.srfSpeed = 2; break;
                // A vertical speed of 1.1 keeps the capsule from counting as settled, just as a
                // surface speed of 2 does in the case above.
                case "bobbing": capsule.verticalSpeed = 1.1; break;
                case "landed": capsule.Splashed = false; capsule.situation = Vessel.Situations.LANDED; break;
                case "no command part": capsule.parts[0].Modules.Clear(); capsule.parts[0].CrewCapacity = 0; break;
                // Mission time 3 alone blocks the start, while the next case shows that an
                // observed descent lets the same young capsule through.
                case "young, no descent seen": capsule.missionTime = 3; break;
                case "young, descent seen": Descend(capsule); break;
                // Another vessel is active for the first half second, so the capsule becomes
                // active only afterwards and then descends, and still no operation starts.
                case "made active while flying young":
                    FlightGlobals.ActiveVessel = new Vessel { mainBody = world.Body };
                    World.Run(.5f);
                    FlightGlobals.ActiveVessel = capsule;
                    Descend(capsule);
                    break;
            }
            World.Run(6);
            Assert.Equal(starts ? "Waiting" : "Standby", FlightFleet.Live.Status);
        }

        [Theory]
        [InlineData(true, 2, "FleetApproach")]
        [InlineData(true, 0, "TugApproach")]
        [InlineData(false, 2, "BoatsApproach")]
        [InlineData(false, 0, "AirApproach")]
        public void FleetIsDispatchedAfterTheDelayFromSpawnPointsOutOfView(bool tug, int boats, string phase)
        {
            var world = Helpers.Start(o => { o.tug = tug; o.boats = boats; });
            // The status is still Waiting at 34.5 s and is an approach phase by 36 s. The phase
            // name depends on which of tug and boats are enabled, and a helicopter is expected in
            // every case.
            World.Run(34.5f);
            Assert.Equal("Waiting", FlightFleet.Live.Status);
            World.Run(1.5f);
            Operation operation = Helpers.Operation;
            Assert.Equal(phase, operation.Status);
            Assert.Equal(boats + (tug ? 1 : 0), operation.Count);
            Assert.NotNull(operation.Get<Aircraft>("helicopter"));
            foreach (Ship ship in operation.Ships.Take(operation.Count))
            {
                // Each ship's point, raised 2 m above the water, is mapped to viewport space. It
                // must lie behind the camera or outside the central box from .29 to .71 across and
                // .28 to .72 up.
                Vector3 seen = world.Camera.WorldToViewportPoint(operation.Water.Point(ship.Point, 2));
                Assert.True(seen.z <= 0 || seen.x < .29f || seen.x > .71f || seen.y < .28f || seen.y > .72f);
            }
        }

        [Fact]
        public void LandOnAllLanesHoldsTheFleetAndLandOnSomeGivesTheBestPartialFleet()
        {
            // With no dispatch delay, terrain 10 m high everywhere puts every lane on land, so no
            // ship spawns and the operation stays Waiting.
            var world = Helpers.Start(o => o.delay = 0);
            world.Body.pqsController.terrainHeight = direction => 10;
            World.Run(10);
            Assert.Equal(0, Helpers.Operation.Count);
            Assert.Equal("Waiting", FlightFleet.Live.Status);
            // A coast 20 m north of the capsule: the tug and one boat lane fit, the other lane is on land.
            world.Body.pqsController.terrainHeight = direction => direction.y * world.Body.Radius > 20 ? 10 : -200;
            // After the coast change, the next runs place the tug and the one clear boat, giving a
            // count of 2 instead of holding the whole fleet.
            World.Run(2.1f);
            Assert.Equal(2, Helpers.Operation.Count);
            Assert.Equal("FleetApproach", FlightFleet.Live.Status);
        }

        [Fact]
        public void ShipsParkAtTheirStationsAndHideWithTheMapOpen()
        {
            var world = Helpers.Start();
            World.Run(180);
            Operation operation = Helpers.Operation;
            Assert.Equal("Station", operation.Status);
            Vector2 target = operation.Water.Project(world.Capsule.GetWorldPos3D());
            foreach (Ship ship in operation.Ships.Take(operation.Count))
            {
                Assert.True(ship.Parked);
                // Stations: the tug at tugStop, a boat at capsule radius 1 + boatStop + 5.3 x boatScale.
                Assert.InRange((ship.Point - target).magnitude - (ship.Tug ? 150 : 11.468f), -1.4f, 1.4f);
            }
            // Parked ships still rock on the waves.
            Transform model = operation.Ships[1].Get<Transform>("model");
            Quaternion rocking = model.localRotation;
            // Opening the map deactivates every ship instance after one step, and closing it
            // reactivates them. The rotation saved earlier must differ afterwards.
            MapView.MapIsEnabled = true;
            Engine.Step(.02f);
            Assert.All(operation.Ships.Take(operation.Count), ship => Assert.False(ship.Get<GameObject>("instance").activeSelf));
            MapView.MapIsEnabled = false;
            Engine.Step(.02f);
            Assert.All(operation.Ships.Take(operation.Count), ship => Assert.True(ship.Get<GameObject>("instance").activeSelf));
            Assert.NotEqual(rocking, model.localRotation);
        }

        [Fact]
        public void HelicopterFliesInAndCirclesTheCapsuleAtItsOrbit()
        {
            var world = Helpers.Start();
            // After 100 s the helicopter is patrolling 70 to 108 m from the capsule's projected
            // point, with its sound playing.
            World.Run(100);
            Operation operation = Helpers.Operation;
            Aircraft helicopter = operation.Get<Aircraft>("helicopter");
            Assert.True(helicopter.Patrolling);
            Vector2 target = operation.Water.Project(world.Capsule.GetWorldPos3D());
            Assert.InRange((helicopter.Get<Vector2>("point") - target).magnitude, 70, 108);
            Assert.True(helicopter.Get<AudioSource>("sound").isPlaying);
        }

        [Fact]
        public void HelicopterClimbsOverTerrainAhead()
        {
            var world = Helpers.Start();
            // Terrain 100 m high everywhere is above the configured 62 m altitude. Fifty ticks of
            // 0.1 s toward a point 500 m away must leave the helicopter at 132.
            world.Body.pqsController.terrainHeight = direction => 100;
            var node = new ConfigNode("AIRCRAFT");
            node.AddValue("altitude", "62");
            var helicopter = new Aircraft(node);
            var water = new Water(world.Body, 0, 0);
            using (var models = new Models())
                for (int step = 0; step < 50; step++)
                    helicopter.Tick(new Settings(), water, new Vector2(500, 0), world.Camera, models, new SoundBank(), null, 1, .1f);
            Assert.Equal(132f, helicopter.Get<float>("altitude"));
        }

        [Fact]
        public void HelicopterThatThrowsIsDroppedAndTheFleetGoesOn()
        {
            // With the helicopter's model file removed for the run, the operation has no
            // helicopter after 120 s, yet the ships still reach Station.
            Helpers.WithFiles(() =>
            {
                Helpers.Start();
                World.Run(120);
                Assert.Null(Helpers.Operation.Get<Aircraft>("helicopter"));
                Assert.Equal("Station", FlightFleet.Live.Status);
            }, (Path.Combine(Helpers.ModelsFolder, "seahawk.rfmesh"), null));
        }
    }
}
