/*
 * Reads a binary photogrammetry file made of keyed blocks into one UcAtData instance.
 * ReadFileHeader parses the key/value list at offset zero, checks the signature and a major
 * version of 7 or 8, and registers each entry ending in "BLOCK_OFS" as a Block start address in
 * m_Blocks. Each block reader then reads that block's own key/value header through ReadBlockHeader
 * and decodes the records that follow it. Later readers resolve indices against lists stored in
 * m_Content by earlier ones, so sensors, coordinate systems, missions, poses and captures must be
 * loaded before images, and points before their measurements. Each read opens the file again from
 * Filename.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using Microsoft.UltraCam.AtTypes.Managed;

namespace Microsoft.UltraCam.Dfa.Managed
{
	/// <summary>
	/// Holds the block table and the content being built across calls; the calls must run in
	/// ReadAll's order or a dependent reader sees empty or default lists.
	/// </summary>
	public class DfaReaderV7
	{
		/// <summary>
		/// Path opened by every read method, including ReadFileHeader, so it must be set through
		/// the constructor or this setter before the first read.
		/// </summary>
		public string Filename { get; set; }
		/// <summary>
		/// Stays zero until ReadFileHeader (directly or through ReadFileVersion or ReadAll) has
		/// run, and it drives every version branch in the readers.
		/// </summary>
		public uint FileVersionMajor {get { return m_versionMajor; } }
		public uint FileVersionMinor { get { return m_versionMinor; } }
		/// <summary>
		/// The same instance that ReadAll hands back; each block reader replaces one of its lists
		/// or fields.
		/// </summary>
		public UcAtData Content { get { return m_Content; } }

	    #region DFA Keys
		/// <summary>
		/// Public prefixes naming the block families, exposed for callers such as those testing
		/// keys with HasReadHeader.
		/// </summary>
		public const string FILE_KEY_PREFIX = "@FILE_";
		public const string META_KEY_PREFIX = "@META_";
		public const string CAM_KEY_PREFIX = "@CAMs_";
		public const string MISSION_KEY_PREFIX = "@MISSIONs_";
		public const string COORDSYSTEM_KEY_PREFIX = "@DATUMs_";
		public const string GPS_KEY_PREFIX = "@GPSs_";
		public const string TP_KEY_PREFIX = "@TPs_";
		public const string MTP_KEY_PREFIX = "@MTPs_";
		public const string GCP_KEY_PREFIX = "@GCPs_";
		public const string MEA_KEY_PREFIX = "@MEAs_";
		public const string SHOT_KEY_PREFIX = "@SHOTs_";
		public const string CAPTURE_KEY_PREFIX = "@CAPTUREs_";
		public const string RESI_KEY_PREFIX = "@RESI_";
		public const string SKIP_KEY_PREFIX = "@SKIP_";

		/// <summary>
		/// Keys looked up in the header block at file offset zero.
		/// </summary>
		private const string FILE_SIGNATURE_KEY = "@FILE_SIGNATURE";
		private const string FILE_VERSION_KEY = "@FILE_VERSION";
		private const string FILE_VERSION_MINOR_KEY = "@FILE_MINOR_VERSION";

		/// <summary>
		/// Values for these keys in the file header are absolute byte offsets of the blocks;
		/// ReadFileHeader registers any key ending in BLOCK_OFS under its exact text, and the
		/// readers look blocks up by these constants.
		/// </summary>
		private const string META_BLOCK_OFS_KEY = "@FILE_META_BLOCK_OFS";
		private const string CAM_BLOCK_OFS_KEY = "@FILE_CAM_BLOCK_OFS";
		private const string MISSION_BLOCK_OFS_KEY = "@FILE_MISSION_BLOCK_OFS";
		private const string COORDSYSTEM_BLOCK_OFS_KEY = "@FILE_DATUM_BLOCK_OFS";
		private const string GPSIMU_BLOCK_OFS_KEY = "@FILE_GPS_BLOCK_OFS";
		private const string TP_BLOCK_OFS_KEY = "@FILE_TP_BLOCK_OFS";
		private const string MTP_BLOCK_OFS_KEY = "@FILE_MTP_BLOCK_OFS";
		private const string GCP_BLOCK_OFS_KEY = "@FILE_GCP_BLOCK_OFS";
		private const string MEA_BLOCK_OFS_KEY = "@FILE_MEA_BLOCK_OFS";
		private const string SHOT_BLOCK_OFS_KEY = "@FILE_SHOT_BLOCK_OFS";
		private const string CAPTURE_BLOCK_OFS_KEY = "@FILE_CAPTURE_BLOCK_OFS";
		private const string RESI_BLOCK_OFS_KEY = "@FILE_RESI_BLOCK_OFS";
		private const string SKIP_BLOCK_OFS_KEY = "@FILE_SKIP_BLOCK_OFS";

		/// <summary>
		/// Keys read from the meta block's own header; NUM_BYTES bounds the meta record and decides
		/// whether the optional trailing field is present.
		/// </summary>
		private const string NUM_META_BYTES_KEY = "@META_NUM_BYTES";
		private const string META_CS_TYPE_KEY = "@META_COORD_SYSTEM";

		private const string NUM_CAMS_KEY = "@CAMs_NUM_CAMS";
		private const string NUM_CAM_BYTES_KEY = "@CAMs_NUM_BYTES";

		private const string NUM_MISSIONS_KEY = "@MISSIONs_NUM_MISSIONS";

		private const string NUM_COORDSYSTEMS_KEY = "@DATUMs_NUM_DATUMS";

		private const string NUM_GPSIMU_EVENTS_KEY = "@FILE_GPS_BLOCK_OFSNUM_GPSIMU_EVENTS";
		private const string GPSIMU_INSTANCE_SIZE_KEY = "@FILE_GPS_BLOCK_OFSINSTANCE_SIZE";

		private const string NUM_TPS_KEY = "@TPs_NUM_TPS";
		private const string TP_INSTANCE_SIZE_KEY = "@TPs_INSTANCE_SIZE";
		/// <summary>
		/// Byte offset, inside each fixed-size tie point record, of the field holding the
		/// measurement count and address; readMeasurementsOfTps seeks to it directly.
		/// </summary>
		private const string TP_NUM_MEAS_OFS_KEY = "@TPs_NUM_MEAS_OFS";
		private const string TP_MEAS_OFS_KEY = "@TPs_MEAS_OFS";

		private const string NUM_MTPS_KEY = "@MTPs_NUM_MTPS";
		private const string MTP_INSTANCE_SIZE_KEY = "@MTPs_INSTANCE_SIZE";
		private const string NUM_GCPS_KEY = "@GCPs_NUM_GCPS";
		private const string GCP_INSTANCE_SIZE_KEY = "@GCPs_INSTANCE_SIZE";

		private const string NUM_MEAS_KEY = "@MEAs_NUM_MEAS";
		private const string MEA_INSTANCE_SIZE_KEY = "@MEAs_INSTANCE_SIZE";
		private const string MEA_COORDS_OFS_KEY = "@MEAs_COORDS_OFS";

		private const string NUM_CAPTURES_KEY = "@CAPTUREs_NUM_CAPTURE_EVENTS";
		private const string CAPTURE_INSTANCE_SIZE_KEY = "@CAPTUREs_INSTANCE_SIZE";

		private const string NUM_SHOTS_KEY = "@SHOTs_NUM_SHOTS";
		/// <summary>
		/// Keys of the image block; the 3D size is the fixed part of an image record and the 2D
		/// size is added once per measurement it carries.
		/// </summary>
		private const string SHOT_NUM_MEAS_OFS_KEY = "@SHOTs_NUM_MEAS_OFS";
		private const string SHOT_MEAS_ADDR_OFS_KEY = "@SHOTs_MEAS_ADDR_OFS";
		private const string SHOT_3D_INSTANCE_SIZE_KEY = "@SHOTs_3D_INSTANCE_SIZE";
		private const string SHOT_2D_INSTANCE_SIZE_KEY = "@SHOTs_2D_INSTANCE_SIZE";

		private const string RESI_NUM_GCP_KEY = "@RESI_NUM_GCP";
		private const string RESI_NUM_GPSIMU_KEY = "@RESI_NUM_GPSIMU";
		private const string RESI_GCP_INSTANCE_SIZE_KEY = "@RESI_GCP_INSTANCE_SIZE";
		private const string RESI_GPSIMU_INSTANCE_SIZE_KEY = "@RESI_GPSIMU_INSTANCE_SIZE";
		private const string RESI_MASTER_INSTANCE_SIZE_KEY = "@RESI_MASTER_INSTANCE_SIZE";

		private const string SKIP_NUM_AUTO_TP_KEY = "@SKIP_NUM_AUTO_TP";
		private const string SKIP_NUM_MAN_TP_KEY = "@SKIP_NUM_MAN_TP";
		private const string SKIP_AUTO_INSTANCE_SIZE_KEY = "@SKIP_AUTO_INSTANCE_SIZE";
		private const string SKIP_MAN_INSTANCE_SIZE_KEY = "@SKIP_MAN_INSTANCE_SIZE";

	    #endregion

		/// <summary>
		/// Highest accepted major version; ReadFileHeader rejects anything above it and anything
		/// below 7.
		/// </summary>
		private const uint FILE_VERSION_MAJOR = 8;
		private const uint FILE_VERSION_MINOR = 0;
		/// <summary>
		/// Must equal the signature field of the file header or ReadFileHeader throws before
		/// reading anything else.
		/// </summary>
		private const uint FILE_SIGNATURE = 1967997268;

		/// <summary>
		/// Starts with no registered blocks and empty content, so every block reader returns early
		/// until ReadFileHeader has filled m_Blocks.
		/// </summary>
		public DfaReaderV7()
		{
			m_Blocks = new Dictionary<string, Block>();
			m_Content = new UcAtData();
		}

		/// <summary>
		/// Chains to the parameterless constructor so the block table and content exist before
		/// Filename is set.
		/// </summary>
		public DfaReaderV7(string fileName): this()
		{
		    Filename = fileName;
		}

        /// <summary>
        /// True when any registered block key starts with the prefix, compared without case; before
        /// ReadFileHeader runs m_Blocks is empty and this returns false.
        /// </summary>
        public bool HasReadHeader(string keyPrefix)
        {
            return m_Blocks.Any(block => block.Key.StartsWith(keyPrefix, StringComparison.InvariantCultureIgnoreCase));
        }

	    /// <summary>
	    /// Parses the whole file header again rather than using cached values, which also
	    /// re-registers all block offsets in m_Blocks.
	    /// </summary>
	    public void ReadFileVersion(out uint versionMajor, out uint versionMinor)
		{
            ReadFileHeader();
			versionMajor = m_versionMajor;
			versionMinor = m_versionMinor;
		}

		/// <summary>
		/// The out parameter receives m_Content before any block is read, so the caller's object is
		/// the one the readers fill in place.
		/// </summary>
		public void ReadAll(out UcAtData data)
		{
			data = m_Content;

            // Order matters: captures resolve mission and pose indices, version 8 images resolve
            // capture indices, and images resolve sensor indices, so each source list is read
            // before its users.
            ReadFileHeader();
			ReadMetaDataBlock();
			ReadSensorsBlock();
			ReadCoordSystemsBlock();
			ReadMissionsBlock();
			ReadGpsImuEventsBlock();
            ReadCaptureEventsBlock();
			ReadImagesBlock();

			// Points come before ReadMeasurementsBlock, which attaches measurements to these lists
			// and returns early or throws if they are missing or differ in count.
			ReadTpsBlock();
			ReadMtpsBlock();
			ReadGcpsBlock();
			ReadMeasurementsBlock();
		}

		public void ReadFileHeader()
		{
            // A temporary block at offset zero; only its header is read, and its key/value entries
            // become the file signature, version and block table.
            var block = new Block
            {
                StartAddress = 0,
                Size = 0,
                Header = new Block.BlockHeader()
            };
            ReadBlockHeader(block);

            // The signature is checked first so that a file of another kind fails with a clear
            // message instead of producing garbage offsets.
            if (block.Header[FILE_SIGNATURE_KEY] != FILE_SIGNATURE)
                throw new Exception("unknown file type");

            m_versionMajor = block.Header[FILE_VERSION_KEY];
            // Accepted majors are 7 and 8: a file reporting 6 fails here, one reporting 9 fails on
            // the next check, and the minor number is stored without any check.
            if (m_versionMajor < 7)
                throw new Exception("Unable to read file version " + m_versionMajor + ". Support version >= 7.0");
            if (m_versionMajor > FILE_VERSION_MAJOR)
                throw new Exception("Unable to read file version " + m_versionMajor + ". Support version >= " + FILE_VERSION_MAJOR + ".0");
            m_versionMinor = block.Header[FILE_VERSION_MINOR_KEY];

            // Every header entry is scanned; only keys ending in BLOCK_OFS become blocks, and
            // signature or version keys are passed over.
            foreach (KeyValuePair<string, uint> blockHeader in block.Header)
            {
                if (blockHeader.Key.EndsWith("BLOCK_OFS"))
                {
                    // Indexer assignment, so calling ReadFileHeader again replaces each entry with
                    // a fresh Block whose header is empty and whose Size is 0; the header is
                    // filled later by the block's reader.
                    m_Blocks[blockHeader.Key] = new Block
                    {
                        StartAddress = blockHeader.Value,
                        Size = 0,
                        Header = new Block.BlockHeader()
                    };
                }
            }
		}

		public void ReadMetaDataBlock()
		{
			// A file without a meta block leaves the coordinate system key, offset and strings at
			// their defaults.
			if (!m_Blocks.ContainsKey(META_BLOCK_OFS_KEY))
				return;

			var block = m_Blocks[META_BLOCK_OFS_KEY];
            ReadBlockHeader(block);

			// Both values come from the block header, not from the record body that follows.
			m_Content.epsgCoordSystemKey = block.Header[META_CS_TYPE_KEY];
			var numBytes = block.Header[NUM_META_BYTES_KEY];

			// read meta data block
			using (var reader = new BinaryReader(File.Open(this.Filename, FileMode.Open, FileAccess.Read, FileShare.Read)))
			{
				// Header.Size, the first uint of the block header, serves as the header's length
				// in bytes, so the record body starts right after it; every block reader uses this
				// same rule.
				reader.BaseStream.Position = (long)block.StartAddress + block.Header.Size;

				m_Content.GlobalOffset.X = reader.ReadDouble();
				m_Content.GlobalOffset.Y = reader.ReadDouble();
				m_Content.GlobalOffset.Z = reader.ReadDouble();

                // Strings here carry a uint byte count and are decoded with Encoding.Default, the
                // platform's default code page, so the same text must be written with a matching
                // encoding.
                int numStr = (int)(reader.ReadUInt32());
                var bytes = reader.ReadBytes(numStr);
                m_Content.Producer = Encoding.Default.GetString(bytes);

                numStr = (int)(reader.ReadUInt32());
                bytes = reader.ReadBytes(numStr);
                m_Content.Description = Encoding.Default.GetString(bytes);

                // Version 7 stores one boresight rotation, datum translation and scale for the
                // whole file here; version 8 stores them per mission instead, and
                // ReadMissionsBlock copies these globals into each mission only for version 7.
                if (m_versionMajor < 8)
                {
                    for (int i = 0; i < 9; i++)
                        m_Content.BoreSightRotation[i] = reader.ReadDouble();

                    m_Content.DatumTranslation.X = reader.ReadDouble();
                    m_Content.DatumTranslation.Y = reader.ReadDouble();
                    m_Content.DatumTranslation.Z = reader.ReadDouble();
                    m_Content.DatumScale = reader.ReadDouble();
                }

                // The trailing scale is read only when bytes consumed since the header end are
                // fewer than NUM_BYTES: with numBytes 120 and 112 bytes consumed it is read, with
                // 120 consumed it keeps its default.
                if (reader.BaseStream.Position - (long)block.StartAddress - block.Header.Size < numBytes)
                {
                    m_Content.ReprojectionErrorScale = reader.ReadDouble();
                }
			}
		}

		public void ReadSensorsBlock()
		{
			// No camera block leaves Sensors untouched, and ReadImagesBlock then throws on its
			// first sensor index.
			if (!m_Blocks.ContainsKey(CAM_BLOCK_OFS_KEY))
			{
				return;
			}

			var block = m_Blocks[CAM_BLOCK_OFS_KEY];
            ReadBlockHeader(block);

			var numSensors = block.Header[NUM_CAMS_KEY];

			var sensors = new List<UcVirtualSensor>();

			using (var reader = new BinaryReader(File.Open(this.Filename, FileMode.Open, FileAccess.Read, FileShare.Read)))
			{
				// Sensor records are contiguous and read field by field, so the stream position
				// after one record is the start of the next.
				reader.BaseStream.Position = (long)block.StartAddress + block.Header.Size;

				for (int i = 0; i < numSensors; i++)
				{
					var sensor = new UcVirtualSensor();

					// The per-record size is discarded; the fields below must therefore match the
					// file layout exactly, since nothing resyncs the stream between sensors.
					reader.ReadUInt32(); // skip number of bytes

					sensor.WidthInMM = reader.ReadDouble();
					sensor.HeightInMM = reader.ReadDouble();
					sensor.PixelSizeXInMicron = reader.ReadDouble();
					sensor.PixelSizeYInMicron = reader.ReadDouble();
					sensor.FocalLengthInMM = reader.ReadDouble();
					sensor.PpaXInMM = reader.ReadDouble();
					sensor.PpaYInMM = reader.ReadDouble();
					sensor.Type = reader.ReadInt32();

                    int numStr = (int)(reader.ReadUInt32());
                    var bytes = reader.ReadBytes(numStr);
                    sensor.TypeName = Encoding.Default.GetString(bytes);

					sensor.FileType = reader.ReadInt32();

                    numStr = (int)(reader.ReadUInt32());
                    bytes = reader.ReadBytes(numStr);
                    sensor.CameraSerialId = Encoding.Default.GetString(bytes);

					sensor.CameraRevison = reader.ReadInt32();
					sensor.CameraSubRevision = reader.ReadInt32();

                    // Version 8 appends four ints per sensor; reading them in a version 7 file
                    // would shift every later sensor.
                    if (m_versionMajor >= 8)
                    {
                        sensor.ImageID = reader.ReadInt32();
                        sensor.ConeID = reader.ReadInt32();
                        sensor.SensorID = reader.ReadInt32();
                        sensor.SensorFlags = reader.ReadInt32();
                    }

					sensors.Add(sensor);
				}

				// Replaced even when the count is zero, leaving an empty list; list positions are
				// the indices image records refer to.
				m_Content.Sensors = sensors;
			}
		}

		public void ReadCoordSystemsBlock()
		{
			if (!m_Blocks.ContainsKey(COORDSYSTEM_BLOCK_OFS_KEY))
			{
				return;
			}

			var block = m_Blocks[COORDSYSTEM_BLOCK_OFS_KEY];
            ReadBlockHeader(block);

			// List order is the index space that GPS/IMU poses use for their coordinate system
			// handle.
			var numCoordSystems = block.Header[NUM_COORDSYSTEMS_KEY];
			var coordSystems = new List<UcCoordinateSystemInfo>();

			using (var reader = new BinaryReader(File.Open(this.Filename, FileMode.Open, FileAccess.Read, FileShare.Read)))
			{
				reader.BaseStream.Position = (long)block.StartAddress + block.Header.Size;

				for (int i = 0; i < numCoordSystems; i++)
				{
					var coordSystem = new UcCoordinateSystemInfo();

					// The size prefix is skipped and the three strings are read back to back.
					reader.ReadUInt32(); // number of bytes

					// A coordinate system is defined by a projection (epsg code), a session name, and a header
					// projection definition
					int numStr = (int)(reader.ReadUInt32());
					var bytes = reader.ReadBytes(numStr);
                    coordSystem.Projection = Encoding.Default.GetString(bytes);

					// session name is encoded as unicode which takes 2 bytes per character
					numStr = (int)(reader.ReadUInt32()) * 2;
					bytes = reader.ReadBytes(numStr);
					// Encoding.Unicode is UTF-16 little-endian, matching the doubled byte count
					// above.
					coordSystem.SessionName = Encoding.Unicode.GetString(bytes);

					// header is encoded as unicode which takes 2 bytes per character
					numStr = (int)(reader.ReadUInt32()) * 2;
					bytes = reader.ReadBytes(numStr);
					coordSystem.Header = Encoding.Unicode.GetString(bytes);
					coordSystems.Add(coordSystem);
				}

				m_Content.CoordSystems = coordSystems;
			}
		}

		public void ReadMissionsBlock()
		{
			if (!m_Blocks.ContainsKey(MISSION_BLOCK_OFS_KEY))
			{
				return;
			}

			var block = m_Blocks[MISSION_BLOCK_OFS_KEY];
            ReadBlockHeader(block);

			// Missions are kept in file order because capture events and version 7 images refer to
			// them by position.
			var numMissions = block.Header[NUM_MISSIONS_KEY];
			var missions = new List<UcFlightMission>();

			using (var reader = new BinaryReader(File.Open(this.Filename, FileMode.Open, FileAccess.Read, FileShare.Read)))
			{
				reader.BaseStream.Position = (long)block.StartAddress + block.Header.Size;

				for (int i = 0; i < numMissions; i++)
				{
					reader.ReadUInt32(); // number of bytes

					var mission = new UcFlightMission();

					mission.Id = reader.ReadUInt32();

					// These lengths are read as signed ints; a negative value makes ReadBytes
					// throw.
					var numChars = reader.ReadInt32();
					mission.SessionName = Encoding.Default.GetString(reader.ReadBytes(numChars));

					numChars = reader.ReadInt32();
					mission.ProjectName = Encoding.Default.GetString(reader.ReadBytes(numChars));

					numChars = reader.ReadInt32();
					mission.ProjectArea = Encoding.Default.GetString(reader.ReadBytes(numChars));

					numChars = reader.ReadInt32();
					mission.LocalDate = Encoding.Default.GetString(reader.ReadBytes(numChars));

					// The rotation is read in both versions so the stream stays aligned, even
					// though version 7 replaces it below.
					for (int r = 0; r < 9; r++)
						mission.BoreSightRotation[r] = reader.ReadDouble();

                    // Version 8 records carry datum translation, a 3x3 datum rotation, scale and
                    // lever arm per mission.
                    if (m_versionMajor >= 8)
                    {
                        mission.DatumTranslation.X = reader.ReadDouble();
                        mission.DatumTranslation.Y = reader.ReadDouble();
                        mission.DatumTranslation.Z = reader.ReadDouble();
                        for (int r = 0; r < 9; r++)
                            mission.DatumRotation[r] = reader.ReadDouble();
                        mission.DatumScale = reader.ReadDouble();

                        mission.LeverArm.X = reader.ReadDouble();
                        mission.LeverArm.Y = reader.ReadDouble();
                        mission.LeverArm.Z = reader.ReadDouble();
                    }
                    else
                    {
                        // For version 7 the per-mission values come from the globals read by
                        // ReadMetaDataBlock; without that call first these are default values, and
                        // the boresight just read from the record is overwritten.
                        mission.BoreSightRotation = m_Content.BoreSightRotation;
                        mission.DatumTranslation = m_Content.DatumTranslation;
                        mission.DatumScale = m_Content.DatumScale;
                    }
                    
					missions.Add(mission);
				}

				m_Content.Missions = missions;
			}
		}

		public void ReadGpsImuEventsBlock()
		{
			if (!m_Blocks.ContainsKey(GPSIMU_BLOCK_OFS_KEY))
			{
				return;
			}

			var block = m_Blocks[GPSIMU_BLOCK_OFS_KEY];
            ReadBlockHeader(block);

			// Count taken from the GPS block header; records are then read one after another from
			// the header end.
			var numGpsImuEvents = block.Header[NUM_GPSIMU_EVENTS_KEY];
			var instanceSize = block.Header[GPSIMU_INSTANCE_SIZE_KEY];

			var gpsImuEvents = new List<UcGpsImuPose>();

			using (var reader = new BinaryReader(File.Open(this.Filename, FileMode.Open, FileAccess.Read, FileShare.Read)))
			{
				reader.BaseStream.Position = (long)block.StartAddress + block.Header.Size;

				for (int i = 0; i < numGpsImuEvents; i++)
				{
					var gpsImuPose = new UcGpsImuPose();

					gpsImuPose.Id = reader.ReadUInt32();
					// Each record is a uint id, a double time, three position doubles, three angle
					// doubles and nine floats for uncertainties and residuals.
					gpsImuPose.Time = reader.ReadDouble();

					gpsImuPose.Pose.Translation.Coords.X = reader.ReadDouble();
					gpsImuPose.Pose.Translation.Coords.Y = reader.ReadDouble();
					gpsImuPose.Pose.Translation.Coords.Z = reader.ReadDouble();

					gpsImuPose.Pose.Rotation.UmAngles = new UcPoint3D<double>
					{
						X = reader.ReadDouble(),
						Y = reader.ReadDouble(),
						Z = reader.ReadDouble(),
					};
					gpsImuPose.Pose.Translation.Uncertainties.X = reader.ReadSingle();
					gpsImuPose.Pose.Translation.Uncertainties.Y = reader.ReadSingle();
					gpsImuPose.Pose.Translation.Uncertainties.Z = reader.ReadSingle();

					gpsImuPose.Pose.Rotation.Uncertainties[0] = reader.ReadSingle();
					gpsImuPose.Pose.Rotation.Uncertainties[1] = reader.ReadSingle();
					gpsImuPose.Pose.Rotation.Uncertainties[2] = reader.ReadSingle();

					gpsImuPose.Pose.Translation.Residuals.X = reader.ReadSingle();
					gpsImuPose.Pose.Translation.Residuals.Y = reader.ReadSingle();
					gpsImuPose.Pose.Translation.Residuals.Z = reader.ReadSingle();

					gpsImuPose.Pose.Rotation.Residuals[0] = reader.ReadSingle();
					gpsImuPose.Pose.Rotation.Residuals[1] = reader.ReadSingle();
					gpsImuPose.Pose.Rotation.Residuals[2] = reader.ReadSingle();

                    // Index into CoordSystems, so ReadCoordSystemsBlock must run first; an index
                    // at or past the list's count leaves the pose's CoordSystem unset instead of
                    // failing.
                    var coordSystemId = reader.ReadUInt32();
                    if (coordSystemId < m_Content.CoordSystems.Count)
                    {
                        gpsImuPose.CoordSystem = m_Content.CoordSystems[(int)coordSystemId];
                    }

					gpsImuEvents.Add(gpsImuPose);
				}

				// List positions are the pose handles that capture events and version 7 images
				// resolve.
				m_Content.GpsImuPoses = gpsImuEvents;
			}
		}

		public void ReadTpsBlock()
		{
			if (!m_Blocks.ContainsKey(TP_BLOCK_OFS_KEY))
			{
				return;
			}

			var block = m_Blocks[TP_BLOCK_OFS_KEY];
            ReadBlockHeader(block);

			var numTps = block.Header[NUM_TPS_KEY];
			var instanceSize = block.Header[TP_INSTANCE_SIZE_KEY];
			var measurementOfs = block.Header[TP_NUM_MEAS_OFS_KEY];

			var tps = new List<UcTiePoint<double, double>>();

			using (var reader = new BinaryReader(File.Open(this.Filename, FileMode.Open, FileAccess.Read, FileShare.Read)))
			{
				reader.BaseStream.Position = (long)block.StartAddress + block.Header.Size;

				for (int i = 0; i < numTps; i++)
				{
					var tp = new UcTiePoint<double, double>();

					// Tie point records are walked by fixed skips: 4 id bytes, 19 skipped, 24
					// coordinate bytes, 21 skipped, 68 bytes each, so the next record starts where
					// this one ends.
					tp.Id = reader.ReadUInt32();
					reader.BaseStream.Position += 19; // skip rest of command block

					tp.Coordinates.X = reader.ReadDouble();
					tp.Coordinates.Y = reader.ReadDouble();
					tp.Coordinates.Z = reader.ReadDouble();

					reader.BaseStream.Position += 21; // skip rest of command block

					tps.Add(tp);
				}

				// The count and order here must match the file header, since readMeasurementsOfTps
				// indexes this list in parallel with the file records.
				m_Content.Tps = tps;
			}
		}

		public void ReadMtpsBlock()
		{
			if (!m_Blocks.ContainsKey(MTP_BLOCK_OFS_KEY))
			{
				return;
			}

			var block = m_Blocks[MTP_BLOCK_OFS_KEY];
            ReadBlockHeader(block);

			var numMtps = block.Header[NUM_MTPS_KEY];

			var mtps = new List<UcManualTiePoint<double, double>>();

			using (var reader = new BinaryReader(File.Open(this.Filename, FileMode.Open, FileAccess.Read, FileShare.Read)))
			{
				// Manual tie point records vary in length, so each iteration seeks to a position
				// advanced by the record's own size field.
				var currentPos = (long)block.StartAddress + block.Header.Size;

				for (int i = 0; i < numMtps; i++)
				{
					reader.BaseStream.Position = currentPos;

					var mtp = new UcManualTiePoint<double, double>();

					// The size field counts the whole record from its own first byte: a record at
					// 1000 with size 80 leaves the next one at 1080.
					var fieldSize = reader.ReadUInt32();
					var numChars = reader.ReadInt32();
					// The name count is in UTF-16 characters, so 6 characters occupy 12 bytes.
					var bytes = reader.ReadBytes(numChars * 2);
					mtp.Name = Encoding.Unicode.GetString(bytes);

					mtp.Coordinates.X = reader.ReadDouble();
					mtp.Coordinates.Y = reader.ReadDouble();
					mtp.Coordinates.Z = reader.ReadDouble();

					// go to start of next virtual tp
					currentPos += fieldSize;

					mtps.Add(mtp);
				}

				m_Content.Mtps = mtps;
			}
		}

        public void ReadCaptureEventsBlock()
        {
            if (!m_Blocks.ContainsKey(CAPTURE_BLOCK_OFS_KEY))
            {
                return;
            }

            var block = m_Blocks[CAPTURE_BLOCK_OFS_KEY];
            ReadBlockHeader(block);

            var numCaptureEvents = block.Header[NUM_CAPTURES_KEY];
            // The header's instance size sets the stride between capture records, so bytes after
            // the fields read below are passed over.
            var instanceSize = block.Header[CAPTURE_INSTANCE_SIZE_KEY];

            var captureEvents = new List<UcCaptureEvent>();

            using (var reader = new BinaryReader(File.Open(this.Filename, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                var currentPos = (long)block.StartAddress + block.Header.Size;

                for (int i = 0; i < numCaptureEvents; i++)
                {
                    reader.BaseStream.Position = currentPos;

                    UcPoint3D<double> commandBlockOrigin = new UcPoint3D<double>();
                    UcPoint3D<double> commandBlockAngles = new UcPoint3D<double>();
                    UcCaptureEvent capEvent = new UcCaptureEvent();

                    // read compatibility command block
                    capEvent.ProjectFrameNumber = reader.ReadUInt32();
                    // Fields of the shared command block: frame number, then origin and angles,
                    // stored as the capture's shared pose.
                    commandBlockOrigin.X = reader.ReadDouble();
                    commandBlockOrigin.Y = reader.ReadDouble();
                    commandBlockOrigin.Z = reader.ReadDouble();
                    commandBlockAngles.X = reader.ReadDouble();
                    commandBlockAngles.Y = reader.ReadDouble();
                    commandBlockAngles.Z = reader.ReadDouble();
                    capEvent.SharedPose.Translation.Coords = commandBlockOrigin;
                    capEvent.SharedPose.Rotation.UmAngles = commandBlockAngles;
                    capEvent.FmsExposureNumber = reader.ReadUInt32();
                    {
                        // The GUID occupies a fixed 40 bytes counted from its length prefix,
                        // whatever its length: a 36-byte GUID fills 4 + 36 exactly, and shorter
                        // ones leave padding that the seek below passes over.
                        var storeCurrPos = reader.BaseStream.Position;
                        var numChars = reader.ReadInt32();
                        var bytes = reader.ReadBytes(numChars);
                        capEvent.RecordGuid = Encoding.Default.GetString(bytes);
                        reader.BaseStream.Position = storeCurrPos + 40;
                    }
                    capEvent.FlightLineNumber = reader.ReadInt32();
                    capEvent.GpsDateTime = reader.ReadInt64();
                    capEvent.AboveGroundLevel = reader.ReadDouble();

                    // get handles
                    var missionInd = reader.ReadUInt32();
                    var poseInd = reader.ReadUInt32();
                    // Mission and pose handles need ReadMissionsBlock and ReadGpsImuEventsBlock
                    // first; an out-of-range handle leaves the link unset rather than throwing.
                    if (missionInd < m_Content.Missions.Count)
                    {
                        capEvent.FlightMission = m_Content.Missions[(int)missionInd];
                    }
                    if (poseInd < m_Content.GpsImuPoses.Count)
                    {
                        capEvent.GpsImuPose = m_Content.GpsImuPoses[(int)poseInd];
                    }

                    // go to start of next instance
                    currentPos += instanceSize;

                    captureEvents.Add(capEvent);
                }

                // List positions are the capture indices that version 8 image records refer to.
                m_Content.Captures = captureEvents;
            }
        }

		public void ReadImagesBlock()
		{
			if (!m_Blocks.ContainsKey(SHOT_BLOCK_OFS_KEY))
			{
				return;
			}

			var block = m_Blocks[SHOT_BLOCK_OFS_KEY];
            ReadBlockHeader(block);

			// Counts images; the 3D size is the fixed record part and the 2D size the
			// per-measurement part that follows it.
			var numCameras = block.Header[NUM_SHOTS_KEY];
			var instanceSize = block.Header[SHOT_3D_INSTANCE_SIZE_KEY];
			var f2dInstanceSize = block.Header[SHOT_2D_INSTANCE_SIZE_KEY];

			var cameras = new List<UcCamera>();

			using (var reader = new BinaryReader(File.Open(this.Filename, FileMode.Open, FileAccess.Read, FileShare.Read)))
			{
				// Each iteration seeks to currentPos, so fields not read below, including trailing
				// 2D entries, never shift the next image.
				var currentPos = (long)block.StartAddress + block.Header.Size;

				for (int i = 0; i < numCameras; i++)
				{
					reader.BaseStream.Position = currentPos;

					uint FrameNumber = 0;
                    UcPoint3D<double> commandBlockOrigin = new UcPoint3D<double>();
                    UcPoint3D<double> commandBlockAngles = new UcPoint3D<double>();
                    UcPoint3D<double> ofsOrigin = new UcPoint3D<double>();
                    UcPoint3D<double> ofsAngles = new UcPoint3D<double>();
                    uint FmsExposureNumber;
                    string RecordGuid;
                    int FlightLineNumber;
                    long GpsDateTime;
                    double AboveGroundLevel;

                    var cam = new UcCamera();
                    // Version 7 image records start with the command block that version 8 moved
                    // into the capture block.
                    if (m_versionMajor < 8)
                    {
                        FrameNumber = reader.ReadUInt32();
                        commandBlockOrigin.X = reader.ReadDouble();
                        commandBlockOrigin.Y = reader.ReadDouble();
                        commandBlockOrigin.Z = reader.ReadDouble();
                        commandBlockAngles.X = reader.ReadDouble();
                        commandBlockAngles.Y = reader.ReadDouble();
                        commandBlockAngles.Z = reader.ReadDouble();
                    }

					// numMeas sets the stride to the next image: with a 3D size 120, 2D size 30
					// and numMeas 4 the next record starts 240 bytes later.
					uint numMeas = reader.ReadUInt32();
					uint vsInd = reader.ReadUInt32();
					ofsOrigin.X = reader.ReadDouble();
					ofsOrigin.Y = reader.ReadDouble();
					ofsOrigin.Z = reader.ReadDouble();
					ofsAngles.X = reader.ReadDouble();
					ofsAngles.Y = reader.ReadDouble();
					ofsAngles.Z = reader.ReadDouble();

                    // create and fill camera entry
                    if (vsInd >= m_Content.Sensors.Count)
                    {
                        throw new IndexOutOfRangeException("Unable to refer to " + vsInd + " out of " + m_Content.Sensors.Count + " sensors.");
                    }

                    cam.VirtualSensor = m_Content.Sensors[(int) vsInd];
                    cam.Eccentricity.Translation.Coords = ofsOrigin;
                    cam.Eccentricity.Rotation.UmAngles = ofsAngles;

                    // Version 7 keeps the rest of the capture information inline in the image
                    // record and copies it into the camera's own CaptureEvent.
                    if (m_versionMajor < 8)
                    {
                        FmsExposureNumber = reader.ReadUInt32();
                        {
                            // Same fixed 40-byte GUID field as in capture records, read from its
                            // length prefix.
                            var storeCurrPos = reader.BaseStream.Position;
                            var numChars = reader.ReadInt32();
                            var bytes = reader.ReadBytes(numChars);
                            RecordGuid = Encoding.Default.GetString(bytes);
                            reader.BaseStream.Position = storeCurrPos + 40;
                        }
                        FlightLineNumber = reader.ReadInt32();
                        GpsDateTime = reader.ReadInt64();
                        AboveGroundLevel = reader.ReadDouble();

                        // get handles
                        var missionInd = reader.ReadUInt32();
                        var poseInd = reader.ReadUInt32();
                        if (missionInd < m_Content.Missions.Count)
                        {
                            cam.CaptureEvent.FlightMission = m_Content.Missions[(int)missionInd];
                        }
                        if (poseInd < m_Content.GpsImuPoses.Count)
                        {
                            cam.CaptureEvent.GpsImuPose = m_Content.GpsImuPoses[(int)poseInd];
                        }
                        
                        // store command block
                        cam.CaptureEvent.ProjectFrameNumber = FrameNumber;
                        cam.CaptureEvent.SharedPose.Translation.Coords = commandBlockOrigin;
                        cam.CaptureEvent.SharedPose.Rotation.UmAngles = commandBlockAngles;
                        cam.CaptureEvent.FmsExposureNumber = FmsExposureNumber;
                        cam.CaptureEvent.RecordGuid = RecordGuid;
                        cam.CaptureEvent.FlightLineNumber = FlightLineNumber;
                        cam.CaptureEvent.GpsDateTime = GpsDateTime;
                        cam.CaptureEvent.AboveGroundLevel = AboveGroundLevel;
                    }
                    else
                    {
                        // Version 8 stores only an index into Captures, read by
                        // ReadCaptureEventsBlock, and the camera then shares that capture object;
                        // the index is not range-checked here.
                        var captureEvent = reader.ReadUInt32();
                        cam.CaptureEvent = m_Content.Captures[(int)captureEvent];
                    }

					// go to start of next instance
					currentPos += instanceSize + (f2dInstanceSize * numMeas);

					cameras.Add(cam);
				}

				m_Content.Images = cameras;
			}
		}

		/// <summary>
		/// Ground control points use the same variable-length layout as manual tie points: size,
		/// UTF-16 name, coordinates.
		/// </summary>
		public void ReadGcpsBlock()
		{
			if (!m_Blocks.ContainsKey(GCP_BLOCK_OFS_KEY))
			{
				return;
			}

			var block = m_Blocks[GCP_BLOCK_OFS_KEY];
            ReadBlockHeader(block);

			var numGcps = block.Header[NUM_GCPS_KEY];
			var instanceSize = block.Header[GCP_INSTANCE_SIZE_KEY];

			var gcps = new List<UcGroundControlPoint<double, double>>();

			using (var reader = new BinaryReader(File.Open(this.Filename, FileMode.Open, FileAccess.Read, FileShare.Read)))
			{
				var currentPos = (long)block.StartAddress + block.Header.Size;

				for(int i = 0; i  < numGcps; i++)
				{
					reader.BaseStream.Position = currentPos;

					var gcp = new UcGroundControlPoint<double, double>();

					// The record size advances currPos for the next point, so fields past the
					// coordinates are never read here.
					var fieldSize = reader.ReadUInt32();
					var numChars = reader.ReadInt32();
					var bytes = reader.ReadBytes(numChars * 2);
					gcp.Name = Encoding.Unicode.GetString(bytes);

					gcp.Coordinates.X = reader.ReadDouble();
					gcp.Coordinates.Y = reader.ReadDouble();
					gcp.Coordinates.Z = reader.ReadDouble();

					// go to start of next virtual tp
					currentPos += fieldSize;

					gcps.Add(gcp);
				}

				// Replaces the list whose count readMeasurementsOfGcps checks against the file
				// header.
				m_Content.Gcps = gcps;
			}
		}

		public void ReadMeasurementsBlock()
		{
			if (!m_Blocks.ContainsKey(MEA_BLOCK_OFS_KEY))
			{
				return;
			}

			var block = m_Blocks[MEA_BLOCK_OFS_KEY];
            ReadBlockHeader(block);

			// These header values are read but not used; the helpers below get their own counts
			// from the point blocks.
			var numMeasurements = block.Header[NUM_MEAS_KEY];
			var instanceSize = block.Header[MEA_INSTANCE_SIZE_KEY];

			// Each helper returns early when its point list is missing or empty, so ReadTpsBlock,
			// ReadMtpsBlock and ReadGcpsBlock must run first.
			readMeasurementsOfTps();
			readMeasurementsOfMtps();
			readMeasurementsOfGcps();
		}

		/**
		* Helpers
		*/

		private void ReadBlockHeader(Block block)
		{
			// read block header
			using (var reader = new BinaryReader(File.Open(this.Filename, FileMode.Open, FileAccess.Read, FileShare.Read)))
			{
				// The header is a uint size, a uint entry count, then each entry as a uint key
				// length, the key bytes decoded with Encoding.Default, and a uint value.
				reader.BaseStream.Position = (long)block.StartAddress;

				block.Header.Size = reader.ReadUInt32();
				var numFieldsInHeader = reader.ReadUInt32();
				for (int i = 0; i < numFieldsInHeader; i++)
				{
					int numKeyCharacters = (int)(reader.ReadUInt32());
					var bytes = reader.ReadBytes(numKeyCharacters);
					var key = Encoding.Default.GetString(bytes);

					var val = reader.ReadUInt32();
					block.Header.Add(key, val);
				}
			}
		}

		private void readMeasurementsOfTps()
		{
			// Without loaded tie points there is nothing to attach measurements to, so the block
			// is not touched.
			if (m_Content.Tps == null || m_Content.Tps.Count == 0)
				return;

			// The tie point block is looked up with the indexer, which holds because Tps is only
			// filled after that block was found.
			var tieBlock = m_Blocks[TP_BLOCK_OFS_KEY];
            ReadBlockHeader(tieBlock);

			var numTps = tieBlock.Header[NUM_TPS_KEY];
			var tieInstanceSize = tieBlock.Header[TP_INSTANCE_SIZE_KEY];
			var tieMeasurementOfs = tieBlock.Header[TP_NUM_MEAS_OFS_KEY];

			// The file's count must equal the loaded list, since measurements are attached by
			// position; a mismatch throws instead of misassigning.
			if (m_Content.Tps.Count != numTps)
			{
                throw new Exception("Inconsistent number of tiepoints between file: " + numTps + " and reader: " + m_Content.Tps.Count + ". Reload tiepoints first.");
			}

			using (var reader = new BinaryReader(File.Open(Filename, FileMode.Open, FileAccess.Read, FileShare.Read)))
			{
				for (int tpInd = 0; tpInd < numTps; tpInd++)
				{
					// read number of measurements
					reader.BaseStream.Position = (long)tieBlock.StartAddress + tieBlock.Header.Size + tieMeasurementOfs + tpInd * tieInstanceSize;

                    // Version 8 packs the count in the top 16 bits and an absolute file address in
                    // the low 48 of one uint64: 0x0003000000012340 gives 3 measurements at
                    // 0x12340; version 7 stores two uints, count first.
                    uint numObs = 0;
                    long addrObs = 0;
                    if (m_versionMajor > 7)
                    {
                        var numObsAndAddr = reader.ReadUInt64();
                        addrObs = (long)(numObsAndAddr & 0xFFFFFFFFFFFF);
                        numObs = (uint)(numObsAndAddr >> 48);
                    }
                    else
                    {
                        numObs = reader.ReadUInt32();
                        addrObs = reader.ReadUInt32();
                    }
				
					// read address of measurement structure 
					m_Content.Tps[tpInd].Measurements = new List<UcMeasurement<double>>();
					// The address is an absolute file offset; measurements there are contiguous,
					// 33 bytes each (uint view, two doubles, two floats, uint id, status byte).
					reader.BaseStream.Position = addrObs;

					for (int measInd = 0; measInd < numObs; measInd++)
					{
						var meas = new UcMeasurement<double>();
						meas.View = reader.ReadUInt32();
						meas.Coordinates.X = reader.ReadDouble();
						meas.Coordinates.Y = reader.ReadDouble();
						meas.Residuals.X = reader.ReadSingle();
						meas.Residuals.Y = reader.ReadSingle();
						meas.Id = reader.ReadUInt32();
						meas.Status = reader.ReadByte();

						m_Content.Tps[tpInd].Measurements.Add(meas);
					}
				}
			}
		}

		/// <summary>
		/// Manual tie point records vary in length, so the count/address field is found by skipping
		/// the name and a fixed block.
		/// </summary>
		private void readMeasurementsOfMtps()
		{
			if (m_Content.Mtps == null || m_Content.Mtps.Count == 0)
				return;

			var block = m_Blocks[MTP_BLOCK_OFS_KEY];
            ReadBlockHeader(block);

			// The count is re-read from the file so it can be compared with the list already
			// loaded.
			var numMtps = block.Header[NUM_MTPS_KEY];

			// compute command block size
			int cbSize = 4 + 1 + 4 * 8;

			// A mismatch with the loaded list throws because measurements are attached by
			// position.
			if (m_Content.Mtps.Count != numMtps)
			{
                throw new Exception("Inconsistent number of manual tiepoints between file: " + numMtps + " and reader: " + m_Content.Mtps.Count + ". Reload manual tiepoints first.");
			}

			using (var reader = new BinaryReader(File.Open(this.Filename, FileMode.Open, FileAccess.Read, FileShare.Read)))
			{
				var currPos = (long)block.StartAddress + block.Header.Size;
				for (int mtpInd = 0; mtpInd < numMtps; mtpInd++)
				{
					reader.BaseStream.Position = currPos;

					// Record length, used at the end of the loop to reach the next manual tie
					// point.
					var mtpLengthInrecord = reader.ReadUInt32();

					var numChars = reader.ReadInt32();

                    uint numObs = 0;
                    long addrObs = 0;

                    // skip instance data and go to address of measurement structure
                    reader.BaseStream.Position += numChars * 2 + cbSize;

                    // cbSize is 4 + 1 + 32 = 37 bytes after the name, so with 5 name characters
                    // the count/address field sits 4 + 4 + 10 + 37 = 55 bytes into the record.
                    if (m_versionMajor > 7)
                    {
                        var numObsAndAddr = reader.ReadUInt64();
                        addrObs = (long)(numObsAndAddr & 0xFFFFFFFFFFFF);
                        numObs = (uint)(numObsAndAddr >> 48);
                    }
                    else
                    {
                        numObs = reader.ReadUInt32();
                        addrObs = reader.ReadUInt32();
                    }
                    
					// Seeking away to the measurements is harmless for the loop because each point
					// starts again from currPos.
					reader.BaseStream.Position = addrObs;

					m_Content.Mtps[mtpInd].Measurements = new List<UcMeasurement<double>>();
					for (int measInd = 0; measInd < numObs; measInd++)
					{
						var meas = new UcMeasurement<double>();
						meas.View = reader.ReadUInt32();
						meas.Coordinates.X = reader.ReadDouble();
						meas.Coordinates.Y = reader.ReadDouble();
						meas.Residuals.X = reader.ReadSingle();
						meas.Residuals.Y = reader.ReadSingle();
						meas.Id = reader.ReadUInt32();
						meas.Status = reader.ReadByte();

						m_Content.Mtps[mtpInd].Measurements.Add(meas);
					}

					// store current position as start of the next
					currPos += mtpLengthInrecord;
				}
			}
		}

		/// <summary>
		/// Mirrors readMeasurementsOfMtps, using the ground control point block and list.
		/// </summary>
		private void readMeasurementsOfGcps()
		{
			if (m_Content.Gcps == null || m_Content.Gcps.Count == 0)
				return;

			var block = m_Blocks[GCP_BLOCK_OFS_KEY];
            ReadBlockHeader(block);

			// The count from the file header is compared with the list already loaded before any
			// measurements are attached.
			var numGcps = block.Header[NUM_GCPS_KEY];

			// compute command block size
			var cbSize = 4 + 1 + 4 * 8;

			// Measurements are attached by position, so the loaded list must match the file's
			// count exactly.
			if (m_Content.Gcps.Count != numGcps)
			{
                throw new Exception("Inconsistent number of ground control points between file: " + numGcps + " and reader: " + m_Content.Gcps.Count + ". Reload ground control points first.");
			}

			using (var reader = new BinaryReader(File.Open(this.Filename, FileMode.Open, FileAccess.Read, FileShare.Read)))
			{
				var currPos = (long)block.StartAddress + block.Header.Size;
				for (int gcpInd = 0; gcpInd < numGcps; gcpInd++)
				{
					reader.BaseStream.Position = currPos;

					var gcpLengthInrecord = reader.ReadUInt32();

					var numChars = reader.ReadInt32();

                    uint numObs = 0;
                    long addrObs = 0;

                    // skip instance data and go to address of measurement structure
                    reader.BaseStream.Position += numChars * 2 + cbSize;

                    // Same count/address packing as for tie points: 16-bit count above a 48-bit
                    // absolute address in version 8, two uints in version 7.
                    if (m_versionMajor > 7)
                    {
                        var numObsAndAddr = reader.ReadUInt64();
                        addrObs = (long)(numObsAndAddr & 0xFFFFFFFFFFFF);
                        numObs = (uint)(numObsAndAddr >> 48);
                    }
                    else
                    {
                        numObs = reader.ReadUInt32();
                        addrObs = reader.ReadUInt32();
                    }

					// Measurements at the address use the same 33-byte layout as tie point
					// measurements.
					reader.BaseStream.Position = addrObs;

					m_Content.Gcps[gcpInd].Measurements = new List<UcMeasurement<double>>();
					for (int measInd = 0; measInd < numObs; measInd++)
					{
						var meas = new UcMeasurement<double>();
						meas.View = reader.ReadUInt32();
						meas.Coordinates.X = reader.ReadDouble();
						meas.Coordinates.Y = reader.ReadDouble();
						meas.Residuals.X = reader.ReadSingle();
						meas.Residuals.Y = reader.ReadSingle();
						meas.Id = reader.ReadUInt32();
						meas.Status = reader.ReadByte();

						m_Content.Gcps[gcpInd].Measurements.Add(meas);
					}

					// store current position as start of the next
					currPos += gcpLengthInrecord;
				}
			}
		}

		/// <summary>
		/// Keyed by the exact BLOCK_OFS key text from the file header; filled by ReadFileHeader and
		/// looked up by each block reader.
		/// </summary>
		private Dictionary<string, Block> m_Blocks;
		/// <summary>
		/// Built once per reader instance; each block read replaces one part of it, so reading
		/// twice rebuilds lists but keeps the same object.
		/// </summary>
		private UcAtData m_Content;
		/// <summary>
		/// Set by ReadFileHeader and compared against 8 throughout to pick the version 7 or version
		/// 8 record layout.
		/// </summary>
		private uint m_versionMajor;
		private uint m_versionMinor;
	}

}
