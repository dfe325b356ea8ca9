/*
 * Holds rotation helpers and a camera text formatter. FromReToUmRotationSystem transposes a 3x3
 * array in place, GetUmRotationAngles reads three angles from fixed cells, and ToStringDisplay
 * lays a camera's pose and interior orientation out as a table.
 */
namespace Microsoft.UltraCam.AtTypes.Managed
{
    public static class UcUtilities
    {
        /// <summary>
        /// Turns a 3x3 rotation of the Re system into the Um system in place: the reverse rotation, its transpose.
        /// </summary>
        public static void FromReToUmRotationSystem(double[,] rotation)
        {
            for (int i = 0; i < 3; i++)
            {
                // Starting j at i + 1 visits only cells above the diagonal, so each pair is
                // swapped once: [0,1]/[1,0], [0,2]/[2,0] and [1,2]/[2,1]. Starting at 0 would swap
                // every pair twice and restore the input.
                for (int j = i + 1; j < 3; j++)
                {
                    double value = rotation[i, j];
                    rotation[i, j] = rotation[j, i];
                    rotation[j, i] = value;
                }
            }
        }

        /// <summary>
        /// Decomposes a 3x3 rotation (kappa-phi-omega sequence) into omega, phi and kappa [radian].
        /// </summary>
        public static void GetUmRotationAngles(ref double omega, ref double phi, ref double kappa, double[,] rotation)
        {
            // The ref inputs are overwritten, never read. Asin keeps phi within -pi/2 to pi/2, and
            // Atan2 gives -pi to pi. The identity matrix yields asin(0) = 0 and atan2(0, 1) = 0
            // for all three angles.
            phi = System.Math.Asin(-rotation[2, 0]);
            omega = System.Math.Atan2(rotation[2, 1], rotation[2, 2]);
            kappa = System.Math.Atan2(rotation[1, 0], rotation[0, 0]);
        }
    }

    public static class UcSerialization
    {
        public static string ToStringDisplay(UcCamera camera)
        {
            // CaptureEvent must be non-null. Numbers are appended with default double formatting,
            // so the decimal separator follows the current culture.
            var position = camera.CaptureEvent.SharedPose.Translation.Coords;
            var angles = camera.CaptureEvent.SharedPose.Rotation.UmAngles;
            string s = "";
            s += "---------------------------------------------------------------\n";
            s += "Projection centre X [m]     | " + position.X + "\n";
            s += "Projection centre Y [m]     | " + position.Y + "\n";
            s += "Projection centre Z [m]     | " + position.Z + "\n";
            s += "Omega             [rad]     | " + angles.X + "\n";
            s += "Phi               [rad]     | " + angles.Y + "\n";
            s += "Kappa             [rad]     | " + angles.Z + "\n";
            s += "Focal length      [pixel]   | " + camera.FocalLength + "\n";
            s += "Principal point   [pixel]   | " + camera.PrincipalPoint.X + " " + camera.PrincipalPoint.Y + "\n";
            s += "Pixel size        [micron]  | " + camera.PixelSize + "\n";
            s += "Image size        [pixel]   | " + camera.ImageSize.X + " x " + camera.ImageSize.Y + "\n";
            s += "Type                        | " + camera.Type + "\n";
            s += "---------------------------------------------------------------\n";
            return s;
        }
    }
}
