/*
 * Checks DfaReader on the sample block. Lookups by id or name answer true with the stored values
 * and false for unknown keys. Files older than version 6 have their angles converted on reading,
 * and the display text shows the values read. Open refuses a block holding image number 0 and
 * still releases the file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Microsoft.UltraCam.Dfa.Managed.Tests
{
    public class DfaReaderTests
    {
        [Fact]
        public void LookUpsFindWhatWasWrittenAndAnswerFalseForUnknownIds()
        {
            var reader = TestBlock.Open(TestBlock.Write(TestBlock.Create()));

            Assert.True(reader.GetUniqueImageIdentifiers(out var imageIds));
            // Identifiers come in file order, so index 2 is image 103, whose x is 2000 relative to
            // the offset.
            Assert.True(reader.ReadImage(imageIds[2], out DfaImage image));
            Assert.Equal(103u, image.Id);
            Assert.Equal(2000, image.Camera.CaptureEvent.SharedPose.Translation.Coords.X);
            // This overload also returns the image's measurements; image 102 has three, with x 30,
            // 3 and 7.
            Assert.True(reader.ReadImage(imageIds[1], out image, out var measurements));
            Assert.Equal(102u, image.Id);
            Assert.Equal(new double[] { 30, 3, 7 }, measurements.Select(m => m.Coordinates.X));
            // Image 101 exists only with camera 0, so asking for it with camera 1 answers false
            // instead of throwing.
            Assert.False(reader.ReadImage(new UniqueImageIdentifier { Number = 101, Camera = 1 }, out image));
            Assert.False(reader.ReadImage(new UniqueImageIdentifier { Number = 104 }, out image));

            Assert.True(reader.ReadTiePoint(8, out var tp));
            Assert.Equal(2200, tp.Coordinates.Y);
            Assert.Equal(3, tp.Measurements.Count);
            // Only tie points 7 and 8 exist, so 9 answers false; the MTP, GCP, camera and residual
            // lookups below follow the same pattern.
            Assert.False(reader.ReadTiePoint(9, out tp));
            Assert.True(reader.ReadMtp("M1", out var mtp));
            Assert.Equal(320, mtp.Coordinates.Z);
            Assert.False(reader.ReadMtp("M2", out mtp));
            Assert.True(reader.ReadGcp("G1", out var gcp));
            Assert.Equal(3, gcp.Usage);
            Assert.False(reader.ReadGcp("G2", out gcp));
            Assert.True(reader.ReadCamera(1, out var camera));
            Assert.Equal("RGB", camera.TypeName);
            Assert.False(reader.ReadCamera(2, out camera));
            Assert.True(reader.ReadGcpResidual("G1", out var gcpResidual));
            Assert.Equal(0.02, gcpResidual.XYZ.Y);
            Assert.False(reader.ReadGcpResidual("G2", out gcpResidual));
            Assert.True(reader.ReadGpsImuResidual(102, out var gpsImuResidual));
            Assert.Equal(0.002, gpsImuResidual.Phi);
            Assert.False(reader.ReadGpsImuResidual(101, out gpsImuResidual));

            // The id lists follow file order: tie points 7 and 8, one MTP, one GCP, images 101 to
            // 103 and cameras 0 and 1.
            Assert.True(reader.GetTiepointIds(out var tpIds));
            Assert.Equal(new uint[] { 7, 8 }, tpIds);
            Assert.True(reader.GetMtpIds(out var mtpIds));
            Assert.Equal(new[] { "M1" }, mtpIds);
            Assert.True(reader.GetGcpIds(out var gcpIds));
            Assert.Equal(new[] { "G1" }, gcpIds);
            Assert.True(reader.GetImageIds(out var ids));
            Assert.Equal(new uint[] { 101, 102, 103 }, ids);
            Assert.True(reader.GetCameraIds(out var cameraIds));
            Assert.Equal(new uint[] { 0, 1 }, cameraIds);
        }

        [Fact]
        public void FilesBeforeVersion6HaveTheirAnglesConverted()
        {
            string path = TestBlock.Write(TestBlock.Create());
            var written = TestBlock.Create().Shots[1].Camera.CaptureEvent.SharedPose.Rotation.UmAngles;
            var reader = TestBlock.Open(path);
            reader.ReadAllImages(out var images);
            reader.Close();
            var read = images[1].Camera.CaptureEvent.SharedPose.Rotation.UmAngles;
            // At the version the writer produces, the angles come back exactly as written.
            Assert.Equal((written.X, written.Y, written.Z), (read.X, read.Y, read.Z));

            byte[] bytes = File.ReadAllBytes(path);
            byte[] key = Encoding.ASCII.GetBytes("@FILE_VERSION");
            int at = bytes.AsSpan().IndexOf(key) + key.Length;
            // The version number sits right after the "@FILE_VERSION" key, and writing 5 there
            // makes the reader apply its handling for older files.
            BitConverter.GetBytes(5u).CopyTo(bytes, at);
            File.WriteAllBytes(path, bytes);

            reader = TestBlock.Open(path);
            Assert.Equal(5u, reader.Header.FileVersion);
            reader.ReadAllImages(out images);
            read = images[1].Camera.CaptureEvent.SharedPose.Rotation.UmAngles;
            // The expected matrix is Rx(π) times the matrix of the negated written angles,
            // transposed below.
            double[] reverse = CameraMath.MultiplyMatrixMatrix(CameraMath.GetRotationMatrix(Math.PI, 'x'),
                CameraMath.GetKappaPhiOmegaRotationMatrix(-written.X, -written.Y, -written.Z));
            // Transposes the nine values by moving index r·3+c to c·3+r, which swaps the pairs 1
            // and 3, 2 and 6, and 5 and 7.
            double[] transposed = { reverse[0], reverse[3], reverse[6], reverse[1], reverse[4], reverse[7], reverse[2], reverse[5], reverse[8] };
            Assert.True(CameraMath.EqualsWithEpsilon(transposed, CameraMath.GetKappaPhiOmegaRotationMatrix(read.X, read.Y, read.Z)));
        }

        [Fact]
        public void DisplayTextShowsTheValuesRead()
        {
            var reader = TestBlock.Open(TestBlock.Write(TestBlock.Create()));
            reader.ReadAll(out var data, out _);

            // The header text is a table of padded labels and values separated by a bar; the
            // sample has three images and coordinate system key 32632.
            string header = reader.Header.ToString();
            Assert.Contains("Producer             | UltraMap", header);
            Assert.Contains("# Images             | 3", header);
            Assert.Contains("Coord System Key     | 32632", header);
            string image = data.Shots[2].ToString(data.Offset);
            Assert.Contains("Image: 103", image);
            // ToString adds the offset to show absolute values, so x 2000 plus 500000 gives
            // 502000.
            Assert.Contains("| 502000", image);
            Assert.Contains("| 20000", image);
            // A second call gives the same text and the stored x remains 2000, so formatting
            // leaves the shot unchanged.
            Assert.Equal(image, data.Shots[2].ToString(data.Offset));
            Assert.Equal(2000, data.Shots[2].Camera.CaptureEvent.SharedPose.Translation.Coords.X);
            Assert.Contains("RGB", data.CamDefs[1].ToString());
            // A GCP residual's quality appears as stars, two in this case.
            Assert.Contains("Quality              | **\n", data.Residuals.GcpResiduals[0].ToString());
            Assert.Contains("Kappa [mgon]         | 190.98", data.Residuals.GpsImuResiduals[0].ToString());
            Assert.Contains("2.50", data.SkipData.SkipAutoMeasurements[0].ToString());
        }

        [Fact]
        public void OpenRefusesImageNumberZeroAndCloseClearsTheHeader()
        {
            var reader = TestBlock.Open(TestBlock.Write(TestBlock.Create()));
            reader.Close();
            // Close resets the header, so the counts read back as zero.
            Assert.Equal((0u, 0u), (reader.Header.NumberOfMtps, reader.Header.NumberOfGcps));

            var data = TestBlock.Create();
            data.Shots[1].Id = 0;
            string path = TestBlock.Write(data);
            // A shot with Id 0 makes Open throw InvalidDataException and leaves the reader closed.
            Assert.Throws<InvalidDataException>(() => reader.Open(path));
            Assert.False(reader.IsOpen());
            // This exclusive open succeeds only if the failed Open released the file.
            File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
        }
    }
}
