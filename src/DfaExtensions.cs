/*
 * Computes a rounded common offset from the image positions and subtracts it from them in place.
 * DetermineGlobalOffset only reads positions; ApplyGlobalOffset changes the shared pose of each
 * image's capture event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UltraCam.AtTypes.Managed;

namespace Microsoft.UltraCam.Dfa.Managed
{
    public static class DfaExtensions
    {
        /// <summary>
        /// Averages each coordinate over all shots and floors it to a multiple of 1000. For
        /// example, a mean X of 512345.6 gives 512000, and -1234.5 gives -2000 because Floor rounds
        /// down. The sequence is enumerated three times, and an empty one makes Average throw.
        /// </summary>
        public static UcPoint3D<double> DetermineGlobalOffset(this IEnumerable<DfaImage> shots)
        {
            double x = shots.AsParallel().Average(ic => ic.Camera.CaptureEvent.SharedPose.Translation.Coords.X);
            double y = shots.AsParallel().Average(ic => ic.Camera.CaptureEvent.SharedPose.Translation.Coords.Y);
            double z = shots.AsParallel().Average(ic => ic.Camera.CaptureEvent.SharedPose.Translation.Coords.Z);
            return new UcPoint3D<double>(
                (Math.Floor(x / 1000) * 1000),
                (Math.Floor(y / 1000) * 1000),
                (Math.Floor(z / 1000) * 1000));
        }
        /// <summary>
        /// Subtracts the offset in place, so calling it twice shifts positions twice.
        /// </summary>
        public static void ApplyGlobalOffset(this IEnumerable<DfaImage> shots, UcPoint3D<double> globalOffset)
        {
            foreach (var shot in shots)
            {
                shot.Camera.CaptureEvent.SharedPose.Translation.Coords.X -= globalOffset.X;
                shot.Camera.CaptureEvent.SharedPose.Translation.Coords.Y -= globalOffset.Y;
                shot.Camera.CaptureEvent.SharedPose.Translation.Coords.Z -= globalOffset.Z;
            }
        }
    }
}
