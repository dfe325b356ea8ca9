/*
 * Builds a DFA file in memory block by block and writes it to a uniquely named temporary file.
 * Each block is a key/value header followed by binary records. The file header lists every block's
 * offset, which is known only after all blocks exist, so the offsets start as 0 and are filled in
 * before the header is serialized. Measurement addresses are absolute positions, computed up front
 * from the measurement block's place right after the file header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.UltraCam.Dfa.Managed.Tests
{
    /// <summary>
    /// Writes a small DFA file of version 7 or 8 in the layout that DfaReaderV7 reads: two sensors, a datum, a mission,
    /// a GPS/IMU pose, two images (version 8: with a capture event each), tie point 7 (measurements 0 and 1, in views 0
    /// and 1), MTP "M1" (measurement 2, view 1) and GCP "G1" (measurements 3 and 4, views 0 and 1).
    /// </summary>
    static class DfaV7File
    {
        public static string Write(uint version, uint signature = 0x754D4154)
        {
            // Any version from 8 up uses the version 8 layout, which is how a version 9 file
            // reaches the reader's version check.
            bool v8 = version >= 8;
            var file = new Dictionary<string, uint> { ["@FILE_SIGNATURE"] = signature, ["@FILE_VERSION"] = version, ["@FILE_MINOR_VERSION"] = 0 };
            string[] names = { "MEA", "META", "CAM", "DATUM", "MISSION", "GPS", "CAPTURE", "SHOT", "TP", "MTP", "GCP" };
            foreach (string name in names.Where(n => v8 || n != "CAPTURE"))
                file["@FILE_" + name + "_BLOCK_OFS"] = 0;
            var meaHeader = new Dictionary<string, uint> { ["@MEAs_NUM_MEAS"] = 5, ["@MEAs_INSTANCE_SIZE"] = 33 };
            // Relies on the blocks dictionary enumerating in insertion order, with MEA added
            // first.
            long meaData = Header(file).Length + Header(meaHeader).Length; // the measurement block comes first
            // Version 8 packs the count into the top 16 bits and the address into the low 48 bits
            // of one 64-bit value, while version 7 writes two 32-bit values; both forms take 8
            // bytes, so the point record sizes do not change.
            Action<BinaryWriter, uint, long> countAndAddress = (w, count, address) =>
            {
                if (v8)
                    w.Write(((ulong)count << 48) | (ulong)address);
                else
                {
                    w.Write(count);
                    w.Write((uint)address);
                }
            };

            var blocks = new Dictionary<string, byte[]>();
            blocks["MEA"] = Block(meaHeader, w =>
            {
                uint[] views = { 0, 1, 1, 0, 1 };
                for (int i = 0; i < 5; i++)
                {
                    // Each record holds the view (4 bytes), x and y (8 + 8), two float residuals
                    // (4 + 4), the id (4) and the status (1), 33 bytes in all, matching the
                    // instance size.
                    w.Write(views[i]); w.Write((double)i); w.Write(20.0); w.Write(0.5f); w.Write(-0.5f); w.Write((uint)i + 1); w.Write((byte)1);
                }
            });
            blocks["META"] = Block(new Dictionary<string, uint> { ["@META_COORD_SYSTEM"] = 25832 }, w =>
            {
                w.Write(500000.0); w.Write(5200000.0); w.Write(0.0);
                Text(w, "UltraMap"); Text(w, "v7 block");
                if (!v8)
                {
                    for (int i = 0; i < 13; i++)
                        w.Write(i + 0.5); // bore sight rotation, datum translation, datum scale
                }
                w.Write(0.25);
            }, "@META_NUM_BYTES");
            blocks["CAM"] = Block(new Dictionary<string, uint> { ["@CAMs_NUM_CAMS"] = 2 }, w =>
            {
                for (int i = 0; i < 2; i++)
                {
                    w.Write(0u);
                    // Width 60 for the first sensor and 40 for the second, height 90, pixel sizes
                    // 6 and 6, focal length 120 and principal point 0.6, 0.3.
                    foreach (double value in new[] { 60.0 - 20 * i, 90, 6, 6, 120, 0.6, 0.3 })
                        w.Write(value);
                    w.Write(i + 1); Text(w, i == 0 ? "PAN" : "RGB"); w.Write(3); Text(w, "UCE-" + i); w.Write(2); w.Write(1);
                    if (v8)
                    {
                        // Version 8 adds four integers, and the last, 40 + i, is what the reader
                        // returns as sensor flags.
                        w.Write(10); w.Write(20); w.Write(30); w.Write(40 + i);
                    }
                }
            });
            blocks["DATUM"] = Block(new Dictionary<string, uint> { ["@DATUMs_NUM_DATUMS"] = 1 }, w =>
            {
                w.Write(0u); Text(w, "EPSG:25832"); Unicode(w, "session"); Unicode(w, "ETRS89");
            });
            blocks["MISSION"] = Block(new Dictionary<string, uint> { ["@MISSIONs_NUM_MISSIONS"] = 1 }, w =>
            {
                w.Write(0u); w.Write(5u); Text(w, "session"); Text(w, "project"); Text(w, "area"); Text(w, "2026-12-10");
                for (int i = 0; i < (v8 ? 25 : 9); i++)
                    w.Write(100.0 + i); // bore sight rotation; version 8: datum translation, rotation, scale, lever arm
            });
            // A record is id 4 bytes, time 8, six doubles 48, twelve floats 48 and a datum index
            // 4, which gives 112 bytes.
            blocks["GPS"] = Block(new Dictionary<string, uint> { ["@FILE_GPS_BLOCK_OFSNUM_GPSIMU_EVENTS"] = 1, ["@FILE_GPS_BLOCK_OFSINSTANCE_SIZE"] = 112 }, w =>
            {
                w.Write(9u); w.Write(3600.5);
                foreach (double value in new[] { 1000.0, 2000, 1500, 0.1, 0.2, 0.3 })
                    w.Write(value);
                for (int i = 1; i <= 12; i++)
                    w.Write(0.01f * i); // uncertainties and residuals
                w.Write(0u);
            });
            if (v8)
            {
                // Each capture event is the command block (4 + 48 = 52 bytes) plus Capture (72
                // bytes), giving the 124-byte instance size.
                blocks["CAPTURE"] = Block(new Dictionary<string, uint> { ["@CAPTUREs_NUM_CAPTURE_EVENTS"] = 2, ["@CAPTUREs_INSTANCE_SIZE"] = 124 }, w =>
                {
                    for (uint i = 0; i < 2; i++)
                    {
                        CommandBlock(w, i);
                        Capture(w, i);
                    }
                });
            }
            // A version 7 shot embeds command block and capture (52 + 4 + 4 + 48 + 72 = 180
            // bytes); a version 8 shot holds the two counts, the angles and a capture index (4 + 4
            // + 48 + 4 = 60).
            blocks["SHOT"] = Block(new Dictionary<string, uint> { ["@SHOTs_NUM_SHOTS"] = 2, ["@SHOTs_3D_INSTANCE_SIZE"] = v8 ? 60u : 180u, ["@SHOTs_2D_INSTANCE_SIZE"] = 8 }, w =>
            {
                for (uint i = 0; i < 2; i++)
                {
                    if (!v8)
                        CommandBlock(w, i);
                    // Image 0 has two measurements and image 1 has one, and the second value is
                    // the sensor index.
                    w.Write(2u - i); w.Write(i); // measurement count, sensor
                    foreach (double value in new[] { 0.1, 0.2, 0.3 + i, 0.001, 0.002, 0.003 })
                        w.Write(value);
                    if (v8)
                        w.Write(i);
                    else
                        Capture(w, i);
                    // Zero-filled 2D data with one 8-byte entry per measurement.
                    w.Write(new byte[8 * (2 - i)]);
                }
            });
            blocks["TP"] = Block(new Dictionary<string, uint> { ["@TPs_NUM_TPS"] = 1, ["@TPs_INSTANCE_SIZE"] = 68, ["@TPs_NUM_MEAS_OFS"] = 60 }, w =>
            {
                // The id, 19 padding bytes, three coordinates and 13 more bytes place the count
                // and address at byte 60, and 8 more bytes complete the 68-byte record.
                w.Write(7u); w.Write(new byte[19]); w.Write(1100.0); w.Write(2100.0); w.Write(300.0); w.Write(new byte[13]);
                countAndAddress(w, 2, meaData);
            });
            blocks["MTP"] = Block(new Dictionary<string, uint> { ["@MTPs_NUM_MTPS"] = 1 }, w =>
            {
                NamedPoint(w, "M1", 1300.0);
                // The MTP's single measurement is record 2, which starts 2 × 33 bytes past the
                // first record.
                countAndAddress(w, 1, meaData + 2 * 33);
            });
            blocks["GCP"] = Block(new Dictionary<string, uint> { ["@GCPs_NUM_GCPS"] = 1, ["@GCPs_INSTANCE_SIZE"] = 57 }, w =>
            {
                NamedPoint(w, "G1", 1400.0);
                countAndAddress(w, 2, meaData + 3 * 33);
            });

            // Offsets start right after the file header and grow by each block's full size, header
            // included, in insertion order.
            long position = Header(file).Length;
            foreach (var block in blocks)
            {
                file["@FILE_" + block.Key + "_BLOCK_OFS"] = (uint)position;
                position += block.Value.Length;
            }
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dfa");
            // The file header, now carrying the real offsets, is followed by the blocks in the
            // same order their offsets were assigned.
            File.WriteAllBytes(path, blocks.Values.Aggregate(Header(file), (all, block) => all.Concat(block).ToArray()));
            return path;
        }

        // frame number, position, angles
        static void CommandBlock(BinaryWriter w, uint i)
        {
            w.Write(100 + i);
            foreach (double value in new[] { 1000.0 + 500 * i, 2000, 1500, 0.01 * i, -0.02, 0.5 + i })
                w.Write(value);
        }

        // exposure number, record guid in 40 bytes, flight line, GPS time, height above ground, mission, GPS/IMU pose
        static void Capture(BinaryWriter w, uint i)
        {
            byte[] guid = Encoding.ASCII.GetBytes("guid-" + i);
            // The GUID text gets a length prefix and zero padding up to 36 bytes.
            w.Write(200 + i); w.Write(guid.Length); w.Write(guid); w.Write(new byte[36 - guid.Length]);
            w.Write(3); w.Write(1234567890L + i); w.Write(800.0); w.Write(0u); w.Write(0u);
        }

        // record size, name, coordinates, uncertainties and usage
        static void NamedPoint(BinaryWriter w, string name, double x)
        {
            // The leading size counts the whole record: 4 for itself, 4 plus 2 per name character,
            // 24 for the coordinates, 13 more bytes and 8 for count and address, which is 57 for
            // "M1" and matches the GCP instance size.
            w.Write((uint)(53 + 2 * name.Length)); Unicode(w, name); w.Write(x); w.Write(2000.0); w.Write(300.0); w.Write(new byte[13]);
        }

        static byte[] Block(Dictionary<string, uint> header, Action<BinaryWriter> write, string sizeKey = null)
        {
            byte[] data = Bytes(write);
            if (sizeKey != null)
                header[sizeKey] = (uint)data.Length;
            return Header(header).Concat(data).ToArray();
        }

        static byte[] Header(Dictionary<string, uint> entries)
        {
            return Bytes(w =>
            {
                // The leading size covers itself and the entry count (8), plus for each entry a
                // 4-byte length, the ASCII key and a 4-byte value, so it depends only on the key
                // lengths.
                w.Write((uint)(8 + entries.Sum(e => 8 + e.Key.Length)));
                w.Write((uint)entries.Count);
                foreach (var entry in entries)
                {
                    Text(w, entry.Key);
                    w.Write(entry.Value);
                }
            });
        }

        static byte[] Bytes(Action<BinaryWriter> write)
        {
            var stream = new MemoryStream();
            write(new BinaryWriter(stream));
            return stream.ToArray();
        }

        static void Text(BinaryWriter w, string text)
        {
            w.Write((uint)text.Length);
            // The prefix counts characters, which with ASCII equals the byte count.
            w.Write(Encoding.ASCII.GetBytes(text));
        }

        static void Unicode(BinaryWriter w, string text)
        {
            w.Write((uint)text.Length);
            // The prefix counts characters while UTF-16 writes two bytes each, so the data is
            // twice as long as the prefix states.
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
