/*
 * Starts an operation, drives it to each way it can end, and checks the status that
 * FlightFleet.Live then reports and that FleetSave.Current no longer holds an incident. Other
 * tests check that replacing the tow model file with null content ends a run in Error, and that
 * pause or a high warp rate stops ship movement. SaveTests saves mid-operation and loads the save
 * back, expecting a matching fleet, then checks that saves the restore cannot match leave the
 * fleet on Standby.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RecoveryFleet.Tests
{
    public class EndingTests
    {
        [Theory]
        [InlineData("recovered", "Completed")]
        [InlineData("destroyed", "Ended")]
        [InlineData("out of the water", "Ended")]
        [InlineData("above 18 m", "Ended")]
        [InlineData("disabled", "Disabled")]
        [InlineData("cancelled", "Cancelled")]
        public void EachEndingSetsItsStatusAndDropsTheIncident(string ending, string status)
        {
            var world = Helpers.Start();
            World.Run(37);
            Vessel capsule = world.Capsule;
            switch (ending)
            {
                case "recovered": GameEvents.onVesselRecovered.Fire(new ProtoVessel { vesselID = capsule.id }, false); break;
                case "destroyed": GameEvents.onVesselDestroy.Fire(capsule); break;
                case "out of the water":
                    // At 5 m and not splashed, the status is still FleetApproach after 7.5 s but
                    // has ended after 0.6 s more, so the wait runs out between 7.5 and 8.1 s.
                    capsule.Splashed = false; capsule.altitude = 5;
                    World.Run(7.5f);
                    Assert.Equal("FleetApproach", FlightFleet.Live.Status);
                    World.Run(.6f);
                    break;
                // At 19 m the ending needs no wait; the single step below is enough.
                case "above 18 m": capsule.Splashed = false; capsule.altitude = 19; break;
                // Enabled is set back to true before the step, so the test shows that the Disabled
                // status stays once Changed has seen the option off.
                case "disabled": FlightFleet.Live.Options.enabled = false; FlightFleet.Live.Changed(); FlightFleet.Live.Options.enabled = true; break;
                case "cancelled": FlightFleet.Live.Cancel(); break;
            }
            Engine.Step(.02f);
            Assert.Equal(status, FlightFleet.Live.Status);
            Assert.Null(FleetSave.Current.Incident);
        }

        [Fact]
        public void AnExceptionEndsTheOperationInError()
        {
            Helpers.WithFiles(() =>
            {
                Helpers.Start();
                World.Run(37);
                Assert.Equal("Error", FlightFleet.Live.Status);
            }, (Path.Combine(Helpers.ModelsFolder, "tow.rfmesh"), null));
        }

        [Fact]
        public void PauseAndHighWarpFreezeTheFleet()
        {
            Helpers.Start();
            World.Run(40);
            Ship tug = Helpers.Operation.Ships[0];
            Vector2 at = tug.Point;
            GameEvents.onGamePause.Fire();
            World.Run(1);
            Assert.Equal(at, tug.Point);
            GameEvents.onGameUnpause.Fire();
            // In HIGH mode a rate of 10 freezes the ship, while a rate of 1 lets it move again, so
            // the rate decides, not the mode alone.
            TimeWarp.WarpMode = TimeWarp.Modes.HIGH;
            TimeWarp.CurrentRate = 10;
            World.Run(1);
            Assert.Equal(at, tug.Point);
            TimeWarp.CurrentRate = 1;
            World.Run(1);
            Assert.NotEqual(at, tug.Point);
        }
    }

    public class SaveTests
    {
        private static void Load(ConfigNode save)
        {
            // The current game is replaced before the load event fires, and one step then lets the
            // fleet be rebuilt from the save.
            HighLogic.CurrentGame = new Game(save);
            GameEvents.onGameStateLoad.Fire(save);
            Engine.Step(.02f);
        }

        [Theory]
        [InlineData(Game.Modes.SANDBOX)]
        [InlineData(Game.Modes.CAREER)]
        [InlineData(Game.Modes.SCIENCE_SANDBOX)]
        public void AGameSavedMidOperationLoadsBackTheSameFleet(Game.Modes mode)
        {
            var world = Helpers.Start();
            HighLogic.CurrentGame.Mode = mode;
            World.Run(50);
            Operation before = Helpers.Operation;
            Load(HighLogic.CurrentGame.Save());
            Operation after = Helpers.Operation;
            // A new Operation object must come back, yet its phase, ship count and every ship
            // position must match, each position within 0.5.
            Assert.NotSame(before, after);
            Assert.Equal(before.Phase, after.Phase);
            Assert.Equal(before.Count, after.Count);
            for (int i = 0; i < after.Count; i++) Assert.InRange((after.Ships[i].Point - before.Ships[i].Point).magnitude, 0, .5f);
            Assert.NotNull(after.Get<Aircraft>("helicopter"));
            Assert.Contains(world.Capsule.id, FleetSave.Current.Seen);
            // Leaving flight writes the running fleet into the save.
            World.Run(5);
            GameEvents.onGameSceneLoadRequested.Fire(GameScenes.SPACECENTER);
            // The "R" format with the invariant culture round-trips the double, so the saved text
            // must match the live x exactly.
            Assert.Equal(after.Ships[0].Point.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                FleetSave.Current.Incident.GetNodes("SHIP")[0].GetValue("x"));
        }

        [Theory]
        [InlineData("vessel gone")]
        [InlineData("vessel dead")]
        [InlineData("other body")]
        [InlineData("unparsable target")]
        public void RestoreDropsAnIncidentItCannotMatch(string fault)
        {
            var world = Helpers.Start();
            World.Run(40);
            ConfigNode save = HighLogic.CurrentGame.Save();
            switch (fault)
            {
                case "vessel gone": FlightGlobals.Vessels.Clear(); break;
                case "vessel dead": world.Capsule.state = Vessel.State.DEAD; break;
                case "other body": world.Body.bodyName = "Other"; break;
                case "unparsable target":
                    // A hand-built save holding only the scenario and an INCIDENT whose target
                    // cannot be parsed.
                    save = new ConfigNode();
                    ConfigNode scenario = save.AddNode(new ConfigNode("SCENARIO"));
                    scenario.AddValue("name", typeof(FleetSave).FullName);
                    scenario.AddValue("scene", GameScenes.FLIGHT);
                    scenario.AddNode(new ConfigNode("INCIDENT")).AddValue("target", "not an id");
                    break;
            }
            Load(save);
            // In every fault case the restore leaves no operation, no incident and a Standby
            // status.
            Assert.Null(Helpers.Operation);
            Assert.Null(FleetSave.Current.Incident);
            Assert.Equal("Standby", FlightFleet.Live.Status);
        }
    }
}
