/*
 * Builds a three-image block in memory, passes it through DfaWriter, DfaReader, DfaFilter and
 * DfaMerger in that order, and prints what the reader reports. One DfaReader instance is opened
 * and closed twice. All output files go into the folder from the first argument, or into the
 * current directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.UltraCam.AtTypes.Managed;
using Microsoft.UltraCam.Dfa.Managed;

namespace DfaExample
{
    /// <summary>
    /// Writes a small block, reads it back and prints it, removes an image and merges the two files.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
            Directory.CreateDirectory(folder);
            string written = Path.Combine(folder, "block.dfa");
            string filtered = Path.Combine(folder, "filtered.dfa");
            string merged = Path.Combine(folder, "merged.dfa");

            var data = new DfaWriterData { Producer = "DfaExample", Description = "example block" };
            data.Offset = new UcPoint3D<double>(500000, 5200000, 0);
            data.CamDefs.Add(new DfaCamera { SensorWidth = 60, SensorHeight = 90, PixelSizeX = 6, PixelSizeY = 6, FocalLength = 120, Type = 1, TypeName = "PAN" });
            // Passing null for the measurements makes the base constructor create an empty list,
            // so the loop below can add to it.
            var tiePoint = new UcTiePoint<double, double>(1, new UcPoint3D<double>(1000, 0, 300), null);
            for (uint i = 0; i < 3; i++)
            {
                var image = new DfaImage { Id = i + 1 };
                // Projection centres land at x = 0, 1000 and 2000, each at height 1500, one per
                // loop index.
                image.Camera.CaptureEvent.SharedPose.Translation.Coords = new UcPoint3D<double>(1000 * i, 0, 1500);
                data.Shots.Add(image);
                // The view is the loop index 0 to 2, while image ids run 1 to 3. Image x falls
                // from 7000 to 5000 to 3000 at a fixed y of 7500.
                tiePoint.Measurements.Add(new UcMeasurement<double>(new UcPoint2D<double> { X = 7000 - 2000 * i, Y = 7500 }, i, 0, null));
            }
            data.Tps.Add(tiePoint);
            new DfaWriter(data).Write(written);

            var reader = new DfaReader();
            reader.Open(written);
            reader.ReadAllImages(out var images);
            Console.Write(reader.Header);
            foreach (var image in images)
            {
                Console.Write(image.ToString(reader.Header.GlobalOffset));
            }
            reader.Close();

            // The value 2 in the list is the Id given to the second image above.
            DfaFilter.RemoveImages(written, filtered, new List<uint> { 2 });
            DfaMerger.Merge(new[] { written, filtered }, merged, "DfaExample", "merged block");

            reader.Open(merged);
            Console.Write(reader.Header);
            reader.Close();
        }
    }
}
