using System;
using System.Collections.Generic;
using System.Linq;

using VectorXYZ = Microsoft.UltraCam.AtTypes.Managed.UcPoint3D<double>;

using TiePtm = Microsoft.UltraCam.AtTypes.Managed.UcTiePoint<double, double>;
using MtpM = Microsoft.UltraCam.AtTypes.Managed.UcManualTiePoint<double, double>;
using GcpM = Microsoft.UltraCam.AtTypes.Managed.UcGroundControlPoint<double, double>;
using Measurem = Microsoft.UltraCam.AtTypes.Managed.UcMeasurement<double>;
using DfaSkipManualMeasurement = Microsoft.UltraCam.Dfa.Managed.DfaSkipManualMeasurement;

namespace Microsoft.UltraCam.Dfa.Managed
{
    /// <summary>
    /// This class supports the merging of DFA files.
    /// </summary>
    public static class DfaMerger
    {
        public static void Merge(IList<string> dfasToMerge, string outputDfaPath, string producer, string description, List<List<int>> includeTypes = null)
        {
            var initialized = false;
            var maxGcpXResiduals = 0.0;
            var maxGcpYResiduals = 0.0;
            var maxGcpZResiduals = 0.0;

            var maxGpsImuXResiduals = 0.0;
            var maxGpsImuYResiduals = 0.0;
            var maxGpsImuZResiduals = 0.0;
            var projectedCsType = 0;

            VectorXYZ offset = null;

            var imageOccurances = new Dictionary<Tuple<uint, int>, List<DfaImage>>();
            var camDefs = new List<DfaCamera>();
            var imageIds = new List<uint>();
            var gpsImuResiduals = new List<DfaGpsImuResidual>();
            var wgcpResiduals = new List<DfaGcpResidual>();
            var skipAutoMeasurementsWriter = new List<DfaSkipAutoMeasurement>();
            var skipManualMeasurementsWriter = new List<DfaSkipManualMeasurement>();
            var imageIdInfos = new List<Tuple<uint, int>>();

            var tps = new Dictionary<uint, TiePtm>();
            var mtps = new List<MtpM>();
            var gcps = new List<GcpM>();

            for (var dfaIdx = 0; dfaIdx < dfasToMerge.Count; dfaIdx++)
            {
                var dfaPath = dfasToMerge[dfaIdx];

                var dfaReader = new DfaReader();
                dfaReader.Open(dfaPath);

                if (offset == null)
                {
                    offset = new VectorXYZ(dfaReader.Header.GlobalOffset.X, dfaReader.Header.GlobalOffset.Y, dfaReader.Header.GlobalOffset.Z);
                }
                var offsetDiff = new VectorXYZ(dfaReader.Header.GlobalOffset.X - offset.X, dfaReader.Header.GlobalOffset.Y - offset.Y, dfaReader.Header.GlobalOffset.Z - offset.Z);

                if (!initialized)
                {
                    initialized = true;
                    projectedCsType = dfaReader.Header.ProjectedCSTypeGeoKeyEPSG;
                    maxGcpXResiduals = dfaReader.Header.MaxGcpResiduals.X;
                    maxGcpYResiduals = dfaReader.Header.MaxGcpResiduals.Y;
                    maxGcpZResiduals = dfaReader.Header.MaxGcpResiduals.Z;

                    maxGpsImuXResiduals = dfaReader.Header.MaxGpsImuResiduals.X;
                    maxGpsImuYResiduals = dfaReader.Header.MaxGpsImuResiduals.Y;
                    maxGpsImuZResiduals = dfaReader.Header.MaxGpsImuResiduals.Z;
                }
                else
                {
                    maxGcpXResiduals = Math.Max(dfaReader.Header.MaxGcpResiduals.X, maxGcpXResiduals);
                    maxGcpYResiduals = Math.Max(dfaReader.Header.MaxGcpResiduals.Y, maxGcpYResiduals);
                    maxGcpZResiduals = Math.Max(dfaReader.Header.MaxGcpResiduals.Z, maxGcpZResiduals);

                    maxGpsImuXResiduals = Math.Max(dfaReader.Header.MaxGpsImuResiduals.X, maxGpsImuXResiduals);
                    maxGpsImuYResiduals = Math.Max(dfaReader.Header.MaxGpsImuResiduals.Y, maxGpsImuYResiduals);
                    maxGpsImuZResiduals = Math.Max(dfaReader.Header.MaxGpsImuResiduals.Z, maxGpsImuZResiduals);
                }

                dfaReader.GetCameraIds(out var idsInDfa);

                var cameraIndexMap = new Dictionary<uint, uint>();

                foreach (var id in idsInDfa)
                {
                    dfaReader.ReadCamera(id, out var camDef);

                    if (includeTypes != null && !includeTypes[dfaIdx].Contains(camDef.Type))
                    {
                        continue;
                    }

                    var sharedInCameraList = CameraMath.CamerasIndexInList(camDefs, camDef);
                    if (sharedInCameraList == -1)
                    {
                        sharedInCameraList = camDefs.Count;
                        camDef.Id = (uint)sharedInCameraList;

                        camDefs.Add(camDef);
                    }

                    var mappedId = (uint)sharedInCameraList;
                    cameraIndexMap.Add(id, mappedId);
                }

                var imageIndexMap = new Dictionary<uint, uint>();

                dfaReader.ReadAllImages(out var imagesInDfa);
                for (uint imageId = 0; imageId < imagesInDfa.Count; imageId++)
                {
                    var image = imagesInDfa[(int)imageId];

                    if (includeTypes != null && !includeTypes[dfaIdx].Contains(image.Camera.Type))
                    {
                        continue;
                    }

                    image.CameraId = cameraIndexMap[image.CameraId];

                    image.Camera.CaptureEvent.SharedPose.Translation.Coords.X += offsetDiff.X;
                    image.Camera.CaptureEvent.SharedPose.Translation.Coords.Y += offsetDiff.Y;
                    image.Camera.CaptureEvent.SharedPose.Translation.Coords.Z += offsetDiff.Z;

                    var idPair = new Tuple<uint, int>(image.Id, camDefs[(int)image.CameraId].Type);
                    if (!imageOccurances.ContainsKey(idPair))
                    {
                        imageIndexMap.Add(imageId, (uint)imageIds.Count);
                        imageIds.Add(image.Id);

                        imageOccurances.Add(idPair, new List<DfaImage>());
                        imageIdInfos.Add(idPair);
                    }
                    else
                    {
                        imageIndexMap.Add(imageId, (uint)imageIdInfos.IndexOf(idPair));
                    }

                    imageOccurances[idPair].Add(image);
                }

                dfaReader.ReadAllMtps(out var mtpsInDfa);
                foreach (var mtp in mtpsInDfa)
                {
                    var convertedMtpMeasurements = ConvertMeasurements(mtp.Measurements, imageIndexMap);

                    var pm = mtps.FirstOrDefault(tp => tp.Name == mtp.Name);
                    if (pm == null)
                    {
                        mtps.Add(new MtpM("", null, null)
                        {
                            Coordinates = new VectorXYZ(mtp.Coordinates.X + offsetDiff.X, mtp.Coordinates.Y + offsetDiff.Y, mtp.Coordinates.Z + offsetDiff.Z),
                            Measurements = convertedMtpMeasurements,
                            Name = mtp.Name
                        });
                    }
                    else
                    {
                        foreach (var conMea in convertedMtpMeasurements)
                        {
                            var technicalExist = false;
                            foreach (var pm1 in pm.Measurements)
                            {
                                if (pm1.View == conMea.View)
                                {
                                    technicalExist = true;
                                    break;
                                }
                            }
                            if (technicalExist == false)
                            {
                                pm.Measurements.Add(conMea);
                            }
                        }
                    }
                }

                dfaReader.ReadAllGcps(out var gcpsInDfa);
                foreach (var gcp in gcpsInDfa)
                {
                    var convertedGcpMeasurements = ConvertMeasurements(gcp.Measurements, imageIndexMap);

                    var wgcp = gcps.FirstOrDefault(gp => gp.Name == gcp.Name);
                    if (wgcp == null)
                    {
                        gcps.Add(new GcpM("", null, 0, null, null, null)
                        {
                            Coordinates = new VectorXYZ(gcp.Coordinates.X + offsetDiff.X, gcp.Coordinates.Y + offsetDiff.Y, gcp.Coordinates.Z + offsetDiff.Z),
                            Measurements = convertedGcpMeasurements,
                            Uncertainties = gcp.Uncertainties,
                            Name = gcp.Name,
                            Usage = gcp.Usage
                        });
                    }
                    else
                    {
                        foreach (var conMea in convertedGcpMeasurements)
                        {
                            var technicalExist = false;
                            foreach (var wgcp1 in wgcp.Measurements)
                            {
                                if (wgcp1.View == conMea.View)
                                {
                                    technicalExist = true;
                                    break;
                                }
                            }
                            if (technicalExist == false)
                            {
                                wgcp.Measurements.Add(conMea);
                            }
                        }
                    }
                }

                dfaReader.ReadAllGcpResiduals(out var gcpResidualsInDfa);
                dfaReader.ReadAllGpsImuResiduals(out var gpsImuResidualsInDfa);

                wgcpResiduals.AddRange(gcpResidualsInDfa);
                gpsImuResiduals.AddRange(gpsImuResidualsInDfa);

                if (!dfaReader.ReadSkippedMeasurements(out Dictionary<uint, DfaSkipData> skipDictionary))
                    skipDictionary = new Dictionary<uint, DfaSkipData>();

                dfaReader.ReadAllTiePoints(out var tpList);
                foreach (var tp in tpList)
                {
                    var convertedMeasurements = ConvertMeasurements(tp.Measurements, imageIndexMap);
                    TiePtm etp = null;

                    if (!tps.TryGetValue(tp.Id, out etp))
                    {
                        tps.Add(tp.Id, new TiePtm(0u, null, null)
                        {
                            Coordinates = new VectorXYZ(tp.Coordinates.X + offsetDiff.X, tp.Coordinates.Y + offsetDiff.Y, tp.Coordinates.Z + offsetDiff.Z),
                            Measurements = convertedMeasurements,
                            Id = tp.Id
                        });
                    }
                    else
                    {
                        foreach (var conMea in convertedMeasurements)
                        {
                            var technicalExist = false;
                            foreach (var etp1 in etp.Measurements)
                            {
                                if (etp1.View == conMea.View)
                                {
                                    technicalExist = true;
                                    break;
                                }
                            }
                            if (technicalExist == false)
                            {
                                etp.Measurements.Add(conMea);
                            }
                        }
                    }

                    if (skipDictionary.ContainsKey(tp.Id) && imageIndexMap.ContainsKey(skipDictionary[tp.Id].ImageId)
                        && !skipAutoMeasurementsWriter.Any(s => s.Id == (int)tp.Id))
                    {
                        var skip = skipDictionary[tp.Id];
                        skipAutoMeasurementsWriter.Add(new DfaSkipAutoMeasurement
                        {
                            Error = skip.Error,
                            ImageId = imageIndexMap[skip.ImageId],
                            Id = (int)tp.Id
                        });
                    }
                }

                if (!dfaReader.ReadSkippedMeasurements(out Dictionary<string, DfaSkipData> skippedMeasurementsInDfa))
                    skippedMeasurementsInDfa = new Dictionary<string, DfaSkipData>();
                foreach (var skip in skippedMeasurementsInDfa)
                {
                    if (imageIndexMap.ContainsKey(skip.Value.ImageId) && !skipManualMeasurementsWriter.Any(s => s.Id == skip.Key))
                    {
                        skipManualMeasurementsWriter.Add(new DfaSkipManualMeasurement
                        {
                            Error = skip.Value.Error,
                            ImageId = imageIndexMap[skip.Value.ImageId],
                            Id = skip.Key
                        });
                    }
                }

                dfaReader.Close();
            }

            var firstImagePerImgId = new List<DfaImage>();
            foreach (var imageIdInfo in imageIdInfos)
            {
                var incarnations = imageOccurances[imageIdInfo];
                DfaImage maxImage = null;

                var maxImageNum = -1;
                foreach (var imageInc in incarnations)
                {
                    var measCount = (int)imageInc.NumberOfMeasurements;
                    if (measCount > maxImageNum)
                    {
                        maxImageNum = measCount;
                        maxImage = imageInc;
                    }
                }

                if (maxImageNum <= 0)
                {
                    firstImagePerImgId.Add(incarnations.First());
                    continue;
                }

                firstImagePerImgId.Add(maxImage);
            }

            var dfaResiduals = new DfaWriterResiduals
            {
                GpsImuResiduals = gpsImuResiduals,
                GcpResiduals = wgcpResiduals,
                MaxGcpResidual = new VectorXYZ(maxGcpXResiduals, maxGcpYResiduals, maxGcpZResiduals),
                MaxGpsImuResidual = new VectorXYZ(maxGpsImuXResiduals, maxGpsImuYResiduals, maxGpsImuZResiduals),
            };

            var dfaWriter = new DfaWriter(new DfaWriterData
            {
                Shots = firstImagePerImgId,
                CamDefs = camDefs,
                Residuals = dfaResiduals,
                Tps = tps.Values.ToList(),
                Mtps = mtps,
                Gcps = gcps,
                SkipData = new DfaWriterSkipData
                {
                    SkipAutoMeasurements = skipAutoMeasurementsWriter,
                    SkipManualMeasurements = skipManualMeasurementsWriter
                },
                Producer = producer,
                Description = description,
                Offset = offset,
                ProjectedCsType = projectedCsType
            });

            dfaWriter.Write(outputDfaPath);
        }

        private static ICollection<Measurem> ConvertMeasurements(IEnumerable<Measurem> measurements, IDictionary<uint, uint> indexMap)
        {
            var newMea = new List<Measurem>();
            foreach (var m in measurements)
            {
                if (indexMap.TryGetValue(m.View, out var newId))
                {
                    m.View = newId;
                    newMea.Add(m);
                }
            }
            return newMea;
        }
    }
}
