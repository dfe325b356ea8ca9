/*
 * Checks that the global offset derived from the shot positions is found and then subtracted from
 * every shot.
 */
using System.Linq;
using Xunit;

namespace Microsoft.UltraCam.Dfa.Managed.Tests
{
    public class DfaExtensionsTests
    {
        [Fact]
        public void GlobalOffsetIsTheFlooredMeanPositionAndIsSubtractedFromEveryImage()
        {
            var shots = TestBlock.Create().Shots;
            shots[0].Camera.CaptureEvent.SharedPose.Translation.Coords.Y = -9500;

            var offset = shots.DetermineGlobalOffset();
            // With shot 0 moved to y −9500, the y mean is (−9500 + 2000 + 2000) / 3 ≈ −1833, which
            // becomes −2000; x positions 1000, 1500 and 2000 average 1500 and give 1000, so the
            // mean is floored to whole thousands.
            Assert.Equal((1000.0, -2000.0, 1000.0), (offset.X, offset.Y, offset.Z));

            shots.ApplyGlobalOffset(offset);
            Assert.Equal(new double[] { 0, 500, 1000 }, shots.Select(s => s.Camera.CaptureEvent.SharedPose.Translation.Coords.X));
            Assert.Equal(new double[] { -7500, 4000, 4000 }, shots.Select(s => s.Camera.CaptureEvent.SharedPose.Translation.Coords.Y));
            Assert.Equal(500, shots[2].Camera.CaptureEvent.SharedPose.Translation.Coords.Z);
        }
    }
}
