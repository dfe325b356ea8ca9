/*
 * Checks the conversion of a camera's interior orientation to pixel units, and that a zero pixel
 * size or an otherwise unset camera is refused.
 */
using System;
using Xunit;

namespace Microsoft.UltraCam.Dfa.Managed.Tests
{
    public class DfaCameraTests
    {
        [Fact]
        public void InteriorOrientationInPixels()
        {
            var camera = new DfaCamera { SensorWidth = 60, SensorHeight = 40, PixelSizeX = 6, PixelSizeY = 4, FocalLength = 120, PrincipalPointX = 0.6, PrincipalPointY = 0.4 };
            double focalLength = 0, principalPointX = 0, principalPointY = 0;
            camera.GetInteriorOrientationInPixel(ref focalLength, ref principalPointX, ref principalPointY);
            // The expected values fit 120 / 0.006 = 20000, 60 / 0.006 / 2 + 0.6 / 0.006 = 5000 +
            // 100 = 5100, and for y 40 / 0.004 / 2 − 0.4 / 0.004 = 4900, so the y offset is
            // subtracted.
            Assert.Equal(20000, focalLength, 6);
            Assert.Equal(5100, principalPointX, 6);
            Assert.Equal(4900, principalPointY, 6);

            camera.PixelSizeY = 0;
            // Assert.Throws matches the exact type, so a plain Exception is expected, not a
            // subclass of it.
            Assert.Throws<Exception>(() => camera.GetInteriorOrientationInPixel(ref focalLength, ref principalPointX, ref principalPointY));
            camera = new DfaCamera { SensorHeight = 40, PixelSizeX = 6, PixelSizeY = 4 };
            Assert.Throws<Exception>(() => camera.GetInteriorOrientationInPixel(ref focalLength, ref principalPointX, ref principalPointY));
        }
    }
}
