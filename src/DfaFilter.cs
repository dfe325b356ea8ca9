/*
 * Copies a DFA file without chosen images. It reads every section through DfaReader and builds
 * indexMap, which maps each image's row in the input to its new row, or to -1 if the image was
 * removed. It then renumbers the View of each measurement through that map, drops measurements of
 * removed images, and writes the result with DfaWriter. Camera definitions, GCP residuals, header
 * offset, producer and coordinate system key pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using Microsoft.UltraCam.AtTypes.Managed;

namespace Microsoft.UltraCam.Dfa.Managed
{
    public class DfaFilter
    {

        /// <summary>
        /// This method reads a dfa file and writes another dfa file without the images specified in the image id list
        /// </summary>
        /// <param name="removeCandidates">list of Ids of images to be removed (do not multiple increment i.e. set Image.ID equal to Image.number or set Image.ID= 1to n after removal of images)</param>
        public static bool RemoveImages(string dfaInputFileName, string dfaOutputFileName, List<uint> removeCandidates)
        {
            string description, producer;
            int epsg;
            UcPoint3D<double> offset = new UcPoint3D<double>();
            List<DfaImage> shots;
            List<DfaCamera> camDefs;
            List<UcTiePoint<double, double>> tps;
            List<UcGroundControlPoint<double, double>> gcps;
            List<UcManualTiePoint<double, double>> mtps;
            List<DfaGcpResidual> gcpResiduals;
            List<DfaGpsImuResidual> gpsImuResiduals;
            UcPoint3D<double> maxGcpResidual, maxGpsImuResidual;
            // Holds one entry for every input row: the key is the row and the value is the new
            // row, or -1.
            Dictionary<uint, int> indexMap = new Dictionary<uint, int>();

            //---------------- read ----------------
            DfaReader r = new DfaReader();
            // The finally block closes the reader even when a read throws; the exception still
            // propagates, and nothing is written.
            try
            {
                r.Open(dfaInputFileName);

                offset.X = r.Header.GlobalOffset.X;
                offset.Y = r.Header.GlobalOffset.Y;
                offset.Z = r.Header.GlobalOffset.Z;
                // Marks the output description by appending " (filtered)".
                description = r.Header.Description + " (filtered)";
                producer = r.Header.Producer;
                epsg = r.Header.ProjectedCSTypeGeoKeyEPSG;
                maxGcpResidual = new UcPoint3D<double>(r.Header.MaxGcpResiduals.X, r.Header.MaxGcpResiduals.Y, r.Header.MaxGcpResiduals.Z);
                maxGpsImuResidual = new UcPoint3D<double>(r.Header.MaxGpsImuResiduals.X, r.Header.MaxGpsImuResiduals.Y, r.Header.MaxGpsImuResiduals.Z);
            
                r.ReadAllImages(out shots);
                r.ReadAllCameras(out camDefs);
                r.ReadAllTiePoints(out tps);
                r.ReadAllGcps(out gcps);
                r.ReadAllMtps(out mtps);
                r.ReadAllGcpResiduals(out gcpResiduals);
                r.ReadAllGpsImuResiduals(out gpsImuResiduals);
            }
            finally
            {
                r.Close();
            }

            //---------------- write ----------------

            // build new data
            List<UcTiePoint<double, double>> filteredTps = new List<UcTiePoint<double, double>>();
            List<UcGroundControlPoint<double, double>> filteredGcps = new List<UcGroundControlPoint<double, double>>();
            List<UcManualTiePoint<double, double>> filteredMtps = new List<UcManualTiePoint<double, double>>();

            DfaWriterResiduals newResiduals = new DfaWriterResiduals();
            // Writes an empty skip record set, because no skip data is read from the input.
            DfaWriterSkipData skipData = new DfaWriterSkipData();

            // GCP residuals and both maximum residuals are kept as read.
            newResiduals.GcpResiduals = gcpResiduals;
            newResiduals.MaxGcpResidual = maxGcpResidual;
            newResiduals.MaxGpsImuResidual = maxGpsImuResidual;

            // new shot list
            List<DfaImage> newShots = new List<DfaImage>();
            uint rowCount = 0;
            int count = 0;
            // For example, for shots with Ids 10, 11, 12 and 13 with 11 removed, indexMap becomes
            // {0→0, 1→-1, 2→1, 3→2}. If shots is null, the map stays empty and every measurement
            // is dropped later.
            if(shots!=null)
            {
                foreach(DfaImage shot in shots)
                {
                    if (removeCandidates == null)
                    {
                        newShots.Add(shot);
                        indexMap.Add(rowCount, count);
                        count++;
                    }
                    else
                    {
                        // List.Contains is a linear search, so the cost grows with the number of
                        // shots times the number of candidates.
                        if (!removeCandidates.Contains(shot.Id))
                        {
                            newShots.Add(shot);
                            indexMap.Add(rowCount, count);
                            count++;
                        }
                        else
                        {
                            indexMap.Add(rowCount, -1);
                        }
                    }
                    rowCount++;
                } 
            }

            // filter TPs
            if (tps != null)
            {
                foreach (UcTiePoint<double, double> tp in tps)
                {
                    UcTiePoint<double, double> newTp = new UcTiePoint<double, double>(0,null,null);
                    newTp.Id = tp.Id;
                    newTp.Coordinates = tp.Coordinates;
                    foreach(UcMeasurement<double> mea in tp.Measurements)
                    {
                        // A measurement is also dropped when its View is not a known row.
                        if (indexMap.ContainsKey(mea.View) && indexMap[mea.View] != -1)
                        {
                            // The View is changed on the measurement object itself, so the objects
                            // in the lists read from the input change too.
                            mea.View = (uint)indexMap[mea.View];
                            newTp.Measurements.Add(mea);
                        }
                    }
                    // A tie point is kept only if at least two measurements remain, whereas GCPs
                    // and manual tie points are kept even when they have none.
                    if (newTp.Measurements.Count() > 1)
                    {
                        filteredTps.Add(newTp);
                    }
                }
            }

            // filter GCPs
            if (gcps != null)
            {
                foreach (UcGroundControlPoint<double, double> gcp in gcps)
                {
                    UcGroundControlPoint<double, double> newGcp = new UcGroundControlPoint<double, double>("", null, 0, null, null, null);
                    newGcp.Name = gcp.Name;
                    newGcp.Coordinates = gcp.Coordinates;
                    newGcp.Uncertainties = gcp.Uncertainties;
                    newGcp.Usage = gcp.Usage;
                    foreach (UcMeasurement<double> mea in gcp.Measurements)
                    {
                        if (indexMap.ContainsKey(mea.View) && indexMap[mea.View] != -1)
                        {
                            mea.View = (uint)indexMap[mea.View];
                            newGcp.Measurements.Add(mea);
                        }
                    }
                    filteredGcps.Add(newGcp);
                }
            }

            //filter MTPs
            if (mtps != null)
            {
                foreach (UcManualTiePoint<double, double> mtp in mtps)
                {
                    UcManualTiePoint<double, double> newMtp = new UcManualTiePoint<double, double>("", null, null);
                    newMtp.Name = mtp.Name;
                    newMtp.Coordinates = mtp.Coordinates;
                    foreach (UcMeasurement<double> mea in mtp.Measurements)
                    {
                        if (indexMap.ContainsKey(mea.View) && indexMap[mea.View] != -1)
                        {
                            mea.View = (uint)indexMap[mea.View];
                            newMtp.Measurements.Add(mea);
                        }
                    }
                    filteredMtps.Add(newMtp);
                }
            }


            // filter GPS/IMU residuals
            newResiduals.GpsImuResiduals = new List<DfaGpsImuResidual>();
            if (gpsImuResiduals != null)
            {
                foreach(DfaGpsImuResidual res in gpsImuResiduals)
                {
                    // GPS/IMU residuals are matched by Id against the candidates, the same way
                    // shots are, not by row.
                    if (removeCandidates == null || !removeCandidates.Contains(res.Id))
                    {
                        newResiduals.GpsImuResiduals.Add(res);
                    }
                }
            }



            // write new data
            DfaWriterData dfaData = new DfaWriterData();
            // All camera definitions are written, including any that no remaining image uses.
            dfaData.CamDefs = camDefs;
            dfaData.Description = description;
            dfaData.Gcps = filteredGcps;
            dfaData.Mtps = filteredMtps;
            dfaData.Offset = offset;
            dfaData.Producer = producer;
            dfaData.ProjectedCsType = epsg;
            dfaData.Residuals = newResiduals;
            dfaData.Shots = newShots;
            dfaData.SkipData = skipData;
            dfaData.Tps = filteredTps;

            DfaWriter w = new DfaWriter(dfaData);
            w.Write(dfaOutputFileName);

            return true;
        }

    }
}
