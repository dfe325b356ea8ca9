using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.UltraCam.AtTypes.Managed;

namespace Microsoft.UltraCam.Dfa.Managed
{
    /// <summary>
    /// The Dfa reader assumes by default, that rotation angles always are kappa-phi-omega (kpo) rotation sequences - which is the default for
    /// rotation angles in the Microsoft.UltraCam.AtTypes.Managed library.
    /// </summary>
    public class DfaReader
    {
        /// <summary>
        /// DfaReader constructor.
        /// </summary>
        public DfaReader()
        {
            // These lists are created once; Close clears them in place. CameraDefinitions is
            // instead replaced on each Open.
            Header            = new DfaMetaData();
            m_FileStream      = null;
            ShotIdx2ImgNum    = new List<UInt32>();
            UniqueImageIdentifiers    = new List<UniqueImageIdentifier>();
            m_ImgNum2ShotIdx = new Dictionary<UInt32, UInt32>();
            m_IsWrongInterpretedBingoReadBack = false;
            CameraDefinitions = new List<DfaCamera>();
        }


        //=========================================================================================================
        // public proeprties
        //=========================================================================================================

        /// <summary>
        /// Metadata (file header) of the Dfa file.
        /// </summary>
        public DfaMetaData Header { get; private set; }

        /// <summary>
        /// The i-th element of ShotIdx2ImgNum is the unique image Id (ImgNum, which is fixed when first capturing the image)
        /// of the image in the i-th shot (shotIdx) of the Dfa.
        /// </summary>
        public List<UInt32> ShotIdx2ImgNum { get; private set; }

        /// <summary>
        /// To identify an image obtain an image identifier in this list, which is a unique combination of its
        /// unique ID number and camera ID.
        /// Most operations in the DfaReader require such an image identifier to work as input.
        /// The i-th element of ShotIdx2ImagNum corresponds to the i-th element of this list.
        /// </summary>
        public List<UniqueImageIdentifier> UniqueImageIdentifiers { get; private set; }

        /// <summary>
        /// Camera definitions (camIds) read from the Dfa. The cam Id provides access the i-th element of  the list'
        /// </summary>
        public List<DfaCamera> CameraDefinitions { get; private set; }


        //=========================================================================================================
        // public methods
        //=========================================================================================================

        /// <summary>
        /// Closes the reader.
        /// <remarks>
        /// The header information of an opened file are cleared.
        /// </remarks>
        /// </summary>
        public void Close()
        {
            if (m_FileStream != null)
                m_FileStream.Close();
            m_FileStream = null;

            Header.Clear();
            ShotIdx2ImgNum.Clear();
            UniqueImageIdentifiers.Clear();
            m_ImgNum2ShotIdx.Clear();
            CameraDefinitions.Clear();
        }

        /// <summary>
        /// Checks if the reader is opened.
        /// </summary>
        /// <returns>The return value indicated if the Dfa file is opened.</returns>
        public bool IsOpen()
        {
            return (m_FileStream != null);
        }

        /// <summary>
        /// Opens the specified Dfa file and reads the header information.
        /// <remarks>
        /// The file is expected to exist. The Dfa file is opened for reading.
        /// </remarks>
        /// </summary>
        /// <param name="fileName">Fill path and file name of the Dfa file.</param>
        /// <returns>The return value is False if any of the header information could not be read.</returns>
        public bool Open(string fileName)
        {
            m_FileName = fileName;
            // Clears dictionaries left from a previous file; ReadMetaData uses Add, which throws
            // on a repeated key.
            Close();
            // FileShare.ReadWrite lets other handles keep writing the file. A missing file throws
            // here while the reader stays closed.
            m_FileStream = new FileStream(fileName, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite);
            // Encoding.Default decodes every id and text field; numbers are read little-endian by
            // BinaryReader.
            m_Reader     = new BinaryReader(m_FileStream, System.Text.Encoding.Default);
            try
            {
                return ReadMetaData();
            }
            catch
            {
                Close();
                throw;
            }
        }

        /// <summary>
        /// Read all information from the Dfa file.
        /// <remarks>
        /// Uses other ReadAll*() methods internally.<br/>
        /// Hint: Use the "ReadAll" methods (e.g. ReadAllCameraDefinitions) to read complete parts.
        /// </remarks>
        /// </summary>
        /// <param name="dfaData">Data model renewed from the read data of a .dfa.</param>
        /// <param name="imageIdList">List of the image Ids sorted by shot number.
        /// The i-th element of the list/vector is the unique image Id of the image in the i-th shot of the Dfa.</param>
        /// <returns>The return value is False if the function failed.</returns>
        public bool ReadAll(out DfaWriterData dfaData, out IList<UniqueImageIdentifier> imageIdList)
        {
            // dfaData is never null on return; imageIdList stays null unless the whole read
            // succeeds.
            dfaData = new DfaWriterData();
            imageIdList = null;

            if (!IsOpen())
                return false;

            List<UniqueImageIdentifier> listImageIdentifiers;
            if (!GetUniqueImageIdentifiers(out listImageIdentifiers))
                return false;
            //If fails the DfaWriterData most miss informations about camera interior orientation,factors etc.
            List<DfaCamera> camDef;
            if (!ReadAllCameras(out camDef))
                return false;

            // Residual and skip sections are optional and become empty collections; cameras, GCPs,
            // images, MTPs and tie points fail the call.
            List<DfaGcpResidual> gcpResiduals;
            if (!ReadAllGcpResiduals(out gcpResiduals))
                gcpResiduals = new List<DfaGcpResidual>();

            List<UcGroundControlPoint<double, double>> gcps;
            if (!ReadAllGcps(out gcps))
                return false;

            List<DfaGpsImuResidual> gpsImuResiduals;
            if (!ReadAllGpsImuResiduals(out gpsImuResiduals))
                gpsImuResiduals = new List<DfaGpsImuResidual>();

            List<DfaImage> images;
            if (!ReadAllImages(out images))
                return false;

            List<UcManualTiePoint<double, double>> mtps;
            if (!ReadAllMtps(out mtps))
                return false;

            List<UcTiePoint<double, double>> tiePoints;
            if (!ReadAllTiePoints(out tiePoints))
                return false;

            // The out type selects the overload: uint keys for automatic, string keys for manual
            // skipped measurements.
            Dictionary<uint, DfaSkipData> skippedObservationsAuto;
            if (!ReadSkippedMeasurements(out skippedObservationsAuto))
                skippedObservationsAuto = new Dictionary<uint, DfaSkipData>();

            Dictionary<string, DfaSkipData> skippedObservationsManual;
            if (!ReadSkippedMeasurements(out skippedObservationsManual))
                skippedObservationsManual = new Dictionary<string, DfaSkipData>();

            // convert & copy all to Dfa data model
            dfaData.Description      = Header.Description;
            dfaData.Offset           = Header.GlobalOffset;
            dfaData.Producer         = Header.Producer;
            dfaData.ProjectedCsType  = Header.ProjectedCSTypeGeoKeyEPSG;
            dfaData.CamDefs          = camDef;
            dfaData.Gcps             = gcps;
            dfaData.Mtps             = mtps;
            dfaData.Residuals        = new DfaWriterResiduals();
            dfaData.Residuals.GcpResiduals = gcpResiduals;
            dfaData.Residuals.GpsImuResiduals = gpsImuResiduals;
            dfaData.Residuals.MaxGcpResidual = new UcPoint3D<double>(Header.MaxGcpResiduals.X,
                                                                     Header.MaxGcpResiduals.Y,
                                                                     Header.MaxGcpResiduals.Z);
            dfaData.Residuals.MaxGpsImuResidual = new UcPoint3D<double>(Header.MaxGpsImuResiduals.X,
                                                                        Header.MaxGpsImuResiduals.Y,
                                                                        Header.MaxGpsImuResiduals.Z);
            dfaData.Shots            = images;
            dfaData.SkipData         = new DfaWriterSkipData();
            dfaData.SkipData.SkipAutoMeasurements = new List<DfaSkipAutoMeasurement>();
            foreach (KeyValuePair<UInt32, DfaSkipData> entry in skippedObservationsAuto)
            {
                DfaSkipAutoMeasurement newSkipMeasurement = new DfaSkipAutoMeasurement();
                newSkipMeasurement.Id                     = (Int32)entry.Key;
                newSkipMeasurement.Error                  = entry.Value.Error;
                newSkipMeasurement.ImageId                = entry.Value.ImageId;
                dfaData.SkipData.SkipAutoMeasurements.Add(newSkipMeasurement);
            }
            dfaData.SkipData.SkipManualMeasurements = new List<DfaSkipManualMeasurement>();
            foreach (KeyValuePair<string, DfaSkipData> entry in skippedObservationsManual)
            {
                DfaSkipManualMeasurement newSkipMeasurement = new DfaSkipManualMeasurement();
                newSkipMeasurement.Id = entry.Key;
                newSkipMeasurement.Error = entry.Value.Error;
                newSkipMeasurement.ImageId = entry.Value.ImageId;
                dfaData.SkipData.SkipManualMeasurements.Add(newSkipMeasurement);
            }
            dfaData.Tps              = tiePoints;
            imageIdList              = listImageIdentifiers;

            return true;
        }

        /// <summary>
        /// Read all tie points from the Dfa file.
        /// <remarks>
        /// Read all tiepoints including measurements from Dfa.
        /// </remarks>
        /// </summary>
        /// <param name="tiePoints">List of all Dfa tie points including measurements.</param>
        /// <returns>The return value is False if the function failed.</returns>
        public bool ReadAllTiePoints(out List<UcTiePoint<double, double>> tiePoints)
        {
            tiePoints = null;

            if (!GotoTiepointStart())
                return false;
            tiePoints = new List<UcTiePoint<double, double>>();

            for (int i = 0; i < Header.NumberOfTiepoints; i++)
            {
                UcTiePoint<double, double> actualTiePoint = new UcTiePoint<double, double>(0, null, null);
                actualTiePoint.Id = m_Reader.ReadUInt32();
                m_Reader.ReadBytes(m_TiePointIdSize - 4); // skips the rest of the id up to the world point

                // ReadWorldPointFromStream jumps to the measurement data, so the record end is
                // restored from here. With a 23-byte slot, records are 68 bytes apart.
                long currentPos = m_Reader.BaseStream.Position; // regain pos; 45 Bytes, world point, 45 = 3*8 + 3*4 + 1 + 4 + 4

                ReadWorldPointFromStream(actualTiePoint,true);

                tiePoints.Add(actualTiePoint);

                m_Reader.BaseStream.Position = currentPos + 45;
            }

            return true;
        }


        /// <summary>
        /// Read all images from the Dfa file.
        /// <remarks>
        /// Read all images including measurements form Dfa.
        /// </remarks>
        /// </summary>
        /// <param name="images">List of all images including measurements from Dfa.</param>
        /// <returns>The return value is False if the function failed.</returns>
        public bool ReadAllImages(out List<DfaImage> images)
        {
            images = null;

            if (!GotoImageStart())
                return false;
            images = new List<DfaImage>();

            for (int i = 0; i < Header.NumberOfImages; i++)
            {
                DfaImage actualImage = new DfaImage();
                actualImage.Id = m_Reader.ReadUInt32();

                ReadImageDetails(actualImage);

                images.Add(actualImage);
                // Assumes ReadImageDetails consumed the rest of the 3D shot record exactly; the 2D
                // measurement records follow it.
                m_Reader.BaseStream.Position += actualImage.NumberOfMeasurements * Header.ImageDictionary["@SHOTs_2D_INSTANCE_SIZE"];
            }

            return true;
        }


        /// <summary>
        /// Read all Gcp residuals from the Dfa file.
        /// </summary>
        /// <param name="residuals">List of all Dfa Gcp residuals.</param>
        /// <returns>The return value is False if the function failed.</returns>
        public bool ReadAllGcpResiduals(out List<DfaGcpResidual> residuals)
        {
            residuals = null;

            if (!GotoGcpResidualStart())
                return false;
            residuals = new List<DfaGcpResidual>();

            // Records are read back to back as id slot + 3 doubles + 1 byte.
            for (int i = 0; i < Header.NumberOfGcpResiduals; i++)
            {
                DfaGcpResidual actualResidual = new DfaGcpResidual();

                // first read tiepoint
                int idCount = (int)m_Reader.ReadUInt32();
                // The id slot holds a uint length, then that many bytes, then padding. With a
                // 23-byte slot and a 3-byte name, 4+3 bytes are read and 16 skipped.
                actualResidual.Id = System.Text.Encoding.Default.GetString(m_Reader.ReadBytes(idCount));
                m_Reader.BaseStream.Position += m_TiePointIdSize - 4 - idCount;

                // now read actual residual
                actualResidual.XYZ.X = m_Reader.ReadDouble();
                actualResidual.XYZ.Y = m_Reader.ReadDouble();
                actualResidual.XYZ.Z = m_Reader.ReadDouble();
                actualResidual.Quality = m_Reader.ReadByte();

                residuals.Add(actualResidual);
            }

            return true;
        }


        /// <summary>
        /// Read all GPS/IMU residuals from the Dfa file.
        /// </summary>
        /// <param name="residuals">List of all Dfa GPS/IMU residuals.</param>
        /// <returns>The return value is False if the function failed.</returns>
        public bool ReadAllGpsImuResiduals(out List<DfaGpsImuResidual> residuals)
        {
            residuals = null;

            if (!GotoGpsImuResidualStart())
                return false;
            residuals = new List<DfaGpsImuResidual>();

            // Records are read back to back at 4 + 6*8 = 52 bytes.
            for (int i = 0; i < Header.NumberOfGpsImuResiduals; i++)
            {
                DfaGpsImuResidual actualResidual = new DfaGpsImuResidual();

                // first read image id
                actualResidual.Id = m_Reader.ReadUInt32();

                // now read actual residual
                actualResidual.XYZ.X = m_Reader.ReadDouble();
                actualResidual.XYZ.Y = m_Reader.ReadDouble();
                actualResidual.XYZ.Z = m_Reader.ReadDouble();
                actualResidual.Omega = m_Reader.ReadDouble();
                actualResidual.Phi  = m_Reader.ReadDouble();
                actualResidual.Kappa = m_Reader.ReadDouble();

                residuals.Add(actualResidual);
            }

            return true;
        }


        /// <summary>
        /// Read all skipped measurements from the Dfa file (not manual tie points).
        /// </summary>
        /// <param name="skippedPoints">List of all automatic skipped measurements.</param>
        /// <returns>The return value is False if the function failed.</returns>
        public bool ReadSkippedMeasurements(out Dictionary<UInt32, DfaSkipData> skippedPoints)
        {
            skippedPoints = null;

            if (!GotoSkipStart())
                return false;
            skippedPoints = new Dictionary<UInt32, DfaSkipData>();

            for (int i = 0; i < Header.NumberOfAutoSkipped; i++)
            {
                // Records are read back to back at 4 + 4 + 8 = 16 bytes.
                UInt32 tiepointID = m_Reader.ReadUInt32(); // automatic tiepoints only have uints as IDs

                DfaSkipData skippedMeasurement = new DfaSkipData();
                skippedMeasurement.ImageId = m_Reader.ReadUInt32();
                skippedMeasurement.Error   = m_Reader.ReadDouble();
                skippedPoints.Add(tiepointID, skippedMeasurement);
            }

            return true;
        }


        /// <summary>
        /// Read all skipped manual measurements from the Dfa file (not automatic tie points).
        /// </summary>
        /// <param name="skippedPoints">List of all manual skipped measurements.</param>
        /// <returns>The return value is False if the function failed.</returns>
        public bool ReadSkippedMeasurements(out Dictionary<string, DfaSkipData> skippedPoints)
        {
            skippedPoints = null;

            if (!GotoSkipStart())
                return false;

            // skip automatic tie points
            m_Reader.BaseStream.Position += Header.SkipDictionary["@SKIP_NUM_AUTO_TP"]*Header.SkipDictionary["@SKIP_AUTO_INSTANCE_SIZE"];
            skippedPoints = new Dictionary<string, DfaSkipData>();

            for (int i = 0; i < Header.NumberOfManSkipped; i++)
            {
                // first read tiepoint
                int idCount = (int)m_Reader.ReadUInt32();
                String tiepointID = System.Text.Encoding.Default.GetString(m_Reader.ReadBytes(idCount));
                m_Reader.BaseStream.Position += m_TiePointIdSize - 4 - idCount;

                DfaSkipData skippedMeasurement = new DfaSkipData();
                skippedMeasurement.ImageId = m_Reader.ReadUInt32();
                skippedMeasurement.Error   = m_Reader.ReadDouble();
                skippedPoints.Add(tiepointID, skippedMeasurement);
            }

            return true;
        }


        /// <summary>
        /// Read tie point from the Dfa file.
        /// </summary>
        /// <param name="id">The Dfa tie point id to be read.</param>
        /// <param name="tiePoint">The Dfa tie point read from the Dfa.</param>
        /// <returns>The return value is False if the function failed.</returns>
        public bool ReadTiePoint(UInt32 id, out UcTiePoint<double, double> tiePoint)
        {
            return ReadTiePoint(id, out tiePoint, true);
        }


        /// <summary>
        /// Read all manual tie points from the Dfa file.
        /// </summary>
        /// <param name="mtps">List of manual tie points to be read.</param>
        /// <returns>The return value is False if the function failed.</returns>
        public bool ReadAllMtps(out List<UcManualTiePoint<double, double>> mtps)
        {
            mtps = null;

            if (!GotoMtpStart())
                return false;
            mtps = new List<UcManualTiePoint<double, double>>();

            // Each record is reloaded from currentPos, because reading the world point leaves the
            // stream at the measurement data.
            long currentPos = m_Reader.BaseStream.Position;
            for (int i = 0; i < Header.NumberOfMtps; i++)
            {
                m_Reader.BaseStream.Position = currentPos;
                // first read tiepoint
                UcManualTiePoint<double, double> actualMtp = new UcManualTiePoint<double, double>("", null, null);
                int idCount = (int)m_Reader.ReadUInt32();
                String tiepointID = System.Text.Encoding.Default.GetString(m_Reader.ReadBytes(idCount));
                m_Reader.BaseStream.Position += m_TiePointIdSize - 4 - idCount;
                currentPos = m_Reader.BaseStream.Position + 45; // 45 Bytes, world point, 45 = 3*8 + 3*4 + 1 + 4 + 4

                // now read actual tp
                actualMtp.Name = tiepointID;

                ReadWorldPointFromStream(actualMtp,true);

                mtps.Add(actualMtp);
            }

            return true;
        }

        /// <summary>
        /// Read distinct (tie point) manual tie point from the Dfa file.
        /// </summary>
        /// <param name="id">The tie point identifier to be read.</param>
        /// <param name="mtp">The manual tie point read from the Dfa.</param>
        /// <returns>The return value is False if the function failed.</returns>
        public bool ReadMtp(string id, out UcManualTiePoint<double, double> mtp)
        {
            mtp = null;

            List<UcManualTiePoint<double, double>> mtps = null;
            if (!ReadAllMtps(out mtps))
                return false;

            // Linear search over all MTPs read from the file; the first ordinal, case-sensitive
            // name match wins.
            foreach (UcManualTiePoint<double, double> currentMtp in mtps)
                if (currentMtp.Name == id)
                {
                    mtp = currentMtp;
                    return true;
                }

            return false;
        }


        /// <summary>
        /// Read all ground control points from the Dfa file.
        /// </summary>
        /// <param name="gcps">List of the GCPs read from the Dfa.</param>
        /// <returns>The return value is False if the function failed.</returns>
        public bool ReadAllGcps(out List<UcGroundControlPoint<double, double>> gcps)
        {
            gcps = null;

            if (!GotoGcpStart())
                return false;
            gcps = new List<UcGroundControlPoint<double, double>>();


            long currentPos = m_Reader.BaseStream.Position;
            for (int i = 0; i < Header.NumberOfGcps; i++)
            {
                m_Reader.BaseStream.Position = currentPos;
                // first read tiepoint
                UcGroundControlPoint<double, double> actualGcp = new UcGroundControlPoint<double, double>("", null, 0, null, null, null);
                int idCount = (int)m_Reader.ReadUInt32();
                String tiepointID = System.Text.Encoding.Default.GetString(m_Reader.ReadBytes(idCount));
                m_Reader.BaseStream.Position += m_TiePointIdSize - 4 - idCount;
                currentPos = m_Reader.BaseStream.Position + 45; // 45 Bytes, world point, 45 = 3*8 + 3*4 + 1 + 4 + 4

                // now read actual gcp
                actualGcp.Name                = tiepointID;
                actualGcp.Coordinates.X       = m_Reader.ReadDouble();
                actualGcp.Coordinates.Y       = m_Reader.ReadDouble();
                actualGcp.Coordinates.Z       = m_Reader.ReadDouble();
                actualGcp.Uncertainties.X     = m_Reader.ReadSingle();
                actualGcp.Uncertainties.Y     = m_Reader.ReadSingle();
                actualGcp.Uncertainties.Z     = m_Reader.ReadSingle();
                actualGcp.Usage               = m_Reader.ReadByte();
                UInt32 numberOfMeasurements   = m_Reader.ReadUInt32(); // Number of measurements
                UInt32 origMeasurementsOffset = m_Reader.ReadUInt32(); // Measurements offset
                // The measurement offset is an absolute file position.
                m_Reader.BaseStream.Position  = origMeasurementsOffset;

                ReadMeasurementsFromStream(actualGcp.Measurements, numberOfMeasurements);

                gcps.Add(actualGcp);
            }

            return true;
        }

        /// <summary>
        /// Read distinct (tie point) ground control point from the Dfa file.
        /// </summary>
        /// <param name="id">The (tie point) identifier of the GCP to be read.</param>
        /// <param name="gcp">The ground control point read from the Dfa.</param>
        /// <returns>The return value is False if the function failed.</returns>
        public bool ReadGcp(string id, out UcGroundControlPoint<double, double> gcp)
        {
            gcp = null;

            List<UcGroundControlPoint<double, double>> gcps = null;
            if (!ReadAllGcps(out gcps))
                return false;

            // Same as ReadMtp: full read, first exact name match.
            foreach (UcGroundControlPoint<double, double> currentGcp in gcps)
                if (currentGcp.Name == id)
                {
                    gcp = currentGcp;
                    return true;
                }

            return false;
        }


        /// <summary>
        /// Read an image from the Dfa file.
        /// Both tie point measurements and rotation angles are always kpo sequences.
        /// </summary>
        /// <param name="id">The identifier of the image to be read from Dfa.</param>
        /// <param name="image">The image read from the Dfa.</param>
        /// <returns>The return value is False if the function failed.</returns>
        public bool ReadImage(UniqueImageIdentifier id, out DfaImage image)
        {
            List<UcMeasurement<double>> unused;
            return ReadImage(id, out image, out unused, false);
        }


        /// <summary>
        /// Read an image, it's the measurements respectively, from the Dfa file.
        /// Both tie point measurements and rotation angles are always kpo sequences.
        /// The UltraCamXp specific rotation, which is used internally, differs here from the standard rotations.
        /// </summary>
        /// <param name="id">The identifier of the image to be read from Dfa.</param>
        /// <param name="image">The image read from the Dfa.</param>
        /// <param name="measurements">The tie point measurements read from Dfa.</param>
        /// <returns>The return value is True if the function succeeded.</returns>
        /// <remarks>
        /// Calling this function repetitively might take time because it is searching for the right position
        /// in the Dfa stream every time it is called.<br/>
        /// It is faster to read the entire set of shots using the ReadAllImages function and iterate over
        /// the array.<br/>
        /// </remarks>
        public bool ReadImage(UniqueImageIdentifier id, out DfaImage image, out List<UcMeasurement<double>> measurements)
        {
            return ReadImage(id, out image, out measurements, true);
        }


       /// <summary>
        /// The UltraCamXp specific rotation, which is used internally, differs here from the standard rotations.
        /// </summary>
        /// <param name="id">The identifier of the image to be read from Dfa.</param>
        /// <param name="image">The image read from the Dfa.</param>
        /// <param name="measurements">The tie point measurements read from Dfa.</param>
        /// <param name="loadMeasurements">Indicates whether the measurements are read.</param>
        /// <returns>The return value is True if the function succeeded.</returns>
        public bool ReadImage(UniqueImageIdentifier id, out DfaImage image, out List<UcMeasurement<double>> measurements, bool loadMeasurements)
        {
            image = null;
            measurements = null;

            if (!GotoImageStart())
                return false;
            image = new DfaImage();
            measurements = new List<UcMeasurement<double>>();

            UInt32 sizeShot3DInstance = Header.ImageDictionary["@SHOTs_3D_INSTANCE_SIZE"];
            UInt32 sizeShot2DInstance = Header.ImageDictionary["@SHOTs_2D_INSTANCE_SIZE"];
            UInt32 numberOfMeasurementsOffset = Header.ImageDictionary["@SHOTs_NUM_MEAS_OFS"];
            // Distance from the measurement-count field to the end of the 3D record; 3D size 120
            // and count offset 52 give 68.
            UInt32 offset2D3DInstanceEnd = sizeShot3DInstance - numberOfMeasurementsOffset;

            for (int i = 0; i < Header.NumberOfImages; i++)
            {
                UInt32 imageNumberFromDfa = m_Reader.ReadUInt32();
                // The same image number can occur for several cameras. A number match with the
                // wrong camera rewinds and keeps scanning.
                if (imageNumberFromDfa == id.Number)
                {
                    // image found
                    image.Id = imageNumberFromDfa;

                    // read details; the return value indicates how many bytes were read
                    long readBytes       = ReadImageDetails(image);

                    if (image.CameraId == id.Camera)
                    {
                        if (loadMeasurements)
                        {
                            List <UInt32> measurementStartPositions = new List<UInt32>();

                            // Each 2D entry is read as 8 bytes: a skipped uint, then the absolute
                            // position of the measurement.
                            for (int k = 0; k < image.NumberOfMeasurements; ++k)
                            {
                                m_Reader.BaseStream.Position += 0x4;
                                measurementStartPositions.Add(m_Reader.ReadUInt32());
                            }

                            // Positions are collected first, because seeking to a measurement
                            // moves the stream off the 2D list.
                            foreach (UInt32 readPosition in measurementStartPositions)
                            {
                                m_Reader.BaseStream.Position = readPosition;
                                UcMeasurement<double> measurement = new UcMeasurement<double>(null,0,0,null);

                                // Below version 4 the stored view is skipped, and the view becomes
                                // the shot index of this image from m_ImgNum2ShotIdx.
                                if (Header.FileVersion < 4)            // the ancient bingo-x86 directX intefrace measurements readback-hole-ing
                                {
                                    m_Reader.BaseStream.Position += 4; // apparently in older Dfas the view is still a shotIdx
                                    measurement.View = m_ImgNum2ShotIdx[imageNumberFromDfa];
                                }
                                else
                                {
                                    measurement.View = m_Reader.ReadUInt32();
                                }
                                measurement.Coordinates.X = m_Reader.ReadDouble();
                                measurement.Coordinates.Y = m_Reader.ReadDouble();

                                //  this is how measurement residuals were read in bingo-x86 when the view equals the image shotIdx number
                                if (Header.FileVersion <= 2)           // not sure: fileVersion 3 is bingoV4 .. BingoV9 probably true for V3 also
                                    m_Reader.ReadByte();
                                else
                                {
                                    measurement.Residuals.X = m_Reader.ReadSingle();
                                    measurement.Residuals.Y = m_Reader.ReadSingle();
                                    measurement.Id = m_Reader.ReadUInt32();
                                }
                                measurements.Add(measurement);
                            }
                        }
                        return true;
                    }

                    // if camera is wrong, regain pos
                    m_Reader.BaseStream.Position -= readBytes;
                }

                // On the last image, the skip is not done before giving up.
                if (i == Header.NumberOfImages - 1u)
                    return false;

                // The image number is already read, so this lands on the count field. Example:
                // count at 52, 3D size 120, 2D size 8, 3 measurements gives +48, read 4, then
                // +64+24, which ends 144 bytes after the record start.
                m_Reader.BaseStream.Position += numberOfMeasurementsOffset - 4u;
                uint noOfMeasurements = m_Reader.ReadUInt32();
                m_Reader.BaseStream.Position += offset2D3DInstanceEnd - 4u + noOfMeasurements * sizeShot2DInstance;
            }
            // no measurements found
            return false;
        }


        /// <summary>
        /// Read all camera definitions from the Dfa file.
        /// </summary>
        /// <param name="cameras">List of the cameras read from the Dfa.</param>
        /// <returns>The return value is False if the function failed.</returns>
        public bool ReadAllCameras(out List<DfaCamera> cameras)
        {
            cameras = null;

            if (!GotoCameraStart())
                return false;
            cameras = new List<DfaCamera>();

            for (UInt32 i = 0; i < Header.NumberOfCameras; i++)
            {
                DfaCamera actualCamera = new DfaCamera();
                actualCamera.Id                 = m_Reader.ReadUInt32();
                actualCamera.SensorWidth        = m_Reader.ReadDouble();
                actualCamera.SensorHeight       = m_Reader.ReadDouble();
                actualCamera.PixelSizeX         = m_Reader.ReadDouble();
                actualCamera.PixelSizeY         = m_Reader.ReadDouble();
                actualCamera.FocalLength        = m_Reader.ReadDouble();         // in mm
                actualCamera.PrincipalPointX    = m_Reader.ReadDouble();
                actualCamera.PrincipalPointY    = m_Reader.ReadDouble();

                // Version 4 and later add the camera type and a length-prefixed type name.
                if (Header.FileVersion >= 4)
                {
                    actualCamera.Type           = m_Reader.ReadInt32();
                    int numberOfTypeChars       = (int)m_Reader.ReadUInt32();
                    actualCamera.TypeName = System.Text.Encoding.Default.GetString(m_Reader.ReadBytes(numberOfTypeChars));
                }

                cameras.Add(actualCamera);
            }

            return true;
        }


        /// <summary>
        /// Read camera definition from the Dfa file.
        /// </summary>
        /// <param name="id">Camera identifier.</param>
        /// <param name="camera">The camera read from the Dfa.</param>
        /// <returns>The return value is False if the function failed.</returns>
        public bool ReadCamera(UInt32 id, out DfaCamera camera)
        {
            // Searches only the definitions cached at Open; the file is not read.
            camera = null;

            foreach (DfaCamera currentCamera in CameraDefinitions)
            {
                if (currentCamera.Id == id)
                {
                    camera = currentCamera;
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Read tie point identifiers from the .dfa.
        /// </summary>
        /// <param name="ids">The tie point ids read out of the Dfa.</param>
        /// <returns>The return value is False if the function failed.</returns>
        public bool GetTiepointIds(out List<UInt32> ids)
        {
            ids = null;

            if (!GotoTiepointStart())
                return false;
            ids = new List<UInt32>();

            for (int i = 0; i < Header.NumberOfTiepoints; i++)
            {
                ids.Add(m_Reader.ReadUInt32());
                m_Reader.ReadBytes(m_TiePointIdSize - 4);
                m_Reader.BaseStream.Position += 45; // done reading the world point
            }

            return true;
        }

        /// <summary>
        /// Read manual tie point identifiers from the .dfa.
        /// </summary>
        /// <param name="ids">The identifiers of the manual tie points.</param>
        /// <returns>The return value is False if the function failed.</returns>
        public bool GetMtpIds(out List<string> ids)
        {
            ids = null;

            if (!GotoMtpStart())
                return false;
            ids = new List<string>();

            for (int i = 0; i < Header.NumberOfMtps; i++)
            {
                // first read tiepoint
                int idCount = (int)m_Reader.ReadUInt32();
                ids.Add(System.Text.Encoding.Default.GetString(m_Reader.ReadBytes(idCount)));
                m_Reader.BaseStream.Position += m_TiePointIdSize - 4 - idCount;

                m_Reader.BaseStream.Position += 45; // done reading the world point
            }

            return true;
        }

        /// <summary>
        /// Read all Ground Control Point identifiers from the .dfa file.
        /// </summary>
        /// <param name="ids">The identifiers of the Ground Control Points.</param>
        /// <returns>The return value is False if the function failed.</returns>
        public bool GetGcpIds(out List<string> ids)
        {
            ids = null;

            if (!GotoGcpStart())
                return false;
            ids = new List<string>();

            for (int i = 0; i < Header.NumberOfGcps; i++)
            {
                // first read tiepoint
                int idCount = (int)m_Reader.ReadUInt32();
                ids.Add(System.Text.Encoding.Default.GetString(m_Reader.ReadBytes(idCount)));
                m_Reader.BaseStream.Position += m_TiePointIdSize - 4 - idCount;

                m_Reader.BaseStream.Position += 45; // done reading the world point
            }

            return true;
        }


        /// <summary>
        /// Read image identifiers, that are the <see cref="UniqueImageIdentifier.Number"/>s from the .dfa.
        /// </summary>
        /// <remarks>
        /// All identifiers are read independently on opening a .dfa file.
        /// Imagine shot at the same time with multiple cameras, all shots are assigned to unique identifiers, while all shot numbers are equal.
        /// The order by shot number is preserved.
        /// </remarks>
        /// <param name="ids">The unique image identifiers read out of the Dfa.</param>
        /// <returns>The return value is False if the function failed.</returns>
        public bool GetImageIds(out List<uint> ids)
        {
            // Copies the list cached at Open so callers cannot alter the reader's state; never
            // returns false.
            ids = new List<uint>(ShotIdx2ImgNum);
            return true;
        }


        /// <summary>
        /// The i-th element of the returned list/vector is the unique image Id of the image in the i-th shot of the Dfa.
        /// </summary>
        /// <remarks>
        /// All identifiers are read independently on opening a .dfa file.
        /// Imagine shot at the same time with multiple cameras, all shots are assigned to unique identifiers, while all shot numbers are equal.
        /// The order by shot number is preserved.
        /// </remarks>
        /// <param name="uniqueIdentifiers">
        /// The unique image identifiers (image number and camera) read out of the Dfa.
        /// </param>
        /// <returns>The return value is False if the function failed.</returns>
        public bool GetUniqueImageIdentifiers(out List<UniqueImageIdentifier> uniqueIdentifiers)
        {
            // Copy of the identifiers cached at Open; never returns false.
            uniqueIdentifiers = new List<UniqueImageIdentifier>(UniqueImageIdentifiers);
            return true;
        }


        /// <summary>
        /// Read camera identifiers from the .dfa.
        /// </summary>
        /// <param name="ids">The identifiers of the cameras.</param>
        /// <returns>The return value is False if the function failed.</returns>
        public bool GetCameraIds(out List<uint> ids)
        {
            ids = null;

            if (!GotoCameraStart())
                return false;
            ids = new List<UInt32>();

            for (int i = 0; i < Header.NumberOfCameras; i++)
            {
                ids.Add(m_Reader.ReadUInt32());
                // Version 4 and later: 7 doubles and the int type, then a length-prefixed type
                // name. Older records have 7 doubles (56 bytes) after the id.
                if (Header.FileVersion >= 4)
                {
                    // skip rest of camera struct & camera type name
                    m_Reader.BaseStream.Position += 7 * 8 + 4; // 7 doubles and 1 int
                    uint numberOfTypeChars = m_Reader.ReadUInt32();
                    m_Reader.BaseStream.Position += numberOfTypeChars;
                }
                else
                {
                    m_Reader.BaseStream.Position += 56;
                }
            }

            return true;
        }


        /// <summary>
        /// Read a GCP residuals.
        /// </summary>
        /// <param name="id">The identifier of the GCP residual.</param>
        /// <param name="residual">The Dfa gcp residual.</param>
        /// <returns>The return value is False if the function failed.</returns>
        /// <remarks>
        /// The identifier is the tie points identifier of the ground control point.
        /// </remarks>
        public bool ReadGcpResidual(string id, out DfaGcpResidual residual)
        {
            residual = null;

            if (!GotoGcpResidualStart())
                return false;
            residual = new DfaGcpResidual();

            for (int i = 0; i < Header.NumberOfGcpResiduals; i++)
            {
                // first read tiepoint
                int idCount = (int)m_Reader.ReadUInt32();
                string resIdString = System.Text.Encoding.Default.GetString(m_Reader.ReadBytes(idCount));
                m_Reader.BaseStream.Position += m_TiePointIdSize - 4 - idCount;

                // now read actual residual
                if (resIdString == id)
                {
                    residual.Id            = resIdString;
                    residual.XYZ.X      = m_Reader.ReadDouble();
                    residual.XYZ.Y      = m_Reader.ReadDouble();
                    residual.XYZ.Z      = m_Reader.ReadDouble();
                    residual.Quality = m_Reader.ReadByte();

                    return true;
                }

                // skip the rest of residual
                m_Reader.BaseStream.Position += Header.ResidualDictionary["@RESI_GCP_INSTANCE_SIZE"] - m_TiePointIdSize;
            }

            return false;
        }


        /// <summary>
        /// Read the GPS/IMU residuals of a Dfa.
        /// </summary>
        /// <param name="id">The identifier of the shot in the Dfa.</param>
        /// <param name="residual">The Dfa GPS/IMU residual.</param>
        /// <returns>The return value is False if the function failed.</returns>
        /// <remarks>
        /// The identifier is the shot identifier with a GPS/IMU pose.
        /// </remarks>
        public bool ReadGpsImuResidual(UInt32 id, out DfaGpsImuResidual residual)
        {
            residual = null;

            if (!GotoGpsImuResidualStart())
                return false;
            residual = new DfaGpsImuResidual();

            for (int i = 0; i < Header.NumberOfGpsImuResiduals; i++)
            {
                // first read tiepoint
                UInt32 idGet = m_Reader.ReadUInt32();

                // now read actual residual
                if (idGet == id)
                {
                    residual.Id      = idGet;
                    residual.XYZ.X   = m_Reader.ReadDouble();
                    residual.XYZ.Y   = m_Reader.ReadDouble();
                    residual.XYZ.Z   = m_Reader.ReadDouble();
                    residual.Omega   = m_Reader.ReadDouble();
                    residual.Phi     = m_Reader.ReadDouble();
                    residual.Kappa   = m_Reader.ReadDouble();

                    return true;
                }

                // skip the rest of residual
                m_Reader.BaseStream.Position += Header.ResidualDictionary["@RESI_GPSIMU_INSTANCE_SIZE"] - 4;
            }

            return false;
        }

        //=========================================================================================================
        // private functions
        //=========================================================================================================
        private bool ReadMetaData()
        {
            // read file blocks desriptions - global offset
            UInt32 blockStart       = m_Reader.ReadUInt32();
            UInt32 numOfGlobalBlocks = m_Reader.ReadUInt32();
            for (UInt32 i = 0; i < numOfGlobalBlocks; i++)
            {
                int  descriptionSize          = m_Reader.ReadInt32();
                String description            = System.Text.Encoding.Default.GetString(m_Reader.ReadBytes(descriptionSize));
                Header.BlockDictionary.Add(description, m_Reader.ReadUInt32());
            }
            Header.FileSignature = Header.BlockDictionary["@FILE_SIGNATURE"];
            Header.FileVersion   = Header.BlockDictionary["@FILE_VERSION"];
            // Width of the fixed id slot in every point and residual record: 16 bytes for version
            // 1, otherwise 23. All record walking depends on it.
            if (Header.FileVersion == 1)
                m_TiePointIdSize = 16;
            else
                m_TiePointIdSize = 23;

            // read file block desriptions - meta
            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_META_BLOCK_OFS"];
            blockStart                   = m_Reader.ReadUInt32();
            numOfGlobalBlocks            = m_Reader.ReadUInt32();          // not actually used
            for (UInt32 i = 0; i < numOfGlobalBlocks; i++)
            {
                int  descriptionSize          = m_Reader.ReadInt32();
                String description            = System.Text.Encoding.Default.GetString(m_Reader.ReadBytes(descriptionSize));
                // Meta entries go into the same BlockDictionary, so a name repeated from the
                // global table throws ArgumentException.
                Header.BlockDictionary.Add(description, m_Reader.ReadUInt32());
            }

            // blockStart is relative to the block's own offset.
            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_META_BLOCK_OFS"] + blockStart;

            // default values if info not provided or wrongly provided
            UInt32 metaDataSize;
            if (!Header.BlockDictionary.TryGetValue("@META_NUM_BYTES", out metaDataSize))
                metaDataSize = 24;

            // only available if Header.FileVersion >= 7
            UInt32 coordinateSystemGeoKey;
            if (Header.BlockDictionary.TryGetValue("@META_COORD_SYSTEM", out coordinateSystemGeoKey))
            {
                // Keys above Int32.MaxValue are ignored, and the EPSG key stays 0.
                if( coordinateSystemGeoKey <= Int32.MaxValue)
                    Header.ProjectedCSTypeGeoKeyEPSG = (Int32)coordinateSystemGeoKey;               
            }

            // read offsets; actual signature (2.3.X) drives other versions backwards
            if (metaDataSize >= 24)
            {
                Header.GlobalOffset.X        = m_Reader.ReadDouble();
                Header.GlobalOffset.Y        = m_Reader.ReadDouble();
                Header.GlobalOffset.Z        = m_Reader.ReadDouble();

                if (metaDataSize > 24)
                {
                    int producerLength       = (int)m_Reader.ReadUInt32();                                      // producer
                    Header.Producer          = System.Text.Encoding.Default.GetString(m_Reader.ReadBytes(producerLength));
                    // A description is read only if bytes remain after the offsets, the producer
                    // length and the producer. Size 40 with an 8-byte producer leaves 40 > 36, so
                    // it is read.
                    if (metaDataSize > 24 + producerLength + 4)
                    {
                        int descriptionLength = (int)m_Reader.ReadUInt32();                                     // description
                        Header.Description    = System.Text.Encoding.Default.GetString(m_Reader.ReadBytes(descriptionLength));
                    }
                }
            }

            // skip rest of meta block

            // read file block desriptions - Tiepoints
            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_TP_BLOCK_OFS"];
            blockStart                   = m_Reader.ReadUInt32();
            numOfGlobalBlocks            = m_Reader.ReadUInt32();          // not actually used
            for (UInt32 i = 0; i < numOfGlobalBlocks; i++)
            {
                int  descriptionSize          = m_Reader.ReadInt32();
                String description            = System.Text.Encoding.Default.GetString(m_Reader.ReadBytes(descriptionSize));
                Header.TiePointDictionary.Add(description, m_Reader.ReadUInt32());
            }
            Header.NumberOfTiepoints = Header.TiePointDictionary["@TPs_NUM_TPS"];

            // skip rest of tiepoint block

            // read file block desriptions - measurements
            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_MEA_BLOCK_OFS"];
            blockStart                   = m_Reader.ReadUInt32();
            numOfGlobalBlocks            = m_Reader.ReadUInt32();            // not actually used
            for (UInt32 i = 0; i < numOfGlobalBlocks; i++)
            {
                int  descriptionSize          = m_Reader.ReadInt32();
                String description            = System.Text.Encoding.Default.GetString(m_Reader.ReadBytes(descriptionSize));
                Header.MeasurementDictionary.Add(description, m_Reader.ReadUInt32());
            }

            UInt32 measInstanceSize; // default value 32
            if (!Header.MeasurementDictionary.TryGetValue  ("@MEAs_INSTANCE_SIZE",  out measInstanceSize))
                measInstanceSize = 32;
            // Skips the rest of the first measurement record and reads the uint after it. Zero
            // sets m_IsWrongInterpretedBingoReadBack, which decides in ReadImageDetails whether
            // angles of files below version 5 are converted. This read starts right after the
            // header entries, not at blockStart.
            m_Reader.BaseStream.Position            += measInstanceSize-4u; // skip rest of first measurement block
            UInt32 fileVersionUltraCamXpWinMsReadBackTest = m_Reader.ReadUInt32(); // be careful here!
            m_IsWrongInterpretedBingoReadBack       = fileVersionUltraCamXpWinMsReadBackTest == 0;

            Header.NumberOfMeasurements             = Header.MeasurementDictionary["@MEAs_NUM_MEAS"];

            // read file block desriptions - images
            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_SHOT_BLOCK_OFS"];
            blockStart                   = m_Reader.ReadUInt32();
            numOfGlobalBlocks            = m_Reader.ReadUInt32();
            for (UInt32 i = 0; i < numOfGlobalBlocks; i++)
            {
                int  descriptionSize          = m_Reader.ReadInt32();
                String description            = System.Text.Encoding.Default.GetString(m_Reader.ReadBytes(descriptionSize));
                Header.ImageDictionary.Add(description, m_Reader.ReadUInt32());
            }

            Header.NumberOfImages                    = Header.ImageDictionary["@SHOTs_NUM_SHOTS"];
            UInt32 numberOfMeasurementsOffset        = Header.ImageDictionary["@SHOTs_NUM_MEAS_OFS"];
            UInt32 offset2D3DInstanceEnd             = Header.ImageDictionary["@SHOTs_3D_INSTANCE_SIZE"] - numberOfMeasurementsOffset;
            UInt32 sizeShot2DInstance                = Header.ImageDictionary["@SHOTs_2D_INSTANCE_SIZE"];

            // Experimental, shot index to shot number mapping for bingo-x86 directX readback handling
            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_SHOT_BLOCK_OFS"] + blockStart;
            // Walks the shot block once to build the shot-index and identifier lists. A zero image
            // number throws InvalidDataException, which Open turns into a closed reader.
            for (UInt32 i = 0; i < Header.NumberOfImages; i++)
            {
                UInt32 imageNumberFromDfa = m_Reader.ReadUInt32();
                if (imageNumberFromDfa == 0)
                {
                    throw new InvalidDataException("Invalid image number [" + i + "]: " + imageNumberFromDfa + " read from DFA file.");
                }
                ShotIdx2ImgNum.Add(imageNumberFromDfa);
                m_Reader.BaseStream.Position += numberOfMeasurementsOffset-4u;    // jumps over column data
                UInt32 numberOfMeasurements   = m_Reader.ReadUInt32();
                UniqueImageIdentifier uniqueImageIdentifier = new UniqueImageIdentifier();
                uniqueImageIdentifier.Number  = imageNumberFromDfa;
                // The camera id sits right after the measurement count; the skip below relies on
                // this.
                uniqueImageIdentifier.Camera  = m_Reader.ReadUInt32();
                UniqueImageIdentifiers.Add(uniqueImageIdentifier);
                // experimental: handling bigoV4 reading bug mentioned on top of read measurements position by distinguing shot indexes
                if (Header.FileVersion < 4 && !m_ImgNum2ShotIdx.ContainsKey(imageNumberFromDfa))
                    m_ImgNum2ShotIdx.Add(imageNumberFromDfa, i);
                // After the count, the camera id is read too, hence -8. The skip is left out after
                // the last shot so the stream does not move past the shot block.
                if (i < Header.NumberOfImages -1)
                m_Reader.BaseStream.Position += offset2D3DInstanceEnd -8u + numberOfMeasurements * sizeShot2DInstance;   // skips up to next column data minus what has already been read
            }

            // read readFile block desriptions- cameras
            List<DfaCamera> calibration;
            // Must precede any image read, since ReadImageDetails indexes CameraDefinitions.
            if (!ReadAllCameras(out calibration))
                return false;
            CameraDefinitions = calibration;

            // read file block desriptions- Mtps
            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_MTP_BLOCK_OFS"];
            blockStart                   = m_Reader.ReadUInt32();
            numOfGlobalBlocks            = m_Reader.ReadUInt32();
            // For MTP and GCP blocks, only the first header entry is read; its value is taken as
            // the count without checking its name.
            int countDescriptionSize     = m_Reader.ReadInt32();
            String countDescription      = System.Text.Encoding.Default.GetString(m_Reader.ReadBytes(countDescriptionSize));
            Header.NumberOfMtps          = m_Reader.ReadUInt32();

            // read file block desriptions- Gcps
            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_GCP_BLOCK_OFS"];
            blockStart                   = m_Reader.ReadUInt32();
            numOfGlobalBlocks            = m_Reader.ReadUInt32();
            countDescriptionSize         = m_Reader.ReadInt32();
            countDescription             = System.Text.Encoding.Default.GetString(m_Reader.ReadBytes(countDescriptionSize));
            Header.NumberOfGcps          = m_Reader.ReadUInt32();

            // Residual and skip blocks are optional; their counts stay 0 when absent.
            if (Header.BlockDictionary.ContainsKey("@FILE_RESI_BLOCK_OFS"))
            {
                // read residual block description
                m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_RESI_BLOCK_OFS"];
                blockStart                   = m_Reader.ReadUInt32();
                numOfGlobalBlocks            = m_Reader.ReadUInt32();
                for (UInt32 i = 0; i < numOfGlobalBlocks; i++)
                {
                    int  descriptionSize          = m_Reader.ReadInt32();
                    String description            = System.Text.Encoding.Default.GetString(m_Reader.ReadBytes(descriptionSize));
                    Header.ResidualDictionary.Add(description, m_Reader.ReadUInt32());
                }
                if (Header.ResidualDictionary.ContainsKey("@RESI_NUM_GCP"))
                    Header.NumberOfGcpResiduals = Header.ResidualDictionary["@RESI_NUM_GCP"];
                if (Header.ResidualDictionary.ContainsKey("@RESI_NUM_GPSIMU"))
                    Header.NumberOfGpsImuResiduals = Header.ResidualDictionary["@RESI_NUM_GPSIMU"];

                // read residual meta data
                m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_RESI_BLOCK_OFS"] + blockStart;
                // The master record starts with the GCP maxima, then the GPS/IMU maxima.
                Header.MaxGcpResiduals.X     = m_Reader.ReadDouble();
                Header.MaxGcpResiduals.Y     = m_Reader.ReadDouble();
                Header.MaxGcpResiduals.Z     = m_Reader.ReadDouble();
                Header.MaxGpsImuResiduals.X  = m_Reader.ReadDouble();
                Header.MaxGpsImuResiduals.Y  = m_Reader.ReadDouble();
                Header.MaxGpsImuResiduals.Z  = m_Reader.ReadDouble();
            }

            if (Header.BlockDictionary.ContainsKey("@FILE_SKIP_BLOCK_OFS"))
            {
                // read skip block description
                m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_SKIP_BLOCK_OFS"];
                blockStart                   = m_Reader.ReadUInt32();
                numOfGlobalBlocks            = m_Reader.ReadUInt32();
                for (UInt32 i = 0; i < numOfGlobalBlocks; i++)
                {
                    int  descriptionSize          = m_Reader.ReadInt32();
                    String description            = System.Text.Encoding.Default.GetString(m_Reader.ReadBytes(descriptionSize));
                    Header.SkipDictionary.Add(description, m_Reader.ReadUInt32());
                }
                if (Header.SkipDictionary.ContainsKey("@SKIP_NUM_AUTO_TP"))
                    Header.NumberOfAutoSkipped = Header.SkipDictionary["@SKIP_NUM_AUTO_TP"];
                if (Header.SkipDictionary.ContainsKey("@SKIP_NUM_MAN_TP"))
                    Header.NumberOfManSkipped  = Header.SkipDictionary["@SKIP_NUM_MAN_TP"];
            }

            return true;
        }
        private void ReadMeasurementsFromStream(ICollection<UcMeasurement<double>> measurements, UInt32 numberOfMeasurements)
        {
            // Below version 4 the first uint is an image number mapped to its shot index. A number
            // missing from the map throws KeyNotFoundException.
            for (int i = 0; i < numberOfMeasurements; i++)
            {
                UcMeasurement<double> measurement = new UcMeasurement<double>(null,0,0,null);

                if (Header.FileVersion < 4)              // the ancient bingo-x86 directX readback-hole-ing
                {
                    measurement.View = m_ImgNum2ShotIdx[m_Reader.ReadUInt32()];
                }
                else
                {
                    measurement.View = m_Reader.ReadUInt32();
                }
                measurement.Coordinates.X = m_Reader.ReadDouble();
                measurement.Coordinates.Y = m_Reader.ReadDouble();

                //  this is how measurement residuals were read in bingo-x86 when the view equals the image shotIdx number
                if (Header.FileVersion <= 2)             // not sure: fileVersion 3 is bingoV4 .. BingoV9 probably true for V3 also
                    m_Reader.ReadByte();
                else
                {
                    measurement.Residuals.X = m_Reader.ReadSingle();
                    measurement.Residuals.Y = m_Reader.ReadSingle();
                    measurement.Id = m_Reader.ReadUInt32();
                }
                measurements.Add(measurement);
            }
        }
        /// <summary>
        /// The world point is 45 bytes: 3 doubles, 3 floats, a usage byte, a count and an absolute
        /// offset. When measurements load, the stream is left at the measurement data, not at the
        /// record end.
        /// </summary>
        private void ReadWorldPointFromStream(UcWorldPoint<double, double> worldPoint, bool loadMeasurements)
        {
            // get geodetic position
            worldPoint.Coordinates.X = m_Reader.ReadDouble();
            worldPoint.Coordinates.Y = m_Reader.ReadDouble();
            worldPoint.Coordinates.Z = m_Reader.ReadDouble();

            // skip uncertainties
            m_Reader.ReadSingle();
            m_Reader.ReadSingle();
            m_Reader.ReadSingle();

            // skip class usage
            m_Reader.ReadByte();

            // determine measurement
            UInt32 numberOfMeasurements   = m_Reader.ReadUInt32(); // Number of measurements
            UInt32 origMeasurementsOffset = m_Reader.ReadUInt32(); // Measurements offset

            if(loadMeasurements)
            {
                m_Reader.BaseStream.Position = origMeasurementsOffset;

                ReadMeasurementsFromStream(worldPoint.Measurements, numberOfMeasurements);
            }
        }

        private bool GotoTiepointStart()
        {
            if (!IsOpen())
                return false;

            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_TP_BLOCK_OFS"];
            uint blockStart = m_Reader.ReadUInt32();
            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_TP_BLOCK_OFS"] + blockStart;

            return true;
        }
        private bool GotoMtpStart()
        {
            if (!IsOpen())
                return false;

            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_MTP_BLOCK_OFS"];
            uint blockStart = m_Reader.ReadUInt32();
            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_MTP_BLOCK_OFS"] + blockStart;

            return true;
        }

        private bool GotoGcpStart()
        {
            if (!IsOpen())
                return false;

            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_GCP_BLOCK_OFS"];
            uint blockStart = m_Reader.ReadUInt32();
            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_GCP_BLOCK_OFS"] + blockStart;

            return true;
        }
        private bool GotoGcpResidualStart()
        {
            if (!IsOpen())
                return false;

            if (!Header.BlockDictionary.ContainsKey("@FILE_RESI_BLOCK_OFS"))
                return false;

            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_RESI_BLOCK_OFS"];
            uint blockStart = m_Reader.ReadUInt32(); // start of residual block within the FILE_RESI block from the global file blocks
            // Residual records start after the master record. A missing @RESI_MASTER_INSTANCE_SIZE
            // throws KeyNotFoundException.
            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_RESI_BLOCK_OFS"] + blockStart + Header.ResidualDictionary["@RESI_MASTER_INSTANCE_SIZE"];

            return true;
        }
        private bool GotoGpsImuResidualStart()
        {
            if (!IsOpen())
                return false;

            if (!Header.BlockDictionary.ContainsKey("@FILE_RESI_BLOCK_OFS"))
                return false;

            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_RESI_BLOCK_OFS"];
            uint blockStart = m_Reader.ReadUInt32(); // start of residual block within the FILE_RESI block from the global file blocks
            uint numberOfGcpResiduals    = Header.ResidualDictionary["@RESI_NUM_GCP"];
            uint offsetGcpResidual       = Header.ResidualDictionary["@RESI_GCP_INSTANCE_SIZE"];
            // GPS/IMU residuals follow the GCP residuals. Example: master 48, 10 GCP residuals of
            // 48 bytes gives blockStart + 48 + 480.
            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_RESI_BLOCK_OFS"] + blockStart + Header.ResidualDictionary["@RESI_MASTER_INSTANCE_SIZE"] + offsetGcpResidual*numberOfGcpResiduals;

            return true;
        }
        private bool GotoImageStart()
        {
            if (!IsOpen())
                return false;

            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_SHOT_BLOCK_OFS"];
            uint blockStart = m_Reader.ReadUInt32();
            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_SHOT_BLOCK_OFS"] + blockStart;

            return true;
        }

        private bool GotoCameraStart()
        {
            if (!IsOpen())
                return false;

            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_CAM_BLOCK_OFS"];
            m_Reader.ReadUInt32();
            uint numberOfCamBlocks       = m_Reader.ReadUInt32();
            // camera header
            for (uint i = 0; i < numberOfCamBlocks; i++)
            {
                int  descriptionSize     = m_Reader.ReadInt32();
                String description       = System.Text.Encoding.Default.GetString(m_Reader.ReadBytes(descriptionSize));
                uint value               = m_Reader.ReadUInt32();
                // Called before every camera read, so keys already present are not added again.
                // The block-start value read above is discarded, and camera records follow the
                // header entries directly.
                if (!Header.BlockDictionary.ContainsKey(description))
                    Header.BlockDictionary.Add(description, value);
            }
            if (Header.BlockDictionary.ContainsKey("@CAMs_NUM_CAMS"))
                Header.NumberOfCameras = Header.BlockDictionary["@CAMs_NUM_CAMS"];
            else
                return false;

            return true;
        }


        private bool GotoSkipStart()
        {
            if (!IsOpen())
                return false;

            if (!Header.BlockDictionary.ContainsKey("@FILE_SKIP_BLOCK_OFS"))
                return false;

            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_SKIP_BLOCK_OFS"];
            uint blockStart = m_Reader.ReadUInt32();         // start of skip block within the FILE_SKIP block from the global file blocks
            m_Reader.BaseStream.Position = Header.BlockDictionary["@FILE_SKIP_BLOCK_OFS"] + blockStart;

            return true;
        }


        /// <summary>
        /// Linear scan by id. Without measurements, the stream ends just after the 45-byte world
        /// point.
        /// </summary>
        private bool ReadTiePoint(UInt32 id, out UcTiePoint<double, double> tiePoint, bool loadMeasurements)
        {
            tiePoint = null;

            if (!GotoTiepointStart())
                return false;
            tiePoint = new UcTiePoint<double, double>(0,null,null);

            for (int i = 0; i < Header.NumberOfTiepoints; i++)
            {
                // first read tiepoint
                UInt32 idGet = m_Reader.ReadUInt32();
                m_Reader.ReadBytes(m_TiePointIdSize - 4);

                // read actual tp
                if (idGet == id)
                {
                    tiePoint.Id = idGet;

                    ReadWorldPointFromStream(tiePoint, loadMeasurements);

                    return true;
                }

                m_Reader.BaseStream.Position += 45; // skip world point
            }

            return false;
        }

        /// <summary>
        /// Negating rows 1 and 2 equals left-multiplying by diag(1, -1, -1) after the reverse
        /// kappa-phi-omega rotation.
        /// </summary>
        private void GetReRotationFromVrAngles(out double[,] re, double vrOmegaInRad, double vrPhiInRad, double vrKappaInRad)
        {
            // get Re system rotation from VR reverse rotation
            re = CameraMath.GetKappaPhiOmegaRotationMatrix3x3(-vrOmegaInRad, -vrPhiInRad, -vrKappaInRad);

            // now to Um rotationSystem; above uses reverse rotation from vr
            re[2, 0] = -re[2, 0];  re[2, 1] = -re[2, 1];  re[2, 2] = -re[2, 2];
            re[1, 0] = -re[1, 0];  re[1, 1] = -re[1, 1];  re[1, 2] = -re[1, 2];
        }

        /// <summary>
        /// Overwrites the three angles in place through ref.
        /// </summary>
        private void FromKpo2PokRotationSequence(ref double rOmegaInRad, ref double rPhiInRad, ref double rKappaInRad)
        {
            double[,] rotationMatrix;

            GetReRotationFromVrAngles(out rotationMatrix, rOmegaInRad, rPhiInRad, rKappaInRad);
            // return rotation in Um respectively rotation sequence of in-flight angles, omega, phi, kappa(not anymore)

            UcUtilities.FromReToUmRotationSystem (rotationMatrix);
            UcUtilities.GetUmRotationAngles(ref rOmegaInRad, ref rPhiInRad, ref rKappaInRad, rotationMatrix);
        }

        /// <summary>
        /// Returns the bytes consumed. The fixed part is 6 doubles plus 2 uints (56 bytes); version
        /// 4 and later add 6 more doubles (104 in all).
        /// </summary>
        private long ReadImageDetails(DfaImage image)
        {
            long bytesBefore = m_Reader.BaseStream.Position;

            image.Camera.CaptureEvent.SharedPose.Translation.Coords.X = m_Reader.ReadDouble();
            image.Camera.CaptureEvent.SharedPose.Translation.Coords.Y = m_Reader.ReadDouble();
            image.Camera.CaptureEvent.SharedPose.Translation.Coords.Z = m_Reader.ReadDouble();
            double rOmegaAngle          = m_Reader.ReadDouble();
            double rPhiAngle            = m_Reader.ReadDouble();
            double rKappaAngle          = m_Reader.ReadDouble();
            image.NumberOfMeasurements  = m_Reader.ReadUInt32();
            image.CameraId              = m_Reader.ReadUInt32();

            // ultracam xp coordinate system handling BugFix for (faulty) rotation angles
            if (Header.FileVersion < 6u
                && (Header.FileVersion>=5 || !m_IsWrongInterpretedBingoReadBack))
            FromKpo2PokRotationSequence(ref rOmegaAngle,       // fill RUm rotation right and changes rotationsequence from kpo to pok ...mind the barrier :(
                                        ref rPhiAngle,
                                        ref rKappaAngle);
            image.Camera.CaptureEvent.SharedPose.Rotation.UmAngles = new UcPoint3D<double>(rOmegaAngle, rPhiAngle, rKappaAngle);

            if (Header.FileVersion >= 4)
            {
                // read corrections
                image.Camera.Eccentricity.Translation.Coords.X = m_Reader.ReadDouble();
                image.Camera.Eccentricity.Translation.Coords.Y = m_Reader.ReadDouble();
                image.Camera.Eccentricity.Translation.Coords.Z = m_Reader.ReadDouble();
                double rOmega = m_Reader.ReadDouble();
                double rPhi   = m_Reader.ReadDouble();
                double rKappa = m_Reader.ReadDouble();

                // ultracam xp coordinate system handling, as above; changes to correct vr system (pok)
                // since file version 6 the rotation is read back as is
                if (Header.FileVersion < 6u)
                {
                    // Below version 6, eccentricity angles are set only for camera ids above 1;
                    // otherwise they keep their defaults.
                    if (image.CameraId > 1)
                    {
                        FromKpo2PokRotationSequence(ref rOmega, ref rPhi, ref rKappa);     // make Cr rotation right and change rotation sequence from wrong kpo to pok ...mind the barrier :(
                        image.Camera.Eccentricity.Rotation.UmAngles = new UcPoint3D<double>(rOmega, rPhi, rKappa);
                    }
                }
                else
                { // leave as is in full direction, no changes
                    image.Camera.Eccentricity.Rotation.UmAngles = new UcPoint3D<double>(rOmega, rPhi, rKappa);
                }
            }

            // wait! don't forget: shots index != shots number
            // The structure contains calibrated focal length, image size and principal point based on individual sensor size, pixel size and timing.
            DfaCamera cam = CameraDefinitions[(int)image.CameraId];
            double lFocalLength = 0, lPositionX = 0, lPositionY = 0;
            cam.GetInteriorOrientationInPixel(ref lFocalLength, ref lPositionX, ref lPositionY);
            image.Camera.PixelSize                        = cam.PixelSizeX;
            image.Camera.FocalLength                      = lFocalLength;
            image.Camera.PrincipalPoint.X                 = lPositionX;
            image.Camera.PrincipalPoint.Y                 = lPositionY;
            // Pixel count is sensor size * 1000 / pixel size, rounded to nearest by +0.5 before
            // truncation. A width of 68.4 with pixel size 6 gives 11400.
            image.Camera.ImageSize.X                      = (UInt32)(cam.SensorWidth * 1000 / cam.PixelSizeX +0.5); // compensation for slight eps due to mm conversion by * 1000. should be same result ...
            image.Camera.ImageSize.Y                      = (UInt32)(cam.SensorHeight * 1000 / cam.PixelSizeY +0.5);

            image.Camera.Type                             = cam.Type;

            return m_Reader.BaseStream.Position-bytesBefore;
        }

        //=========================================================================================================
        // private attributes
        //=========================================================================================================

        private BinaryReader                m_Reader;
        private FileStream                  m_FileStream;
        private string                      m_FileName;
        /// <summary>
        /// Set per file by ReadMetaData from the file version.
        /// </summary>
        private int                         m_TiePointIdSize;

        /// <summary>
        /// Filled only for file versions below 4.
        /// </summary>
        private Dictionary<UInt32, UInt32>  m_ImgNum2ShotIdx;
        private bool                        m_IsWrongInterpretedBingoReadBack;
    }
}
