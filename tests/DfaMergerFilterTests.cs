/*
 * Exercises DfaFilter.RemoveImages and DfaMerger.Merge on blocks written to temporary files and
 * read back in full. Removing an image renumbers measurement views and drops entries that lose
 * their images. Merging joins images and points by id, moves coordinates onto one offset and can
 * keep only chosen camera types. Each test also damages a file on purpose to check an error path
 * or a missing block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.UltraCam.AtTypes.Managed;
using Xunit;

namespace Microsoft.UltraCam.Dfa.Managed.Tests
{
    public class DfaMergerFilterTests
    {
        [Fact]
        public void RemoveImagesRenumbersViewsAndDropsWhatLosesItsImages()
        {
            string input = TestBlock.Write(TestBlock.Create());
            string output = input + ".filtered.dfa";
            Assert.True(DfaFilter.RemoveImages(input, output, new List<uint> { 102 }));

            TestBlock.Open(output).ReadAll(out var data, out _);
            // Images 101 and 103 keep their ids, but views are indexes into the shot list, so a
            // measurement that pointed at 103 through view 2 now has view 1.
            Assert.Equal(new uint[] { 101, 103 }, data.Shots.Select(s => s.Id));
            // Only tie point 8 is left, with its measurements in the two remaining images.
            var tp = Assert.Single(data.Tps);
            Assert.Equal(8u, tp.Id);
            Assert.Equal(new uint[] { 0, 1 }, tp.Measurements.Select(m => m.View));
            Assert.Equal(new double[] { 1, 5 }, tp.Measurements.Select(m => m.Coordinates.X));
            Assert.Equal(new uint[] { 1 }, data.Mtps[0].Measurements.Select(m => m.View));
            Assert.Equal(new uint[] { 0, 1 }, data.Gcps[0].Measurements.Select(m => m.View));
            // The GPS/IMU residual of image 102 leaves with that image, and the description gains
            // the "(filtered)" suffix.
            Assert.Empty(data.Residuals.GpsImuResiduals);
            Assert.Equal("test block (filtered)", data.Description);

            // a file whose tie points run past its end is released
            byte[] bytes = File.ReadAllBytes(input);
            byte[] key = Encoding.ASCII.GetBytes("@TPs_NUM_TPS");
            // Overwrites the tie point count, stored right after its header key, with 1000, so
            // reading runs past the end of the file.
            BitConverter.GetBytes(1000u).CopyTo(bytes, bytes.AsSpan().IndexOf(key) + key.Length);
            File.WriteAllBytes(input, bytes);
            Assert.Throws<EndOfStreamException>(() => DfaFilter.RemoveImages(input, output, null));
            // This exclusive open succeeds only if RemoveImages released its handle on the input
            // despite the exception.
            File.Open(input, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
        }

        [Fact]
        public void MergeJoinsImagesAndPointsOfTwoFiles()
        {
            var second = TestBlock.Create();
            // Raising the second block's offset by 1000 in x means its coordinates must move by
            // 1000 to share the first block's offset.
            second.Offset.X += 1000;
            var image = new DfaImage { Id = 104, CameraId = 1 };
            image.Camera.CaptureEvent.SharedPose.Translation.Coords = new UcPoint3D<double>(3000, 2000, 1500);
            second.Shots.Add(image);
            // In the second block, views 2 and 3 are images 103 and 104.
            var measurements = new List<UcMeasurement<double>> { new UcMeasurement<double>(null, 2, 0, null), new UcMeasurement<double>(null, 3, 0, null) };
            second.Tps.Add(new UcTiePoint<double, double>(9, new UcPoint3D<double>(1500, 2500, 340), measurements));
            second.Residuals.MaxGcpResidual.X = 0.5;
            string output = Path.GetTempFileName();

            DfaMerger.Merge(new[] { TestBlock.Write(TestBlock.Create()), TestBlock.Write(second) }, output, "merger", "merged");

            TestBlock.Open(output).ReadAll(out var data, out _);
            // Producer and description come from the Merge arguments, while the offset 500000 and
            // the coordinate system are those the first file carries.
            Assert.Equal(("merger", "merged", 500000.0, 32632), (data.Producer, data.Description, data.Offset.X, data.ProjectedCsType));
            Assert.Equal(new[] { "PAN", "RGB" }, data.CamDefs.Select(c => c.TypeName));
            // Images 101 to 103 appear in both files and are kept once, 104 is appended, and the
            // two cameras are not duplicated.
            Assert.Equal(new uint[] { 101, 102, 103, 104 }, data.Shots.Select(s => s.Id));
            Assert.Equal(new uint[] { 0, 0, 1, 1 }, data.Shots.Select(s => s.CameraId));
            // Image 104 lies at 3000 relative to offset 501000, which is 4000 relative to the
            // merged offset 500000.
            Assert.Equal(4000, data.Shots[3].Camera.CaptureEvent.SharedPose.Translation.Coords.X);
            Assert.Equal(new uint[] { 7, 8, 9 }, data.Tps.Select(t => t.Id));
            // Tie point 8 is in both files, yet its three measurements are not doubled.
            Assert.Equal(new uint[] { 0, 1, 2 }, data.Tps[1].Measurements.Select(m => m.View));
            Assert.Equal(new uint[] { 2, 3 }, data.Tps[2].Measurements.Select(m => m.View));
            // Tie point 9 comes only from the second file, so it moves from 1500 to 1500 + 1000 =
            // 2500, while tie point 8 stays at 1200, unshifted.
            Assert.Equal((1200.0, 2500.0), (data.Tps[1].Coordinates.X, data.Tps[2].Coordinates.X));
            Assert.Equal(new uint[] { 1, 2 }, Assert.Single(data.Mtps).Measurements.Select(m => m.View));
            Assert.Equal(new uint[] { 0, 2 }, Assert.Single(data.Gcps).Measurements.Select(m => m.View));
            // The maximum GCP residual takes the larger x, 0.5 from the second file, and keeps y
            // at 0.02.
            Assert.Equal((0.5, 0.02), (data.Residuals.MaxGcpResidual.X, data.Residuals.MaxGcpResidual.Y));
            Assert.Equal(2, data.Residuals.GpsImuResiduals.Count);
            // Both inputs carry the same skip entries, and each appears once in the result.
            var skip = Assert.Single(data.SkipData.SkipAutoMeasurements);
            Assert.Equal((7, 2u), (skip.Id, skip.ImageId));
            var manualSkip = Assert.Single(data.SkipData.SkipManualMeasurements);
            Assert.Equal(("M1", 0u, 1.5), (manualSkip.Id, manualSkip.ImageId, manualSkip.Error));

            // a file without a skip block merges without skips
            string input = TestBlock.Write(TestBlock.Create());
            byte[] bytes = File.ReadAllBytes(input);
            int at = bytes.AsSpan().IndexOf(Encoding.ASCII.GetBytes("@FILE_SKIP_BLOCK_OFS"));
            // Changing the key's second character turns "@FILE_SKIP_BLOCK_OFS" into
            // "@XILE_SKIP_BLOCK_OFS", so the reader finds no skip block.
            bytes[at + 1] = (byte)'X';
            File.WriteAllBytes(input, bytes);
            DfaMerger.Merge(new[] { input }, input + ".merged.dfa", "merger", "no skips");
            TestBlock.Open(input + ".merged.dfa").ReadAll(out data, out _);
            Assert.Equal(2, data.Tps.Count);
            // Without a skip block the points still merge, and both skip lists come out empty.
            Assert.Empty(data.SkipData.SkipAutoMeasurements);
            Assert.Empty(data.SkipData.SkipManualMeasurements);
        }

        [Fact]
        public void MergeKeepsOnlyTheIncludedCameraTypes()
        {
            string output = Path.GetTempFileName();
            // The inner list for the only input keeps camera type 1, which the result shows to be
            // the PAN camera.
            DfaMerger.Merge(new[] { TestBlock.Write(TestBlock.Create()) }, output, "merger", "PAN only", new List<List<int>> { new List<int> { 1 } });

            TestBlock.Open(output).ReadAll(out var data, out _);
            Assert.Equal("PAN", Assert.Single(data.CamDefs).TypeName);
            // Image 103 belongs to the RGB camera and is dropped; tie point 8 keeps views 0 and 1,
            // the GCP keeps view 0, and the automatic skip on image index 2 disappears.
            Assert.Equal(new uint[] { 101, 102 }, data.Shots.Select(s => s.Id));
            Assert.Equal(new uint[] { 0, 1 }, data.Tps[1].Measurements.Select(m => m.View));
            Assert.Equal(new uint[] { 0 }, data.Gcps[0].Measurements.Select(m => m.View));
            Assert.Empty(data.SkipData.SkipAutoMeasurements);
        }
    }
}
