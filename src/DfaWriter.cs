/*
 * Serializes a DfaWriterData object into a little-endian binary file of consecutive blocks:
 * metadata, cameras, tie points, manual tie points, ground control points, measurements, shots,
 * residuals and skipped measurements, all after a fixed-size file header. Each block starts with a
 * fixed-length header area of key/value pairs, and the counts, record sizes and block offsets that
 * fill these areas are gathered in one dictionary while the data is written. Block start addresses
 * are computed lazily by PrepareBlockStart from the previous block's start and counts already
 * stored, so Write must store each count before any later block's address is first requested. The
 * point blocks pass a running measurement address and a shared map from image id to address pairs
 * on to the shots block, which writes these pairs after each shot. The headers are written last,
 * once every value is known.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.UltraCam.AtTypes.Managed;

namespace Microsoft.UltraCam.Dfa.Managed {
    public partial class DfaWriter {
        const string FILE_KEY_PREFIX = "@FILE_";
        const string META_KEY_PREFIX = "@META_";
        const string CAM_KEY_PREFIX = "@CAMs_";
        const string TP_KEY_PREFIX = "@TPs_";
        const string MTP_KEY_PREFIX = "@MTPs_";
        const string GCP_KEY_PREFIX = "@GCPs_";
        const string MEA_KEY_PREFIX = "@MEAs_";
        const string SHOT_KEY_PREFIX = "@SHOTs_";
        const string RESI_KEY_PREFIX = "@RESI_";
        const string SKIP_KEY_PREFIX = "@SKIP_";

        const string FILE_SIGNATURE_KEY = "@FILE_SIGNATURE";
        const string FILE_VERSION_KEY = "@FILE_VERSION";
        const string META_BLOCK_OFS_KEY = "@FILE_META_BLOCK_OFS";
        const string CAM_BLOCK_OFS_KEY = "@FILE_CAM_BLOCK_OFS";
        const string TP_BLOCK_OFS_KEY = "@FILE_TP_BLOCK_OFS";
        const string MTP_BLOCK_OFS_KEY = "@FILE_MTP_BLOCK_OFS";
        const string GCP_BLOCK_OFS_KEY = "@FILE_GCP_BLOCK_OFS";
        const string MEA_BLOCK_OFS_KEY = "@FILE_MEA_BLOCK_OFS";
        const string SHOT_BLOCK_OFS_KEY = "@FILE_SHOT_BLOCK_OFS";
        const string RESI_BLOCK_OFS_KEY = "@FILE_RESI_BLOCK_OFS";
        const string SKIP_BLOCK_OFS_KEY = "@FILE_SKIP_BLOCK_OFS";
        const string NUM_META_BYTES_KEY = "@META_NUM_BYTES";
        const string META_CS_TYPE_KEY = "@META_COORD_SYSTEM";
        const string NUM_CAMS_KEY = "@CAMs_NUM_CAMS";
        const string NUM_CAM_BYTES_KEY = "@CAMs_NUM_BYTES";
        const string NUM_TPS_KEY = "@TPs_NUM_TPS";
        const string TP_INSTANCE_SIZE_KEY = "@TPs_INSTANCE_SIZE";
        const string TP_NUM_MEAS_OFS_KEY = "@TPs_NUM_MEAS_OFS";
        const string TP_MEAS_OFS_KEY = "@TPs_MEAS_OFS";
        const string NUM_MTPS_KEY = "@MTPs_NUM_MTPS";
        const string NUM_GCPS_KEY = "@GCPs_NUM_GCPS";
        const string NUM_MEAS_KEY = "@MEAs_NUM_MEAS";
        const string MEA_INSTANCE_SIZE_KEY = "@MEAs_INSTANCE_SIZE";
        const string MEA_COORDS_OFS_KEY = "@MEAs_COORDS_OFS";
        const string NUM_SHOTS_KEY = "@SHOTs_NUM_SHOTS";
        const string SHOT_NUM_MEAS_OFS_KEY = "@SHOTs_NUM_MEAS_OFS";
        const string SHOT_MEAS_ADDR_OFS_KEY = "@SHOTs_MEAS_ADDR_OFS";
        const string SHOT_3D_INSTANCE_SIZE_KEY = "@SHOTs_3D_INSTANCE_SIZE";
        const string SHOT_2D_INSTANCE_SIZE_KEY = "@SHOTs_2D_INSTANCE_SIZE";
        const string RESI_NUM_GCP_KEY = "@RESI_NUM_GCP";
        const string RESI_NUM_GPSIMU_KEY = "@RESI_NUM_GPSIMU";
        const string RESI_GCP_INSTANCE_SIZE_KEY = "@RESI_GCP_INSTANCE_SIZE";
        const string RESI_GPSIMU_INSTANCE_SIZE_KEY = "@RESI_GPSIMU_INSTANCE_SIZE";
        const string RESI_MASTER_INSTANCE_SIZE_KEY = "@RESI_MASTER_INSTANCE_SIZE";
        const string SKIP_NUM_AUTO_TP_KEY = "@SKIP_NUM_AUTO_TP";
        const string SKIP_NUM_MAN_TP_KEY = "@SKIP_NUM_MAN_TP";
        const string SKIP_AUTO_INSTANCE_SIZE_KEY = "@SKIP_AUTO_INSTANCE_SIZE";
        const string SKIP_MAN_INSTANCE_SIZE_KEY = "@SKIP_MAN_INSTANCE_SIZE";

        /// <summary>
        /// Header lengths are fixed reserved sizes in bytes; WriteHeader throws if a block's
        /// key/value entries need more than its reserved size.
        /// </summary>
        const uint HEADER_BLOCK_OFS = 0;
        const uint HEADER_LENGTH = 298;
        const uint FILE_SIGNATURE = 0x754D4154;
        const uint FILE_VERSION = 6;
        const uint META_HEADER_LENGTH = 57;
        const uint META_DATA_MIN_LENGTH = 24;
        const uint CAM_HEADER_LENGTH = 53;
        const uint TP_HEADER_LENGTH = 100;
        const uint V0_TP_INSTANCE_SIZE = 61;
        const uint V0_TP_ID_BYTES = 16;
        const uint V0_TP_NUM_MEAS_OFS = 53;
        const uint V0_TP_MEAS_OFS = 57;
        /// <summary>
        /// Tie point record: a 4-byte id field, 19 padding bytes, three doubles, three floats and a
        /// status byte, then the measurement count at byte 60 and the measurement address at byte
        /// 64, 68 bytes in all.
        /// </summary>
        const uint V1_TP_INSTANCE_SIZE = 68;
        const uint V1_TP_ID_BYTES = 23;
        const uint V1_TP_NUM_MEAS_OFS = 60;
        const uint V1_TP_MEAS_OFS = 64;
        const uint MTP_HEADER_LENGTH = 48;
        const uint V0_MTP_INSTANCE_SIZE = 61;
        const uint V1_MTP_INSTANCE_SIZE = 68;
        const uint GCP_HEADER_LENGTH = 48;
        const uint V0_GCP_INSTANCE_SIZE = 61;
        const uint V1_GCP_INSTANCE_SIZE = 68;
        const uint MEA_HEADER_LENGTH = 81;
        /// <summary>
        /// Measurement record: view id, two doubles, two floats and an id, 4 + 16 + 8 + 4 = 32
        /// bytes, with the coordinates starting at byte 4.
        /// </summary>
        const uint V3_MEA_INSTANCE_SIZE = 32;
        const uint V0_MEA_COORDS_OFS = 4;
        const uint SHOT_HEADER_LENGTH = 149;
        const uint V0_SHOT_NUM_MEAS_OFS = 52;
        const uint SHOT_MEAS_ADDR_OFS = 64;
        /// <summary>
        /// The shot eccentricity is six doubles, 48 bytes; each measurement association after a
        /// shot is a pair of uints, 8 bytes.
        /// </summary>
        const uint SHOT_3D_INSTANCE_SIZE = 60;
        const uint SHOT_3D_ECCENTRICITY_SIZE = 48;
        const uint SHOT_2D_INSTANCE_SIZE = 8;
        const uint RESI_HEADER_LENGTH = 152;
        const uint V0_RESI_GCP_INSTANCE_SIZE = 48;
        const uint V0_RESI_GPSIMU_INSTANCE_SIZE = 52;
        const uint V0_RESI_MASTER_INSTANCE_SIZE = 48;
        const uint SKIP_HEADER_LENGTH = 120;
        const uint V0_SKIP_AUTO_INSTANCE_SIZE = 16;
        const uint V0_SKIP_MAN_INSTANCE_SIZE = 35;

        string _filename;
        FileStream _fileStream;
        BinaryWriter _writer;
        /// <summary>
        /// Holds every header value and every cached block start; filled by all the Write methods
        /// and read back by PrepareBlockStart and WriteHeader. It is never cleared, so values from
        /// one Write stay in effect for a later Write on the same instance.
        /// </summary>
        Dictionary<string, uint> _header;
        DfaWriterData _data;

        /// <summary>
        /// Only stores the data; no file is touched until Write is called.
        /// </summary>
        public DfaWriter(DfaWriterData data) {
            _data = data;
            _header = new Dictionary<string, uint>();
        }

        public void Write(string filename) {
            // A null data object is rejected before any file is created.
            if (_data == null) {
                throw new System.ArgumentException("DfaWriter: Input DfaWriterData is null.");
            }

            try {
                // Open failures are rethrown as IOException, keeping the original as inner
                // exception.
                Open(filename);
            }
            catch (Exception ex) {
                throw new System.IO.IOException(
                    string.Format("Could not open the file \"{0}\" received the following exception: {1}", filename, ex.Message), ex);
            }

            try {
                // Metadata and cameras come first because their byte totals fix where the tie
                // point block, and so every later block, starts.
                WriteMetadataBlock(_data.Offset, _data.Producer, _data.Description, _data.ProjectedCsType);
                WriteCameraBlock(_data.CamDefs);

                // These counts must be stored before the measurement block start is requested
                // below, because that request chains through the TP, MTP and GCP starts, each
                // derived from the previous block's record count; the residual and skip counts are
                // read later when the skip block start is derived.
                _header[NUM_TPS_KEY] = (uint)_data.Tps.Count;
                _header[NUM_MTPS_KEY] = (uint)_data.Mtps.Count;
                _header[NUM_GCPS_KEY] = (uint)_data.Gcps.Count;
                _header[RESI_NUM_GCP_KEY] = (uint)_data.Residuals.GcpResiduals.Count;
                _header[RESI_NUM_GPSIMU_KEY] = (uint)_data.Residuals.GpsImuResiduals.Count;
                _header[SKIP_NUM_AUTO_TP_KEY] = (uint)_data.SkipData.SkipAutoMeasurements.Count;
                _header[SKIP_NUM_MAN_TP_KEY] = (uint)_data.SkipData.SkipManualMeasurements.Count;
                _header[TP_INSTANCE_SIZE_KEY] = V1_TP_INSTANCE_SIZE;
                _header[TP_NUM_MEAS_OFS_KEY] = V1_TP_NUM_MEAS_OFS;
                _header[TP_MEAS_OFS_KEY] = V1_TP_MEAS_OFS;
                _header[MEA_INSTANCE_SIZE_KEY] = V3_MEA_INSTANCE_SIZE;
                _header[MEA_COORDS_OFS_KEY] = V0_MEA_COORDS_OFS;
                _header[RESI_GCP_INSTANCE_SIZE_KEY] = V0_RESI_GCP_INSTANCE_SIZE;
                _header[RESI_GPSIMU_INSTANCE_SIZE_KEY] = V0_RESI_GPSIMU_INSTANCE_SIZE;
                _header[RESI_MASTER_INSTANCE_SIZE_KEY] = V0_RESI_MASTER_INSTANCE_SIZE;
                _header[SKIP_AUTO_INSTANCE_SIZE_KEY] = V0_SKIP_AUTO_INSTANCE_SIZE;
                _header[SKIP_MAN_INSTANCE_SIZE_KEY] = V0_SKIP_MAN_INSTANCE_SIZE;

                int numTotalMeasurements = 0;
                // Requesting this also caches the TP, MTP and GCP starts. With 2 TPs, 1 MTP and no
                // GCPs, the MTP block starts 100 + 2 × 68 = 236 bytes after the TP start, the GCP
                // block 48 + 68 later, the MEA block 48 later (TP start + 400), and the first
                // measurement 81 bytes after that.
                int currAddrMeasurements = (int)PrepareBlockStart(MEA_BLOCK_OFS_KEY) + (int)MEA_HEADER_LENGTH;

                // Maps a measurement's View to the (point record address, measurement record
                // address) pairs of all measurements in that view, in write order; filled by
                // WriteMeasurement and read by WriteShot.
                var measurementMap = new Dictionary<uint, List<Tuple<uint, uint>>>();
                // The three point blocks share both counters by ref, so MTP measurements follow
                // the TP ones and GCP measurements follow the MTP ones inside one measurement
                // block.
                WriteTiePointBlock(ref numTotalMeasurements, ref currAddrMeasurements, measurementMap, _data.Tps);
                WriteManualTiePointBlock(ref numTotalMeasurements, ref currAddrMeasurements, measurementMap, _data.Mtps);
                WriteGcpsBlock(ref numTotalMeasurements, ref currAddrMeasurements, measurementMap, _data.Gcps);
                // Must be stored before WriteShotsBlock, whose start address is derived from this
                // total.
                _header[NUM_MEAS_KEY] = (uint)numTotalMeasurements;

                // The residual block start needs NUM_SHOTS, which WriteShotsBlock stores, so these
                // calls keep this order.
                WriteShotsBlock(measurementMap, _data.Shots);
                WriteResidualsBlock(_data.Residuals);
                WriteSkipBlock(_data.SkipData);

                // By now all nine block starts are cached, so the file header lists every block
                // offset.
                WriteHeaders();
            }
            catch (Exception ex) {
                // Any failure while writing is rethrown with the original as inner exception; the
                // partly written file is left on disk.
                throw new Exception(
                    string.Format("Encountered an exception while writing DFA data to the file: {0}", ex.Message), ex);
            }
            finally {
                Close();
            }
        }

        // Writing of metadata block
        // Output file is in Little Endian!
        // Block definition is as follows:
        //  struct MetadataBlock {
        //		double  offsetX;
        //		double  offsetY;
        //		double  offsetZ;
        //		uint    producerLength;
        //		char  * producerText;
        //		uint    descriptionLength;
        //		char  * descriptionText;
        //	};
        void WriteMetadataBlock(UcPoint3D<double> offset, string producer, string description, int projectedCsType) {
            // The first request caches the metadata start at 298, so the data begins at 298 + 57 =
            // 355.
            uint addr = PrepareBlockStart(META_BLOCK_OFS_KEY) + META_HEADER_LENGTH;
            _writer.Seek((int)addr, SeekOrigin.Begin);
            _writer.Write(offset.X);
            _writer.Write(offset.Y);
            _writer.Write(offset.Z);
            // Lengths are byte counts in Encoding.Default, the same encoding the BinaryWriter uses
            // for the characters, so each stored length matches the bytes that follow; strings
            // carry no terminator.
            _writer.Write((uint)Encoding.Default.GetByteCount(producer));
            _writer.Write(producer.ToCharArray());
            _writer.Write((uint)Encoding.Default.GetByteCount(description));
            _writer.Write(description.ToCharArray());

            // The 24 covers the three offset doubles; e.g. producer "abc" and an empty description
            // give 24 + 3 + 4 + 0 + 4 = 35, placing the camera block at 298 + 57 + 35 = 390.
            _header[NUM_META_BYTES_KEY] = (uint)(META_DATA_MIN_LENGTH + Encoding.Default.GetByteCount(producer) + sizeof(uint) + Encoding.Default.GetByteCount(description) + sizeof(uint));
            // The coordinate system type goes only into the metadata header, not into the data
            // area.
            _header[META_CS_TYPE_KEY] = (uint)projectedCsType;
        }

        // Writing of Camera block
        // Output file is in Little Endian
        // Block definition is as follows:
        //  struct Camera {
        //		uint id
        //		uint sensorWidth
        //		uint sensorHeight
        //		double pixelSizeX
        //		double pixelSizeY
        //		double focalLength
        //		double principalPointX
        //		double principalPointY
        //		uint type
        //		uint typeNameLength
        //		char *typeName
        //	};
        void WriteCameraBlock(IList<DfaCamera> cameras) {
            // Camera records follow the 53-byte camera header back to back.
            uint addr = PrepareBlockStart(CAM_BLOCK_OFS_KEY) + CAM_HEADER_LENGTH;
            _writer.Seek((int)addr, SeekOrigin.Begin);

            uint textBytes = 0;
            // Ids are assigned by position from 0 rather than taken from the camera objects.
            uint id = 0;
            foreach (var cam in cameras) {
                _writer.Write(id++);
                _writer.Write(cam.SensorWidth);
                _writer.Write(cam.SensorHeight);
                _writer.Write(cam.PixelSizeX);
                _writer.Write(cam.PixelSizeY);
                _writer.Write(cam.FocalLength);
                _writer.Write(cam.PrincipalPointX);
                _writer.Write(cam.PrincipalPointY);
                _writer.Write(cam.Type);

                // A null TypeName is written as length 0 with no characters.
                var nTypeName = cam.TypeName == null ? 0 : (uint)Encoding.Default.GetByteCount(cam.TypeName);
                _writer.Write(nTypeName);
                if (nTypeName > 0) {
                    _writer.Write(cam.TypeName.ToCharArray());
                }

                // Each camera adds 68 bytes plus its name bytes to NUM_CAM_BYTES, which
                // PrepareBlockStart adds to the camera start to place the tie point block; two
                // cameras with 5-byte names give 146.
                textBytes += 68 + nTypeName;
            }

            _header[NUM_CAMS_KEY] = (uint)cameras.Count;
            _header[NUM_CAM_BYTES_KEY] = textBytes;
        }

        // Writing of tie point block
        // Output file is in Little Endian
        // Block definition is as follows:
        //  struct TiePoint {
        //      UInt32  id
        //      char *  id2
        //		double  coordsX
        //		double  coordsY
        //		double  coordsZ
        //		float   sdevX
        //		float   sdevY
        //		float   sdevZ
        //		char    status2
        //		uint 	numMeasurements
        //		uint 	addrMeasurements
        //	};
        // Output file is in Little Endian
        // Block definition is as follows:
        //	struct Measurement {
        //		uint    viewId
        //		double  x
        //		double  y
        //		float   vx
        //		float   vy
        //      uint    id
        //	};
        void WriteTiePointBlock(ref int rNumTotalMeasurements, ref int rCurrAddrMeasurements, Dictionary<uint, List<Tuple<uint, uint>>> measurementMap, IList<UcTiePoint<double, double>> tiePoints) {
            _header[NUM_TPS_KEY] = (uint)tiePoints.Count();
            _header[TP_INSTANCE_SIZE_KEY] = V1_TP_INSTANCE_SIZE;
            _header[TP_NUM_MEAS_OFS_KEY] = V1_TP_NUM_MEAS_OFS;
            _header[TP_MEAS_OFS_KEY] = V1_TP_MEAS_OFS;
            _header[MEA_INSTANCE_SIZE_KEY] = V3_MEA_INSTANCE_SIZE;
            _header[MEA_COORDS_OFS_KEY] = V0_MEA_COORDS_OFS;

            // First pass: fixed-size TP records are written back to back, each told the address
            // its measurements will get.
            int currTpAddr = (int)PrepareBlockStart(TP_BLOCK_OFS_KEY) + (int)TP_HEADER_LENGTH;
            // write all the TPs
            int currAddrMeasurements = rCurrAddrMeasurements;
            _writer.Seek(currTpAddr, SeekOrigin.Begin);
            foreach (var tp in tiePoints) {
                WriteTiePoint(ref currAddrMeasurements, tp);
            }

            // write all the measurements
            rCurrAddrMeasurements = (int)PrepareBlockStart(MEA_BLOCK_OFS_KEY) + (int)MEA_HEADER_LENGTH;
            // The TP start is cached, so this matches the first pass; the point address recorded
            // with each measurement advances 68 bytes per point.
            currTpAddr = (int)PrepareBlockStart(TP_BLOCK_OFS_KEY) + (int)TP_HEADER_LENGTH;
            _writer.Seek(rCurrAddrMeasurements, SeekOrigin.Begin);
            foreach (var tp in tiePoints) {
                WriteMeasurements(ref rNumTotalMeasurements, ref rCurrAddrMeasurements, measurementMap, tp, currTpAddr);
                currTpAddr += (int)V1_TP_INSTANCE_SIZE;
            }
            // The MTP and GCP blocks keep adding to this running total.
            _header[NUM_MEAS_KEY] = (uint)rNumTotalMeasurements;
        }

        /// <summary>
        /// Writes one 68-byte record at the writer's current position, so the caller must have
        /// sought there; the address counter then advances by 32 bytes per measurement of this
        /// point.
        /// </summary>
        void WriteTiePoint(ref int rCurrAddrMeasurements, UcTiePoint<double, double> tp) {
            _writer.Write(tp.Id);
            // Nineteen NUL characters, one byte each in the writer's encoding, pad the id field to
            // 23 bytes; the standard deviations and status byte that follow are always zero.
            char[] id2 = new char[V1_TP_ID_BYTES - sizeof(UInt32)];
            _writer.Write(id2, 0, id2.Length);
            _writer.Write(tp.Coordinates.X);
            _writer.Write(tp.Coordinates.Y);
            _writer.Write(tp.Coordinates.Z);
            _writer.Write((float)0);
            _writer.Write((float)0);
            _writer.Write((float)0);
            _writer.Write((byte)0);

            uint numMeasurements = (uint)tp.Measurements.Count;
            _writer.Write(numMeasurements);
            _writer.Write((uint)rCurrAddrMeasurements);
            rCurrAddrMeasurements += (int)(numMeasurements * V3_MEA_INSTANCE_SIZE);
        }

        /// <summary>
        /// Writes each measurement of one point at the current position, recording its pair under
        /// its view, and advances both the address and the total count.
        /// </summary>
        void WriteMeasurements(ref int rNumTotalMeasurements, ref int rCurrAddrMeasurements, Dictionary<uint, List<Tuple<uint, uint>>> measurementMap, UcWorldPoint<double, double> tp, int currTpAddr) {
            foreach (var mea in tp.Measurements) {
                WriteMeasurement(measurementMap, mea, (uint)currTpAddr, (uint)rCurrAddrMeasurements);
                rCurrAddrMeasurements += (int)V3_MEA_INSTANCE_SIZE;
                ++rNumTotalMeasurements;
            }
        }

        /// <summary>
        /// Writes one 32-byte measurement record and records (point record address, measurement
        /// address) under the measurement's View.
        /// </summary>
        void WriteMeasurement(Dictionary<uint, List<Tuple<uint, uint>>> measurementMap, UcMeasurement<double> meas, uint startAddrTiePoint, uint startAddrMeasurement) {
            uint imageId = meas.View;
            _writer.Write(imageId);
            _writer.Write(meas.Coordinates.X);
            _writer.Write(meas.Coordinates.Y);
            _writer.Write((float)meas.Residuals.X);
            _writer.Write((float)meas.Residuals.Y);
            _writer.Write(meas.Id);

            // The first measurement seen for a view creates its list.
            if (!measurementMap.ContainsKey(imageId)) {
                measurementMap[imageId] = new List<Tuple<uint, uint>>();
            }
            measurementMap[imageId].Add(new Tuple<uint, uint>(startAddrTiePoint, startAddrMeasurement));
        }

        /// <summary>
        /// Uses the same two-pass scheme as the TP block; here each record is placed by an explicit
        /// seek because the name field has variable length.
        /// </summary>
        void WriteManualTiePointBlock(ref int rNumTotalMeasurements, ref int rCurrAddrMeasurements, Dictionary<uint, List<Tuple<uint, uint>>> measurementMap, IList<UcManualTiePoint<double, double>> manualTiePoints) {
            int currMtpAddr = (int)PrepareBlockStart(MTP_BLOCK_OFS_KEY) + (int)MTP_HEADER_LENGTH;

            // The local copy hands each MTP its measurement address while the ref counter stays at
            // the first MTP measurement.
            int currAddrMeasurements = rCurrAddrMeasurements;
            _writer.Seek(currMtpAddr, SeekOrigin.Begin);
            foreach (var mtp in manualTiePoints) {
                WriteManualTiePoint(ref currAddrMeasurements, mtp, currMtpAddr);
                currMtpAddr += (int)V1_MTP_INSTANCE_SIZE;
            }

            currMtpAddr = (int)PrepareBlockStart(MTP_BLOCK_OFS_KEY) + (int)MTP_HEADER_LENGTH;
            // The ref counter now points just past the last TP measurement, so MTP measurements
            // follow directly.
            _writer.Seek(rCurrAddrMeasurements, SeekOrigin.Begin);
            foreach (var mtp in manualTiePoints) {
                WriteMeasurements(ref rNumTotalMeasurements, ref rCurrAddrMeasurements, measurementMap, mtp, currMtpAddr);
                currMtpAddr += (int)V1_MTP_INSTANCE_SIZE;
            }
        }
        /// <summary>
        /// The name is cut to 16 characters and written as byte length plus characters; with
        /// one-byte characters this fills at most 20 of the 23 id bytes, and the seek skips the
        /// rest. The fields after it match a TP record, giving 68 bytes.
        /// </summary>
        void WriteManualTiePoint(ref int rCurrAddrMeasurements, UcManualTiePoint<double, double> mtp, int startAddrMtp) {
            var textMtpId = mtp.Name.Count() > 16 ? mtp.Name.Substring(0, 16) : mtp.Name;
            _writer.Write((uint)Encoding.Default.GetByteCount(textMtpId));
            _writer.Write(textMtpId.ToCharArray());

            _writer.Seek(startAddrMtp + (int)V1_TP_ID_BYTES, SeekOrigin.Begin);
            _writer.Write(mtp.Coordinates.X);
            _writer.Write(mtp.Coordinates.Y);
            _writer.Write(mtp.Coordinates.Z);
            _writer.Write((float)0);
            _writer.Write((float)0);
            _writer.Write((float)0);
            _writer.Write((byte)0);

            _writer.Write((uint)mtp.Measurements.Count);
            _writer.Write((uint)rCurrAddrMeasurements);
            // The product is computed in 64 bits before the cast to int.
            rCurrAddrMeasurements += (int)((Int64)V3_MEA_INSTANCE_SIZE * mtp.Measurements.Count);
        }

        /// <summary>
        /// WriteGcp is given the running measurement address and each record's start, as in the MTP
        /// pass; the measurement pass then follows.
        /// </summary>
        void WriteGcpsBlock(ref int rNumTotalMeasurements, ref int rCurrAddrMeasurements, Dictionary<uint, List<Tuple<uint, uint>>> measurementMap, IList<UcGroundControlPoint<double, double>> gcps) {
            int currGcpAddr = (int)PrepareBlockStart(GCP_BLOCK_OFS_KEY) + (int)GCP_HEADER_LENGTH;

            int currAddrMeasurements = rCurrAddrMeasurements;
            _writer.Seek(currGcpAddr, SeekOrigin.Begin);
            foreach (var gcp in gcps) {
                WriteGcp(ref currAddrMeasurements, gcp, currGcpAddr);
                currGcpAddr += (int)V1_GCP_INSTANCE_SIZE;
            }

            currGcpAddr = (int)PrepareBlockStart(GCP_BLOCK_OFS_KEY) + (int)GCP_HEADER_LENGTH;
            _writer.Seek(rCurrAddrMeasurements, SeekOrigin.Begin);
            // The measurement pass advances a local copy, so the caller's address stays at the
            // first GCP measurement; only the count flows back through rNumTotalMeasurements.
            int currAddrMeasurementsInc = rCurrAddrMeasurements;
            foreach (var gcp in gcps) {
                WriteMeasurements(ref rNumTotalMeasurements, ref currAddrMeasurementsInc, measurementMap, gcp, currGcpAddr);
                currGcpAddr += (int)V1_GCP_INSTANCE_SIZE;
            }
            _header[NUM_MEAS_KEY] = (uint)rNumTotalMeasurements;
        }

        /// <summary>
        /// Shot i is looked up in the map by its list index, so it lists the measurements whose
        /// View equals i.
        /// </summary>
        void WriteShotsBlock(Dictionary<uint, List<Tuple<uint, uint>>> measurementMap, IList<DfaImage> shots) {
            uint addr = PrepareBlockStart(SHOT_BLOCK_OFS_KEY) + SHOT_HEADER_LENGTH;
            _writer.Seek((int)addr, SeekOrigin.Begin);

            for (int i = 0; i < shots.Count; i++) {
                WriteShot(measurementMap, shots[i], (uint)i);
            }

            _header[NUM_SHOTS_KEY] = (uint)shots.Count;
            _header[SHOT_NUM_MEAS_OFS_KEY] = V0_SHOT_NUM_MEAS_OFS;
            // The record layout below totals 60 + 48 = 108 bytes before the pairs, matching the 3D
            // instance size stored here; each pair is 8 bytes.
            _header[SHOT_MEAS_ADDR_OFS_KEY] = SHOT_MEAS_ADDR_OFS + SHOT_3D_ECCENTRICITY_SIZE;
            _header[SHOT_3D_INSTANCE_SIZE_KEY] = SHOT_3D_INSTANCE_SIZE + SHOT_3D_ECCENTRICITY_SIZE;
            _header[SHOT_2D_INSTANCE_SIZE_KEY] = SHOT_2D_INSTANCE_SIZE;
        }

        // id                       int
        // X                        double
        // Y                        double
        // Z                        double
        // Omega {radians}          double
        // Phi {radians}            double
        // Kappa {radians}          double
        // numValidMeasurements     unsigned int
        // photoId                  unsigned int
        // Eccentricity 
        //    X                     double
        //    Y                     double
        //    Z                     double
        //    Omega {radians}       double
        //    Phi {radians}         double
        //    Kappa {radians}       double
        //
        //MeasAssociation
        // measurementId            unsigned int
        // measurementInstanceNo    unsigned int 
        void WriteShot(Dictionary<uint, List<Tuple<uint, uint>>> measurementMap, DfaImage shot, uint shotIndex) {
            // A shot with no entry in the map gets a count of 0 and no pairs.
            uint numValidMeasurements = 0;
            var measurementList = new List<Tuple<uint, uint>>();
            if (measurementMap.ContainsKey(shotIndex)) {
                measurementList = measurementMap[shotIndex];
                numValidMeasurements = (uint)measurementList.Count;
            }

            _writer.Write(shot.Id);

            _writer.Write(shot.Camera.CaptureEvent.SharedPose.Translation.Coords.X);
            _writer.Write(shot.Camera.CaptureEvent.SharedPose.Translation.Coords.Y);
            _writer.Write(shot.Camera.CaptureEvent.SharedPose.Translation.Coords.Z);
            
            // UmAngles X, Y and Z are written in the omega, phi, kappa order of the layout above.
            var r = shot.Camera.CaptureEvent.SharedPose.Rotation.UmAngles;
            _writer.Write(r.X);
            _writer.Write(r.Y);
            _writer.Write(r.Z);

            _writer.Write(numValidMeasurements);
            _writer.Write(shot.CameraId);

            _writer.Write(shot.Camera.Eccentricity.Translation.Coords.X);
            _writer.Write(shot.Camera.Eccentricity.Translation.Coords.Y);
            _writer.Write(shot.Camera.Eccentricity.Translation.Coords.Z);

            // The eccentricity angles use the same order as the pose angles.
            r = shot.Camera.Eccentricity.Rotation.UmAngles;
            _writer.Write(r.X);
            _writer.Write(r.Y);
            _writer.Write(r.Z);

            //write the associated measurement indices
            for (int i = 0; i < (int)numValidMeasurements; i++) {
                _writer.Write(measurementList[i].Item1);
                _writer.Write(measurementList[i].Item2);
            }
        }

        /// <summary>
        /// The maximum GCP and GPS/IMU residuals come first, then GCP residual records, then
        /// GPS/IMU residual records, each placed by explicit seek.
        /// </summary>
        void WriteResidualsBlock(DfaWriterResiduals data) {
            int addr = (int)PrepareBlockStart(RESI_BLOCK_OFS_KEY) + (int)RESI_HEADER_LENGTH;
            _writer.Seek(addr, SeekOrigin.Begin);

            _writer.Write(data.MaxGcpResidual.X);
            _writer.Write(data.MaxGcpResidual.Y);
            _writer.Write(data.MaxGcpResidual.Z);

            _writer.Write(data.MaxGpsImuResidual.X);
            _writer.Write(data.MaxGpsImuResidual.Y);
            _writer.Write(data.MaxGpsImuResidual.Z);

            // Skips the six maximum-residual doubles just written, 48 bytes.
            addr += (int)(2u * 3u * sizeof(double));
            foreach (var gcpResidual in data.GcpResiduals) {
                WriteGcpResidual(gcpResidual, addr);
                addr += (int)V0_RESI_GCP_INSTANCE_SIZE;
            }

            foreach (var residual in data.GpsImuResiduals) {
                WriteGpsImuResidual(residual, addr);
                addr += (int)V0_RESI_GPSIMU_INSTANCE_SIZE;
            }
        }

        //{
        //    char[16]  id;
        //    double    x;
        //    double    y;
        //    double    z;
        //    double    quality
        //}
        void WriteGcpResidual(DfaGcpResidual gcpResidual, int startAddr) {
            // The id is cut to 16 characters and written as byte length plus characters;
            // coordinates and quality start 23 bytes into the record.
            _writer.Seek(startAddr, SeekOrigin.Begin);
            var txt = gcpResidual.Id.Count() > 16 ? gcpResidual.Id.Substring(0, 16) : gcpResidual.Id;
            _writer.Write((uint)Encoding.Default.GetByteCount(txt));
            _writer.Write(txt.ToCharArray());

            _writer.Seek(startAddr + (int)V1_TP_ID_BYTES, SeekOrigin.Begin);
            _writer.Write(gcpResidual.XYZ.X);
            _writer.Write(gcpResidual.XYZ.Y);
            _writer.Write(gcpResidual.XYZ.Z);
            _writer.Write(gcpResidual.Quality);
        }

        //{
        //uint32: id
        //double:                   X
        //double:                   Y
        //double:                   Z
        //double:                   Omega
        //double:                   Phi
        //double:                   Kappa
        //}
        void WriteGpsImuResidual(DfaGpsImuResidual residual, int startAddr) {
            // The 52-byte stride fits a 4-byte id followed by six doubles.
            _writer.Seek(startAddr, SeekOrigin.Begin);
            _writer.Write(residual.Id);
            _writer.Write(residual.XYZ.X);
            _writer.Write(residual.XYZ.Y);
            _writer.Write(residual.XYZ.Z);
            _writer.Write(residual.Omega);
            _writer.Write(residual.Phi);
            _writer.Write(residual.Kappa);
        }

        // autoSkipCount    uint  
        // ptAutoSkip[]:    struct
        // {
        //	uint32: id;
        //	uint32: imageId;
        //	double: error;
        //}
        // ptManSkipCount   uint32
        // ptManSkip[]:     struct
        //{
        //	char[19]		id;
        //	uint32		    imageId;
        //	double		    error;
        //}
        void WriteSkipBlock(DfaWriterSkipData skipData) {
            // The record counts are not written here; they reach the skip header through the
            // SKIP_NUM keys set in Write.
            int addr = (int)PrepareBlockStart(SKIP_BLOCK_OFS_KEY) + (int)SKIP_HEADER_LENGTH;

            foreach (var meas in skipData.SkipAutoMeasurements) {
                _writer.Seek(addr, SeekOrigin.Begin);
                _writer.Write((uint)meas.Id);
                _writer.Write(meas.ImageId);
                _writer.Write(meas.Error);
                // Auto records are 16 bytes: id, image id and error.
                addr += (int)V0_SKIP_AUTO_INSTANCE_SIZE;
            }

            foreach (var meas in skipData.SkipManualMeasurements) {
                _writer.Seek(addr, SeekOrigin.Begin);
                // With one-byte characters the 4-byte length and up to 15 characters fill at most
                // 19 bytes, inside the 23-byte id field.
                var txt = meas.Id.Count() > 15 ? meas.Id.Substring(0, 15) : meas.Id;
                _writer.Write((uint)Encoding.Default.GetByteCount(txt));
                _writer.Write(txt.ToCharArray());

                // Image id and error follow the id field, giving 23 + 4 + 8 = 35 bytes per manual
                // record.
                _writer.Seek(addr + (int)V1_TP_ID_BYTES, SeekOrigin.Begin);
                _writer.Write(meas.ImageId);
                _writer.Write(meas.Error);
                addr += (int)V0_SKIP_MAN_INSTANCE_SIZE;
            }
        }

        void WriteHeaders() {
            // Signature and version are stored under "@FILE_" keys so the file header at offset 0
            // carries them with every cached block start.
            _header[FILE_SIGNATURE_KEY] = FILE_SIGNATURE;
            _header[FILE_VERSION_KEY] = FILE_VERSION;

            WriteHeader(HEADER_BLOCK_OFS, FILE_KEY_PREFIX, HEADER_LENGTH);

            uint dataStart;
            // A block header is written only where that block's start was cached.
            if (_header.TryGetValue(META_BLOCK_OFS_KEY, out dataStart)) {
                WriteHeader(dataStart, META_KEY_PREFIX, META_HEADER_LENGTH);
            }
            if (_header.TryGetValue(CAM_BLOCK_OFS_KEY, out dataStart)) {
                WriteHeader(dataStart, CAM_KEY_PREFIX, CAM_HEADER_LENGTH);
            }
            if (_header.TryGetValue(TP_BLOCK_OFS_KEY, out dataStart)) {
                WriteHeader(dataStart, TP_KEY_PREFIX, TP_HEADER_LENGTH);
            }
            if (_header.TryGetValue(MTP_BLOCK_OFS_KEY, out dataStart)) {
                WriteHeader(dataStart, MTP_KEY_PREFIX, MTP_HEADER_LENGTH);
            }
            if (_header.TryGetValue(GCP_BLOCK_OFS_KEY, out dataStart)) {
                WriteHeader(dataStart, GCP_KEY_PREFIX, GCP_HEADER_LENGTH);
            }
            if (_header.TryGetValue(MEA_BLOCK_OFS_KEY, out dataStart)) {
                WriteHeader(dataStart, MEA_KEY_PREFIX, MEA_HEADER_LENGTH);
            }
            if (_header.TryGetValue(SHOT_BLOCK_OFS_KEY, out dataStart)) {
                WriteHeader(dataStart, SHOT_KEY_PREFIX, SHOT_HEADER_LENGTH);
            }
            if (_header.TryGetValue(RESI_BLOCK_OFS_KEY, out dataStart)) {
                WriteHeader(dataStart, RESI_KEY_PREFIX, RESI_HEADER_LENGTH);
            }
            if (_header.TryGetValue(SKIP_BLOCK_OFS_KEY, out dataStart)) {
                WriteHeader(dataStart, SKIP_KEY_PREFIX, SKIP_HEADER_LENGTH);
            }
        }

        /// <summary>
        /// Header layout: uint reserved length, uint entry count, then for each key with the prefix
        /// a uint key length, the key characters and the uint value, in dictionary enumeration
        /// order. Entries are written first from address + 8 because the count is known only after
        /// the loop, then the first 8 bytes are filled in.
        /// </summary>
        void WriteHeader(uint address, string prefix, uint headerLength) {
            long headerByteCount = sizeof(uint) // headerLength
                + sizeof(uint); // headerElementCount
            long headerElementCount = 0;

            _writer.Seek((int)(address + 2 * sizeof(uint)), SeekOrigin.Begin);

            foreach (var kvp in _header) {
                int keyLength = kvp.Key.Length;
                if ((keyLength > 1) && (kvp.Key.StartsWith(prefix))) {
                    _writer.Write((uint)keyLength);
                    _writer.Write(kvp.Key.ToCharArray());
                    _writer.Write(kvp.Value);
                    // The keys are ASCII, so character count equals byte count; "@TPs_NUM_TPS" has
                    // 12 characters and takes 4 + 12 + 4 = 20 bytes.
                    headerByteCount += sizeof(uint) + keyLength + sizeof(uint);
                    headerElementCount++;
                }
            }
            _writer.Seek((int)address + 0, SeekOrigin.Begin);
            _writer.Write(headerLength);
            _writer.Write((uint)headerElementCount);

            // The reserved length, not the bytes used, is stored; overflow throws, and Write wraps
            // the exception.
            if (headerByteCount > headerLength) {
                throw new Exception(string.Format("Cannot write header {0}, it is longer than specified. Is {1}, should be {2}.", prefix, headerByteCount, headerLength));
            }
        }

        /// <summary>
        /// Closing the stream releases the file; clearing the field lets later calls skip it.
        /// </summary>
        void Close() {
            if (_fileStream != null) {
                _fileStream.Close();
                _fileStream = null;
            }
        }

        void Open(string filename) {
            _filename = filename;
            // Releases any stream left from a previous Write before FileMode.Create truncates or
            // creates the file.
            Close();
            _fileStream = File.Open(_filename, FileMode.Create, FileAccess.Write);
            // Encoding.Default here matches the encoding used for every GetByteCount, so stored
            // lengths equal written bytes.
            _writer = new BinaryWriter(_fileStream, System.Text.Encoding.Default);
        }

        // Retrieves the start address from the header and if not present, adds the start address of the synthesized block to the dictionary.
        // blockKey is the identifier for the start of blocks in the DFA.
        // returns the block's start address (offset from the beginning) in bytes.
        uint PrepareBlockStart(string blockKey) {
            // Each block starts at the previous block's start plus its header length and data
            // size, computed recursively and cached on first request, so later count changes do
            // not move it. A count read through the indexer that has not been stored yet throws
            // KeyNotFoundException.
            uint startAddr;
            if (_header.TryGetValue(blockKey, out startAddr)) {
                return startAddr;
            }
            else {
                if (blockKey == META_BLOCK_OFS_KEY) {
                    // The metadata block starts right after the 298-byte file header.
                    startAddr = HEADER_LENGTH;
                }
                else if (blockKey == CAM_BLOCK_OFS_KEY) {
                    var numMetaBytes = _header[NUM_META_BYTES_KEY];
                    startAddr = PrepareBlockStart(META_BLOCK_OFS_KEY) + META_HEADER_LENGTH + numMetaBytes;
                }
                else if (blockKey == TP_BLOCK_OFS_KEY) {
                    var numCamBytes = _header[NUM_CAM_BYTES_KEY];
                    startAddr = PrepareBlockStart(CAM_BLOCK_OFS_KEY) + CAM_HEADER_LENGTH + numCamBytes;
                }
                else if (blockKey == MTP_BLOCK_OFS_KEY) {
                    var numTps = _header[NUM_TPS_KEY];
                    // Tie point data takes 68 bytes per point.
                    startAddr = PrepareBlockStart(TP_BLOCK_OFS_KEY) + TP_HEADER_LENGTH + (numTps * V1_TP_INSTANCE_SIZE);
                }
                else if (blockKey == GCP_BLOCK_OFS_KEY) {
                    var numMtps = _header[NUM_MTPS_KEY];
                    startAddr = PrepareBlockStart(MTP_BLOCK_OFS_KEY) + MTP_HEADER_LENGTH + (numMtps * V1_MTP_INSTANCE_SIZE);
                }
                else if (blockKey == MEA_BLOCK_OFS_KEY) {
                    var numGcps = _header[NUM_GCPS_KEY];
                    startAddr = PrepareBlockStart(GCP_BLOCK_OFS_KEY) + GCP_HEADER_LENGTH + (numGcps * V1_GCP_INSTANCE_SIZE);
                }
                else if (blockKey == SHOT_BLOCK_OFS_KEY) {
                    var numMeas = _header[NUM_MEAS_KEY];
                    // Measurement data takes 32 bytes per measurement.
                    startAddr = PrepareBlockStart(MEA_BLOCK_OFS_KEY) + MEA_HEADER_LENGTH + (numMeas * V3_MEA_INSTANCE_SIZE);
                }
                else if (blockKey == RESI_BLOCK_OFS_KEY) {
                    var numMeas = _header[NUM_MEAS_KEY];
                    var numShots = _header[NUM_SHOTS_KEY];
                    // Reserves per shot 60 + 48 + 8 bytes plus 8 bytes per measurement for pairs;
                    // 2 shots and 10 measurements give 149 + 232 + 80 = 461 bytes after the shot
                    // start.
                    startAddr = PrepareBlockStart(SHOT_BLOCK_OFS_KEY) + SHOT_HEADER_LENGTH + numShots * (SHOT_3D_INSTANCE_SIZE + SHOT_3D_ECCENTRICITY_SIZE + SHOT_2D_INSTANCE_SIZE) + numMeas * SHOT_2D_INSTANCE_SIZE;
                }
                else if (blockKey == SKIP_BLOCK_OFS_KEY) {
                    var numGcpResiduals = _header[RESI_NUM_GCP_KEY];
                    var numGpsImuResiduals = _header[RESI_NUM_GPSIMU_KEY];
                    // After the 152-byte header come 48 bytes of maxima, 48 bytes per GCP residual
                    // and 52 per GPS/IMU residual.
                    startAddr = PrepareBlockStart(RESI_BLOCK_OFS_KEY) + RESI_HEADER_LENGTH + (2 * 3 * sizeof(double)) + numGcpResiduals * V0_RESI_GCP_INSTANCE_SIZE + numGpsImuResiduals * V0_RESI_GPSIMU_INSTANCE_SIZE;
                }

                // A key matched by no branch caches 0, the value TryGetValue left in startAddr.
                _header[blockKey] = startAddr;
                return startAddr;
            }
        }
    }
}
