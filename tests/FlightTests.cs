using UnityEngine;
using Xunit;

namespace RecoveryFleet.Tests
{
    public class FlightTests
    {
        [Fact]
        public void SplashedCalmCapsuleStartsAnOperationAfterTheSettleTimeAndIsSeen()
        {
            var world = new World();
            World.StartAddOn();
            World.Run(4.5f);
            Assert.Equal("Standby", FlightFleet.Live.Status);
            World.Run(1.5f);
            Assert.Equal("Waiting", FlightFleet.Live.Status);
            Assert.Contains(world.Capsule.id, FleetSave.Current.Seen);
            Assert.NotNull(FleetSave.Current.Incident);
        }
    }
}
