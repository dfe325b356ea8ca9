/*
 * Reads the small version 7 and 8 files that DfaV7File builds and checks that each block comes
 * back with the values written. Cross references by index must resolve to the same objects, not
 * copies. The reader must refuse a wrong signature and versions 6 and 9.
 */
using System;
using System.Linq;
using Microsoft.UltraCam.AtTypes.Managed;
using Xunit;

namespace Microsoft.UltraCam.Dfa.Managed.Tests
{
    public class DfaReaderV7Tests
    {
        [Theory]
        [InlineData(7u)]
        [InlineData(8u)]
        public void ReadAllGivesBackTheBlock(uint version)
        {
            new DfaReaderV7(DfaV7File.Write(version)).ReadAll(out UcAtData data);

            Assert.Equal((25832u, 5200000.0, "UltraMap", "v7 block", 0.25),
                (data.epsgCoordSystemKey, data.GlobalOffset.Y, data.Producer, data.Description, data.ReprojectionErrorScale));
            Assert.Equal(new[] { "PAN", "RGB" }, data.Sensors.Select(s => s.TypeName));
            // The second sensor has width 60 − 20 = 40 and type i + 1 = 2, and its sub-revision is
            // the last of its trailing integers.
            Assert.Equal((40.0, 0.6, 2, "UCE-1", 1), (data.Sensors[1].WidthInMM, data.Sensors[1].PpaXInMM, data.Sensors[1].Type, data.Sensors[1].CameraSerialId, data.Sensors[1].CameraSubRevision));
            var datum = Assert.Single(data.CoordSystems);
            Assert.Equal(("EPSG:25832", "session", "ETRS89"), (datum.Projection, datum.SessionName, datum.Header));
            var mission = Assert.Single(data.Missions);
            Assert.Equal((5u, "project", "area", "2026-12-10"), (mission.Id, mission.ProjectName, mission.ProjectArea, mission.LocalDate));
            var pose = Assert.Single(data.GpsImuPoses);
            // The pose record holds id 9 and time 3600.5, then x, y, z and three angles, so y is
            // 2000 and the third angle 0.3.
            Assert.Equal((9u, 3600.5, 2000.0, 0.3), (pose.Id, pose.Time, pose.Pose.Translation.Coords.Y, pose.Pose.Rotation.UmAngles.Z));
            // The twelve floats are 0.01·i for i from 1 to 12: translation uncertainties take 1–3,
            // rotation uncertainties 4–6 and rotation residuals 10–12. That gives z 0.03, first
            // rotation uncertainty 0.04 and third residual 0.12.
            Assert.Equal((0.01f * 3, 0.01f * 4, 0.01f * 12), (pose.Pose.Translation.Uncertainties.Z, pose.Pose.Rotation.Uncertainties[0], pose.Pose.Rotation.Residuals[2]));
            // The pose's trailing index 0 resolves to the one datum object itself.
            Assert.Same(datum, pose.CoordSystem);

            Assert.Equal(2, data.Images.Count);
            var image = data.Images[1];
            // Shot 1's sensor index resolves to the second sensor, and its eccentricity z is 0.3 +
            // 1 = 1.3.
            Assert.Same(data.Sensors[1], image.VirtualSensor);
            Assert.Equal((1.3, 0.003), (image.Eccentricity.Translation.Coords.Z, image.Eccentricity.Rotation.UmAngles.Z));
            var capture = image.CaptureEvent;
            // The second capture carries frame 100 + 1, x 1000 + 500, third angle 0.5 + 1,
            // exposure 200 + 1 and GPS time 1234567890 + 1.
            Assert.Equal((101u, 1500.0, 1.5, 201u, "guid-1", 3, 1234567891L, 800.0),
                (capture.ProjectFrameNumber, capture.SharedPose.Translation.Coords.X, capture.SharedPose.Rotation.UmAngles.Z, capture.FmsExposureNumber,
                 capture.RecordGuid, capture.FlightLineNumber, capture.GpsDateTime, capture.AboveGroundLevel));
            Assert.Same(mission, capture.FlightMission);
            Assert.Same(pose, capture.GpsImuPose);

            var tp = Assert.Single(data.Tps);
            Assert.Equal((7u, 2100.0), (tp.Id, tp.Coordinates.Y));
            Assert.Equal(new uint[] { 0, 1 }, tp.Measurements.Select(m => m.View));
            // Measurement records 0 and 1 carry views 0 and 1, and each has an x equal to its
            // record index.
            Assert.Equal(new double[] { 0, 1 }, tp.Measurements.Select(m => m.Coordinates.X));
            var measurement = tp.Measurements.Last();
            // Record 1 has y 20, residuals 0.5 and −0.5, id i + 1 = 2 and status 1.
            Assert.Equal((20.0, 0.5, -0.5, 2u, (byte)1), (measurement.Coordinates.Y, measurement.Residuals.X, measurement.Residuals.Y, measurement.Id, measurement.Status));
            var mtp = Assert.Single(data.Mtps);
            Assert.Equal(("M1", 1300.0), (mtp.Name, mtp.Coordinates.X));
            Assert.Equal(new double[] { 2 }, mtp.Measurements.Select(m => m.Coordinates.X));
            var gcp = Assert.Single(data.Gcps);
            Assert.Equal(("G1", 1400.0), (gcp.Name, gcp.Coordinates.X));
            Assert.Equal(new uint[] { 0, 1 }, gcp.Measurements.Select(m => m.View));
            // The GCP's address points at records 3 and 4, whose views are 0 and 1 and whose x
            // values are 3 and 4.
            Assert.Equal(new double[] { 3, 4 }, gcp.Measurements.Select(m => m.Coordinates.X));

            if (version == 8)
            {
                Assert.Same(data.Captures[1], capture);
                Assert.Equal(41, data.Sensors[1].SensorFlags);
                // A version 8 mission holds 25 doubles 100 + i: bore sight 100–108, datum
                // translation 109–111 (y 110), rotation 112–120 (last 120), scale 121 and lever
                // arm 122–124 (z 124).
                Assert.Equal((110.0, 120.0, 121.0, 124.0), (mission.DatumTranslation.Y, mission.DatumRotation[8], mission.DatumScale, mission.LeverArm.Z));
            }
            else
            {
                Assert.Empty(data.Captures);
                // Version 7 keeps these in the meta block as 13 values i + 0.5: bore sight
                // 0.5–8.5, translation 9.5–11.5 (y 10.5) and scale 12.5.
                Assert.Equal((8.5, 10.5, 12.5), (data.BoreSightRotation[8], data.DatumTranslation.Y, data.DatumScale));
                // In version 7 the mission shares the block-level arrays themselves instead of
                // holding its own.
                Assert.Same(data.BoreSightRotation, mission.BoreSightRotation);
                Assert.Same(data.DatumTranslation, mission.DatumTranslation);
            }
        }

        [Fact]
        public void ReadFileVersionAnswersVersions7And8AndRefusesOthers()
        {
            var reader = new DfaReaderV7(DfaV7File.Write(8));
            reader.ReadFileVersion(out uint major, out uint minor);
            Assert.Equal((8u, 0u), (major, minor));
            // Only the version 8 file lists a capture block in its header.
            Assert.True(reader.HasReadHeader("@FILE_CAPTURE"));
            reader.ReadAll(out UcAtData data);
            // ReadAll still works on a reader that has already answered ReadFileVersion.
            Assert.Equal(7u, Assert.Single(data.Tps).Id);
            reader = new DfaReaderV7(DfaV7File.Write(7));
            reader.ReadFileVersion(out major, out minor);
            Assert.Equal((7u, 0u), (major, minor));
            Assert.False(reader.HasReadHeader("@FILE_CAPTURE"));

            // A signature other than the default fails with "unknown file type"; versions 6 and 9
            // fail in ReadFileHeader with messages that name the version.
            Assert.Equal("unknown file type", Assert.Throws<Exception>(() => new DfaReaderV7(DfaV7File.Write(8, 0x12345678)).ReadFileVersion(out major, out minor)).Message);
            Assert.Equal("Unable to read file version 6. Support version >= 7.0", Assert.Throws<Exception>(() => new DfaReaderV7(DfaV7File.Write(6)).ReadFileHeader()).Message);
            Assert.Equal("Unable to read file version 9. Support version >= 8.0", Assert.Throws<Exception>(() => new DfaReaderV7(DfaV7File.Write(9)).ReadFileHeader()).Message);
        }
    }
}
