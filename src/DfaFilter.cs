using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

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
            Microsoft.UltraCam.AtTypes.Managed.UcPoint3D<double> offset = new Microsoft.UltraCam.AtTypes.Managed.UcPoint3D<double>();
            List<Microsoft.UltraCam.Dfa.Managed.DfaImage> shots;
            List<Microsoft.UltraCam.Dfa.Managed.DfaCamera> camDefs;
            List<Microsoft.UltraCam.AtTypes.Managed.UcTiePoint<double, double>> tps;
            List<Microsoft.UltraCam.AtTypes.Managed.UcGroundControlPoint<double, double>> gcps;
            List<Microsoft.UltraCam.AtTypes.Managed.UcManualTiePoint<double, double>> mtps;
            List<Microsoft.UltraCam.Dfa.Managed.DfaGcpResidual> gcpResiduals;
            List<Microsoft.UltraCam.Dfa.Managed.DfaGpsImuResidual> gpsImuResiduals;
            Microsoft.UltraCam.AtTypes.Managed.UcPoint3D<double> maxGcpResidual, maxGpsImuResidual;
            Dictionary<uint, int> indexMap = new Dictionary<uint, int>();

            //---------------- read ----------------
            DfaReader r = new DfaReader();
            r.Open(dfaInputFileName);

            offset.X = r.Header.GlobalOffset.X;
            offset.Y = r.Header.GlobalOffset.Y;
            offset.Z = r.Header.GlobalOffset.Z;
            description = r.Header.Description + " (filtered)";
            producer = r.Header.Producer;
            epsg = r.Header.ProjectedCSTypeGeoKeyEPSG;
            maxGcpResidual = new Microsoft.UltraCam.AtTypes.Managed.UcPoint3D<double>(r.Header.MaxGcpResiduals.X, r.Header.MaxGcpResiduals.Y, r.Header.MaxGcpResiduals.Z);
            maxGpsImuResidual = new Microsoft.UltraCam.AtTypes.Managed.UcPoint3D<double>(r.Header.MaxGpsImuResiduals.X, r.Header.MaxGpsImuResiduals.Y, r.Header.MaxGpsImuResiduals.Z);
            
            r.ReadAllImages(out shots);
            r.ReadAllCameras(out camDefs);
            r.ReadAllTiePoints(out tps);
            r.ReadAllGcps(out gcps);
            r.ReadAllMtps(out mtps);
            r.ReadAllGcpResiduals(out gcpResiduals);
            r.ReadAllGpsImuResiduals(out gpsImuResiduals);
            r.Close();

            //---------------- write ----------------

            // build new data
            List<Microsoft.UltraCam.AtTypes.Managed.UcTiePoint<double, double>> filteredTps = new List<Microsoft.UltraCam.AtTypes.Managed.UcTiePoint<double, double>>();
            List<Microsoft.UltraCam.AtTypes.Managed.UcGroundControlPoint<double, double>> filteredGcps = new List<Microsoft.UltraCam.AtTypes.Managed.UcGroundControlPoint<double, double>>();
            List<Microsoft.UltraCam.AtTypes.Managed.UcManualTiePoint<double, double>> filteredMtps = new List<Microsoft.UltraCam.AtTypes.Managed.UcManualTiePoint<double, double>>();

            DfaWriterResiduals newResiduals = new DfaWriterResiduals();
            DfaWriterSkipData skipData = new DfaWriterSkipData();

            newResiduals.GcpResiduals = gcpResiduals;
            newResiduals.MaxGcpResidual = maxGcpResidual;
            newResiduals.MaxGpsImuResidual = maxGpsImuResidual;

            // new shot list
            List<Microsoft.UltraCam.Dfa.Managed.DfaImage> newShots = new List<DfaImage>();
            uint rowCount = 0;
            int count = 0;
            if(shots!=null)
            {
                foreach(Microsoft.UltraCam.Dfa.Managed.DfaImage shot in shots)
                {
                    if (removeCandidates == null)
                    {
                        newShots.Add(shot);
                        indexMap.Add(rowCount, count);
                        count++;
                    }
                    else
                    {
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
                foreach (Microsoft.UltraCam.AtTypes.Managed.UcTiePoint<double, double> tp in tps)
                {
                    Microsoft.UltraCam.AtTypes.Managed.UcTiePoint<double, double> newTp = new Microsoft.UltraCam.AtTypes.Managed.UcTiePoint<double, double>(0,null,null);
                    newTp.Id = tp.Id;
                    newTp.Coordinates = tp.Coordinates;
                    foreach(Microsoft.UltraCam.AtTypes.Managed.UcMeasurement<double> mea in tp.Measurements)
                    {
                        if (indexMap.ContainsKey(mea.View) && indexMap[mea.View] != -1)
                        {
                            mea.View = (uint)indexMap[mea.View];
                            newTp.Measurements.Add(mea);
                        }
                    }
                    if (newTp.Measurements.Count() > 1)
                    {
                        filteredTps.Add(newTp);
                    }
                }
            }

            // filter GCPs
            if (gcps != null)
            {
                foreach (Microsoft.UltraCam.AtTypes.Managed.UcGroundControlPoint<double, double> gcp in gcps)
                {
                    Microsoft.UltraCam.AtTypes.Managed.UcGroundControlPoint<double, double> newGcp = new Microsoft.UltraCam.AtTypes.Managed.UcGroundControlPoint<double, double>("", null, 0, null, null, null);
                    newGcp.Name = gcp.Name;
                    newGcp.Coordinates = gcp.Coordinates;
                    newGcp.Uncertainties = gcp.Uncertainties;
                    newGcp.Usage = gcp.Usage;
                    foreach (Microsoft.UltraCam.AtTypes.Managed.UcMeasurement<double> mea in gcp.Measurements)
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
                foreach (Microsoft.UltraCam.AtTypes.Managed.UcManualTiePoint<double, double> mtp in mtps)
                {
                    Microsoft.UltraCam.AtTypes.Managed.UcManualTiePoint<double, double> newMtp = new Microsoft.UltraCam.AtTypes.Managed.UcManualTiePoint<double, double>("", null, null);
                    newMtp.Name = mtp.Name;
                    newMtp.Coordinates = mtp.Coordinates;
                    foreach (Microsoft.UltraCam.AtTypes.Managed.UcMeasurement<double> mea in mtp.Measurements)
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
                    if (removeCandidates == null || !removeCandidates.Contains(res.Id))
                    {
                        newResiduals.GpsImuResiduals.Add(res);
                    }
                }
            }



            // write new data
            DfaWriterData havenData = new DfaWriterData();
            havenData.CamDefs = camDefs;
            havenData.Description = description;
            havenData.Gcps = filteredGcps;
            havenData.Mtps = filteredMtps;
            havenData.Offset = offset;
            havenData.Producer = producer;
            havenData.ProjectedCsType = epsg;
            havenData.Residuals = newResiduals;
            havenData.Shots = newShots;
            havenData.SkipData = skipData;
            havenData.Tps = filteredTps;

            DfaWriter w = new DfaWriter(havenData);
            w.Write(dfaOutputFileName);

            return true;
        }

    }
}
