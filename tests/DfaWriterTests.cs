/*
 * Round-trip tests for the block writer: TestBlock builds a known block, writes it to a temporary
 * file with DfaWriter, and DfaReader reads it back so each section can be compared with the values
 * that went in. A second round trip repeats this with non-ASCII text in every string field. A
 * separate test checks that Write rejects null data and a path it cannot open.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Microsoft.UltraCam.Dfa.Managed.Tests
{
    public class DfaWriterTests
    {
        [Fact]
        public void WrittenBlockReadsBack()
        {
            // Open hands back a reader that is already opened on the freshly written file, so
            // ReadAll can be called directly and Close must follow.
            var reader = TestBlock.Open(TestBlock.Write(TestBlock.Create()));
            // ReadAll reports success through its return value and fills the block and the
            // per-image identifiers through out parameters.
            Assert.True(reader.ReadAll(out DfaWriterData data, out IList<UniqueImageIdentifier> imageIds));
            reader.Close();

            Assert.Equal("UltraMap", data.Producer);
            Assert.Equal("test block", data.Description);
            Assert.Equal(32632, data.ProjectedCsType);
            Assert.Equal(5200000, data.Offset.Y);

            Assert.Equal(new[] { "PAN", "RGB" }, data.CamDefs.Select(c => c.TypeName));
            Assert.Equal(0.6, data.CamDefs[0].PrincipalPointX);
            // Identifiers print as camera index and image id: Create gives CameraId i / 2, so
            // images 101 and 102 (i = 0, 1) belong to camera 0 and 103 (i = 2) to camera 1.
            Assert.Equal(new[] { "0:101", "0:102", "1:103" }, imageIds.Select(i => i.ToString()));

            Assert.Equal(new uint[] { 101, 102, 103 }, data.Shots.Select(s => s.Id));
            var third = data.Shots[2];
            // Traced from Create with i = 2: X is 1000 + 500 * 2 = 2000, kappa is 0.5 + 2 = 2.5,
            // omega is 0.01 * 2 = 0.02.
            Assert.Equal(2000, third.Camera.CaptureEvent.SharedPose.Translation.Coords.X);
            Assert.Equal(2.5, third.Camera.CaptureEvent.SharedPose.Rotation.UmAngles.Z);
            Assert.Equal(0.02, third.Camera.CaptureEvent.SharedPose.Rotation.UmAngles.X);
            // Eccentricity with i = 2: Z offset is 0.3 + 2 = 2.3 and its kappa is 0.003 * 2 =
            // 0.006.
            Assert.Equal(2.3, third.Camera.Eccentricity.Translation.Coords.Z);
            Assert.Equal(0.006, third.Camera.Eccentricity.Rotation.UmAngles.Z);
            // Each image is measured three times: image 0 by tie points 7 and 8 and G1, image 1 by
            // 7, 8 and M1, image 2 by 8, M1 and G1.
            Assert.Equal(new uint[] { 3, 3, 3 }, data.Shots.Select(s => s.NumberOfMeasurements));
            // The image's camera type comes from its camera definition, here the second one with
            // Type 2.
            Assert.Equal(2, third.Camera.Type);

            // interior orientation in pixels of each image's camera
            Assert.Equal(20000, data.Shots[0].Camera.FocalLength, 6);
            // With 6 micron pixels the 60 mm width is 10000 pixels with centre 5000, and the 0.6
            // mm principal point adds 0.6 / 0.006 = 100 pixels, giving 5100; focal length is 120 /
            // 0.006 = 20000.
            Assert.Equal(5100, data.Shots[0].Camera.PrincipalPoint.X, 6);
            // The 90 mm height is 15000 pixels with centre 7500; the 0.3 mm offset is 50 pixels
            // and is subtracted, giving 7450.
            Assert.Equal(7450, data.Shots[0].Camera.PrincipalPoint.Y, 6);
            Assert.Equal(10000u, data.Shots[0].Camera.ImageSize.X);
            Assert.Equal(15000u, data.Shots[0].Camera.ImageSize.Y);
            // The second camera has 4 micron pixels: 80 mm focal length is 80 / 0.004 = 20000, and
            // with no principal point offset X stays at the centre of 10000 pixels, 5000.
            Assert.Equal(20000, third.Camera.FocalLength, 6);
            Assert.Equal(5000, third.Camera.PrincipalPoint.X, 6);
            Assert.Equal(4, third.Camera.PixelSize);

            Assert.Equal(new uint[] { 7, 8 }, data.Tps.Select(t => t.Id));
            Assert.Equal(310, data.Tps[1].Coordinates.Z);
            // Measurement views are positions in Shots (0 to 2), not the image ids 101 to 103.
            Assert.Equal(new uint[] { 0, 1, 2 }, data.Tps[1].Measurements.Select(m => m.View));
            Assert.Equal(20.5, data.Tps[0].Measurements.First().Coordinates.Y);

            var mtp = Assert.Single(data.Mtps);
            Assert.Equal("M1", mtp.Name);
            Assert.Equal(1300, mtp.Coordinates.X);
            Assert.Equal(new uint[] { 1, 2 }, mtp.Measurements.Select(m => m.View));

            var gcp = Assert.Single(data.Gcps);
            Assert.Equal("G1", gcp.Name);
            Assert.Equal(330, gcp.Coordinates.Z);
            Assert.Equal(0.1f, gcp.Uncertainties.Z);
            Assert.Equal(3, gcp.Usage);
            Assert.Equal(new uint[] { 0, 2 }, gcp.Measurements.Select(m => m.View));
            Assert.Equal(14, gcp.Measurements.Last().Coordinates.Y);

            var gcpResidual = Assert.Single(data.Residuals.GcpResiduals);
            Assert.Equal("G1", gcpResidual.Id);
            Assert.Equal(0.03, gcpResidual.XYZ.Z);
            Assert.Equal(2, gcpResidual.Quality);
            var gpsImuResidual = Assert.Single(data.Residuals.GpsImuResiduals);
            Assert.Equal(102u, gpsImuResidual.Id);
            Assert.Equal(0.003, gpsImuResidual.Kappa);
            Assert.Equal(0.06, data.Residuals.MaxGpsImuResidual.Z);
            Assert.Equal(0.02, data.Residuals.MaxGcpResidual.Y);

            var autoSkip = Assert.Single(data.SkipData.SkipAutoMeasurements);
            // Tuples compare element by element, so all three skip fields are checked in one
            // assertion.
            Assert.Equal((7, 2u, 2.5), (autoSkip.Id, autoSkip.ImageId, autoSkip.Error));
            var manualSkip = Assert.Single(data.SkipData.SkipManualMeasurements);
            Assert.Equal(("M1", 0u, 1.5), (manualSkip.Id, manualSkip.ImageId, manualSkip.Error));

            // text beyond ASCII is counted in bytes
            var text = TestBlock.Create();
            (text.Producer, text.Description, text.CamDefs[1].TypeName) = ("UltraMap Österreich", "Block Süd", "RGB ü");
            (text.Mtps[0].Name, text.Gcps[0].Name) = ("Süd1", "Höhe");
            (text.Residuals.GcpResiduals[0].Id, text.SkipData.SkipManualMeasurements[0].Id) = ("Höhe", "Süd1");
            reader = TestBlock.Open(TestBlock.Write(text));
            Assert.True(reader.ReadAll(out data, out _));
            Assert.Equal(("UltraMap Österreich", "Block Süd"), (data.Producer, data.Description));
            Assert.Equal(new[] { "PAN", "RGB ü" }, data.CamDefs.Select(c => c.TypeName));
            // Tie point ids carry no text; checking them again shows the rest of the block still
            // reads back after the longer byte strings.
            Assert.Equal(new uint[] { 7, 8 }, data.Tps.Select(t => t.Id));
            Assert.Equal(("Süd1", "Höhe"), (data.Mtps[0].Name, data.Gcps[0].Name));
            Assert.Equal(("Höhe", "Süd1"), (data.Residuals.GcpResiduals[0].Id, data.SkipData.SkipManualMeasurements[0].Id));
        }

        [Fact]
        public void WriteRefusesNullDataAndAPathThatCannotBeOpened()
        {
            // The folder under the temp path is not created, so the file cannot be opened.
            string path = Path.Combine(Path.GetTempPath(), "missing-folder", "block.dfa");
            // The path is unusable too, so getting ArgumentException rather than IOException shows
            // that null data is rejected before any file is opened.
            Assert.Throws<System.ArgumentException>(() => new DfaWriter(null).Write(path));
            Assert.Throws<IOException>(() => new DfaWriter(TestBlock.Create()).Write(path));
        }
    }
}
