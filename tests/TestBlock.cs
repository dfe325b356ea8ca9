/*
 * Builds the fixed block that the writer tests compare against, plus helpers that write a block to
 * a new temporary file and open a reader on it. The expected values in the tests, including the
 * derived pixel values, all trace back to the numbers set in Create.
 */
using System;
using System.IO;
using Microsoft.UltraCam.AtTypes.Managed;

namespace Microsoft.UltraCam.Dfa.Managed.Tests
{
    /// <summary>
    /// A small block: two cameras (types 1 and 2), images 101 and 102 of camera 0 and 103 of camera 1,
    /// tie points 7 (images 0, 1) and 8 (images 0, 1, 2), MTP "M1" (images 1, 2), GCP "G1" (images 0, 2).
    /// </summary>
    static class TestBlock
    {
        /// <summary>
        /// Returns a new instance on each call, so a caller may change fields before writing
        /// without affecting other tests.
        /// </summary>
        public static DfaWriterData Create()
        {
            var data = new DfaWriterData
            {
                Producer = "UltraMap",
                Description = "test block",
                ProjectedCsType = 32632,
                Offset = new UcPoint3D<double>(500000, 5200000, 0)
            };
            // 6 micron pixels: a 60 x 90 mm sensor is 10000 x 15000 pixels
            data.CamDefs.Add(new DfaCamera { SensorWidth = 60, SensorHeight = 90, PixelSizeX = 6, PixelSizeY = 6, FocalLength = 120, PrincipalPointX = 0.6, PrincipalPointY = 0.3, Type = 1, TypeName = "PAN" });
            // The second camera sets no principal point, so its principal point stays at the
            // sensor centre.
            data.CamDefs.Add(new DfaCamera { SensorWidth = 40, SensorHeight = 60, PixelSizeX = 4, PixelSizeY = 4, FocalLength = 80, Type = 2, TypeName = "RGB" });
            for (uint i = 0; i < 3; i++)
            {
                // CameraId i / 2 uses integer division: i = 0 and 1 give camera 0 and i = 2 gives
                // camera 1.
                var image = new DfaImage { Id = 101 + i, CameraId = i / 2 };
                // Each pose varies with i so every image can be told apart after reading, e.g. X =
                // 1000, 1500, 2000 and kappa = 0.5, 1.5, 2.5.
                image.Camera.CaptureEvent.SharedPose.Translation.Coords = new UcPoint3D<double>(1000 + 500 * i, 2000, 1500);
                image.Camera.CaptureEvent.SharedPose.Rotation.UmAngles = new UcPoint3D<double>(0.01 * i, -0.02, 0.5 + i);
                image.Camera.Eccentricity.Translation.Coords = new UcPoint3D<double>(0.1, 0.2, 0.3 + i);
                image.Camera.Eccentricity.Rotation.UmAngles = new UcPoint3D<double>(0.001, 0.002, 0.003 * i);
                data.Shots.Add(image);
            }
            // Measurement views index into Shots, so tie point 8 is seen in all three images.
            data.Tps.Add(new UcTiePoint<double, double>(7, new UcPoint3D<double>(1100, 2100, 300), new[] { Measurement(0, 10.5, 20.5), Measurement(1, 30, 40) }));
            data.Tps.Add(new UcTiePoint<double, double>(8, new UcPoint3D<double>(1200, 2200, 310), new[] { Measurement(0, 1, 2), Measurement(1, 3, 4), Measurement(2, 5, 6) }));
            data.Mtps.Add(new UcManualTiePoint<double, double>("M1", new UcPoint3D<double>(1300, 2300, 320), new[] { Measurement(1, 7, 8), Measurement(2, 9, 10) }));
            // The GCP gets usage 3 and uncertainties (0.05, 0.05, 0.1) and is measured in images 0
            // and 2.
            data.Gcps.Add(new UcGroundControlPoint<double, double>("G1", new UcPoint3D<double>(1400, 2400, 330), 3, new UcPoint3D<float>(0.05f, 0.05f, 0.1f), null,
                new[] { Measurement(0, 11, 12), Measurement(2, 13, 14) }));

            data.Residuals.GcpResiduals.Add(new DfaGcpResidual { Id = "G1", XYZ = new UcPoint3D<double>(0.01, 0.02, 0.03), Quality = 2 });
            data.Residuals.GpsImuResiduals.Add(new DfaGpsImuResidual { Id = 102, XYZ = new UcPoint3D<double>(0.04, 0.05, 0.06), Omega = 0.001, Phi = 0.002, Kappa = 0.003 });
            data.Residuals.MaxGcpResidual = new UcPoint3D<double>(0.01, 0.02, 0.03);
            data.Residuals.MaxGpsImuResidual = new UcPoint3D<double>(0.04, 0.05, 0.06);
            data.SkipData.SkipAutoMeasurements.Add(new DfaSkipAutoMeasurement { Id = 7, ImageId = 2, Error = 2.5 });
            data.SkipData.SkipManualMeasurements.Add(new DfaSkipManualMeasurement { Id = "M1", ImageId = 0, Error = 1.5 });
            return data;
        }

        public static string Write(DfaWriterData data)
        {
            // A new GUID per call gives every written block its own file, so separate writes never
            // overwrite one another.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dfa");
            new DfaWriter(data).Write(path);
            return path;
        }

        /// <summary>
        /// Returns the reader already opened; the caller reads from it and closes it.
        /// </summary>
        public static DfaReader Open(string path)
        {
            var reader = new DfaReader();
            reader.Open(path);
            return reader;
        }

        /// <summary>
        /// Builds a measurement on the given view index at (x, y); the two remaining constructor
        /// arguments are always 0 and null.
        /// </summary>
        static UcMeasurement<double> Measurement(uint view, double x, double y)
        {
            return new UcMeasurement<double>(new UcPoint2D<double> { X = x, Y = y }, view, 0, null);
        }
    }
}
