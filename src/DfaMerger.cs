/*
 * Merges several DFA files into one output file by reading each input with DfaReader, remapping
 * its camera and image indices into shared lists, and handing the combined data to DfaWriter. The
 * first file's global offset becomes the output offset, and coordinates and pose translations from
 * later files are shifted by the difference between their own offset and that first one. Cameras
 * are matched through CameraMath.CamerasIndexInList, images by the pair of image id and camera
 * type, manual tie points and GCPs by name, and tie points by id. A point met again gains only
 * measurements for views it does not yet have. Within each file, images must be read before
 * measurements so that the image index map exists when measurements are converted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using VectorXYZ = Microsoft.UltraCam.AtTypes.Managed.UcPoint3D<double>;

using TiePoint = Microsoft.UltraCam.AtTypes.Managed.UcTiePoint<double, double>;
using ManualTiePoint = Microsoft.UltraCam.AtTypes.Managed.UcManualTiePoint<double, double>;
using GroundControlPoint = Microsoft.UltraCam.AtTypes.Managed.UcGroundControlPoint<double, double>;
using Measurement = Microsoft.UltraCam.AtTypes.Managed.UcMeasurement<double>;

namespace Microsoft.UltraCam.Dfa.Managed
{
    /// <summary>
    /// This class supports the merging of DFA files.
    /// </summary>
    public static class DfaMerger
    {
        /// <summary>
        /// When includeTypes is not null, it is indexed by the input's position, so it needs an
        /// entry for every path in dfasToMerge. Cameras and images whose type is missing from that
        /// entry are left out. The output header takes its projected CS type from the first file
        /// and its maximum residuals from the per-axis maximum over all files.
        /// </summary>
        public static void Merge(IList<string> dfasToMerge, string outputDfaPath, string producer, string description, List<List<int>> includeTypes = null)
        {
            // The first file seeds the maxima directly rather than being compared with 0.0, so its
            // values pass through unchanged even if they are negative.
            var initialized = false;
            var maxGcpXResiduals = 0.0;
            var maxGcpYResiduals = 0.0;
            var maxGcpZResiduals = 0.0;

            var maxGpsImuXResiduals = 0.0;
            var maxGpsImuYResiduals = 0.0;
            var maxGpsImuZResiduals = 0.0;
            var projectedCsType = 0;

            // Stays null until the first file is opened; from then on it holds that file's global
            // offset.
            VectorXYZ offset = null;

            // Collects every copy of the same image across files, keyed by image id and camera
            // type. imageIdInfos records the keys in insertion order, so a key's position there is
            // the image's merged index. imageIds grows in step with it.
            var imageOccurrences = new Dictionary<Tuple<uint, int>, List<DfaImage>>();
            var camDefs = new List<DfaCamera>();
            var imageIds = new List<uint>();
            var gpsImuResiduals = new List<DfaGpsImuResidual>();
            var gcpResiduals = new List<DfaGcpResidual>();
            var skipAutoMeasurementsWriter = new List<DfaSkipAutoMeasurement>();
            var skipManualMeasurementsWriter = new List<DfaSkipManualMeasurement>();
            var imageIdInfos = new List<Tuple<uint, int>>();

            // Keyed by tie point id, so the same id in two files is treated as one point.
            var tps = new Dictionary<uint, TiePoint>();
            var mtps = new List<ManualTiePoint>();
            var gcps = new List<GroundControlPoint>();

            for (var dfaIdx = 0; dfaIdx < dfasToMerge.Count; dfaIdx++)
            {
                var dfaPath = dfasToMerge[dfaIdx];

                var dfaReader = new DfaReader();
                dfaReader.Open(dfaPath);

                if (offset == null)
                {
                    offset = new VectorXYZ(dfaReader.Header.GlobalOffset.X, dfaReader.Header.GlobalOffset.Y, dfaReader.Header.GlobalOffset.Z);
                }
                // Example: a first offset of (1000, 2000, 0) and a current offset of (1010, 1995,
                // 0) give (10, -5, 0). A local X of 3 then becomes 13 against the first offset,
                // which is still the absolute value 1013.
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

                // Maps this file's camera ids to positions in camDefs. Filtered cameras get no
                // entry.
                var cameraIndexMap = new Dictionary<uint, uint>();

                foreach (var id in idsInDfa)
                {
                    dfaReader.ReadCamera(id, out var camDef);

                    if (includeTypes != null && !includeTypes[dfaIdx].Contains(camDef.Type))
                    {
                        continue;
                    }

                    // A value of -1 means no matching camera is held yet. The new camera is
                    // appended, and its Id is rewritten to its merged position.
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

                // Keyed by the image's position in imagesInDfa, not by image.Id.
                // ConvertMeasurements looks up measurement views in this map.
                var imageIndexMap = new Dictionary<uint, uint>();

                dfaReader.ReadAllImages(out var imagesInDfa);
                for (uint imageIdx = 0; imageIdx < imagesInDfa.Count; imageIdx++)
                {
                    var image = imagesInDfa[(int)imageIdx];

                    // Skipped images get no entry in imageIndexMap, so ConvertMeasurements later
                    // drops any measurements on them.
                    if (includeTypes != null && !includeTypes[dfaIdx].Contains(image.Camera.Type))
                    {
                        continue;
                    }

                    // Replaces the file-local camera id with the merged index built above.
                    image.CameraId = cameraIndexMap[image.CameraId];

                    image.Camera.CaptureEvent.SharedPose.Translation.Coords.X += offsetDiff.X;
                    image.Camera.CaptureEvent.SharedPose.Translation.Coords.Y += offsetDiff.Y;
                    image.Camera.CaptureEvent.SharedPose.Translation.Coords.Z += offsetDiff.Z;

                    // The key uses the merged camera's type, so two copies of one image id from
                    // different camera types stay separate images.
                    var idPair = new Tuple<uint, int>(image.Id, camDefs[(int)image.CameraId].Type);
                    if (!imageOccurrences.ContainsKey(idPair))
                    {
                        // A new merged index equals the current count, which is also the key's
                        // position in imageIdInfos.
                        imageIndexMap.Add(imageIdx, (uint)imageIds.Count);
                        imageIds.Add(image.Id);

                        imageOccurrences.Add(idPair, new List<DfaImage>());
                        imageIdInfos.Add(idPair);
                    }
                    else
                    {
                        // Recovers the merged index of an image already seen. For example, a key
                        // that was the third one added maps to 2.
                        imageIndexMap.Add(imageIdx, (uint)imageIdInfos.IndexOf(idPair));
                    }

                    // Every copy is kept, and one copy per key is chosen after all files are read.
                    imageOccurrences[idPair].Add(image);
                }

                dfaReader.ReadAllMtps(out var mtpsInDfa);
                foreach (var mtp in mtpsInDfa)
                {
                    // Views are converted to merged image indices before merging, so the view
                    // comparisons below compare merged indices.
                    var convertedMtpMeasurements = ConvertMeasurements(mtp.Measurements, imageIndexMap);

                    // Looks for a manual tie point of the same name already collected from earlier
                    // files.
                    var existingMtp = mtps.FirstOrDefault(tp => tp.Name == mtp.Name);
                    if (existingMtp == null)
                    {
                        mtps.Add(new ManualTiePoint("", null, null)
                        {
                            Coordinates = new VectorXYZ(mtp.Coordinates.X + offsetDiff.X, mtp.Coordinates.Y + offsetDiff.Y, mtp.Coordinates.Z + offsetDiff.Z),
                            Measurements = convertedMtpMeasurements,
                            Name = mtp.Name
                        });
                    }
                    else
                    {
                        // Adds only measurements whose view the existing point lacks, so the
                        // earliest file's measurement wins for a shared view.
                        foreach (var conMea in convertedMtpMeasurements)
                        {
                            var viewExists = false;
                            foreach (var existingMea in existingMtp.Measurements)
                            {
                                if (existingMea.View == conMea.View)
                                {
                                    viewExists = true;
                                    break;
                                }
                            }
                            if (viewExists == false)
                            {
                                existingMtp.Measurements.Add(conMea);
                            }
                        }
                    }
                }

                dfaReader.ReadAllGcps(out var gcpsInDfa);
                foreach (var gcp in gcpsInDfa)
                {
                    // GCPs merge the same way as manual tie points. Uncertainties and usage come
                    // from the first file that contains the name.
                    var convertedGcpMeasurements = ConvertMeasurements(gcp.Measurements, imageIndexMap);

                    var existingGcp = gcps.FirstOrDefault(gp => gp.Name == gcp.Name);
                    if (existingGcp == null)
                    {
                        gcps.Add(new GroundControlPoint("", null, 0, null, null, null)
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
                        // Same rule as for manual tie points: a view already present keeps its
                        // earlier measurement.
                        foreach (var conMea in convertedGcpMeasurements)
                        {
                            var viewExists = false;
                            foreach (var existingMea in existingGcp.Measurements)
                            {
                                if (existingMea.View == conMea.View)
                                {
                                    viewExists = true;
                                    break;
                                }
                            }
                            if (viewExists == false)
                            {
                                existingGcp.Measurements.Add(conMea);
                            }
                        }
                    }
                }

                dfaReader.ReadAllGcpResiduals(out var gcpResidualsInDfa);
                dfaReader.ReadAllGpsImuResiduals(out var gpsImuResidualsInDfa);

                // Residuals are concatenated from all files without matching or offset adjustment.
                gcpResiduals.AddRange(gcpResidualsInDfa);
                gpsImuResiduals.AddRange(gpsImuResidualsInDfa);

                // When the read returns false, an empty dictionary is used so that the lookups
                // below simply find nothing.
                if (!dfaReader.ReadSkippedMeasurements(out Dictionary<uint, DfaSkipData> skipDictionary))
                    skipDictionary = new Dictionary<uint, DfaSkipData>();

                dfaReader.ReadAllTiePoints(out var tpList);
                foreach (var tp in tpList)
                {
                    var convertedMeasurements = ConvertMeasurements(tp.Measurements, imageIndexMap);
                    TiePoint existingTp = null;

                    // A new id is stored with shifted coordinates. A known id only gains
                    // measurements for new views.
                    if (!tps.TryGetValue(tp.Id, out existingTp))
                    {
                        tps.Add(tp.Id, new TiePoint(0u, null, null)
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
                            var viewExists = false;
                            foreach (var existingMea in existingTp.Measurements)
                            {
                                if (existingMea.View == conMea.View)
                                {
                                    viewExists = true;
                                    break;
                                }
                            }
                            if (viewExists == false)
                            {
                                existingTp.Measurements.Add(conMea);
                            }
                        }
                    }

                    // A skip entry is kept only if its image survived filtering in this file and
                    // no entry for this tie point id has been recorded yet. Its image id is
                    // rewritten to the merged index.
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

                // Skipped manual measurements are keyed by name and follow the same rule as the
                // automatic ones: the first file with a usable entry wins.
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

                // The reader is closed only after all of this file's sections have been read.
                dfaReader.Close();
            }

            // Walks the keys in merged-index order so that Shots lines up with the indices used by
            // the measurements. For each key it keeps the copy with the most measurements, and a
            // tie keeps the earlier copy; counts of 0, 5, 5 select the second copy.
            var firstImagePerImgId = new List<DfaImage>();
            foreach (var imageIdInfo in imageIdInfos)
            {
                var incarnations = imageOccurrences[imageIdInfo];
                DfaImage maxImage = null;

                var maxMeasCount = -1;
                foreach (var imageInc in incarnations)
                {
                    var measCount = (int)imageInc.NumberOfMeasurements;
                    if (measCount > maxMeasCount)
                    {
                        maxMeasCount = measCount;
                        maxImage = imageInc;
                    }
                }

                // When no copy reports any measurements, the first copy read is used.
                if (maxMeasCount <= 0)
                {
                    firstImagePerImgId.Add(incarnations.First());
                    continue;
                }

                firstImagePerImgId.Add(maxImage);
            }

            var dfaResiduals = new DfaWriterResiduals
            {
                GpsImuResiduals = gpsImuResiduals,
                GcpResiduals = gcpResiduals,
                MaxGcpResidual = new VectorXYZ(maxGcpXResiduals, maxGcpYResiduals, maxGcpZResiduals),
                MaxGpsImuResidual = new VectorXYZ(maxGpsImuXResiduals, maxGpsImuYResiduals, maxGpsImuZResiduals),
            };

            // Tps comes from the dictionary's values, so its order follows the dictionary and not
            // the input files.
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

            // Nothing is written until every input has been read and merged.
            dfaWriter.Write(outputDfaPath);
        }

        /// <summary>
        /// Sets View on the passed-in measurement objects themselves and returns those same objects
        /// in a new list. Measurements whose view has no mapping are dropped, so an empty map
        /// yields an empty list.
        /// </summary>
        private static ICollection<Measurement> ConvertMeasurements(IEnumerable<Measurement> measurements, IDictionary<uint, uint> indexMap)
        {
            var newMea = new List<Measurement>();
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
