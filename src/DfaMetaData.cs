/*
 * Holds a DFA file's header in memory: signature, version, producer, description, element counts,
 * global offset, maximum residuals, a coordinate system key and six string-keyed uint
 * dictionaries. The constructor calls Clear, so a new instance starts in the same state as a
 * cleared one, and ToString prints it as a table.
 */
using Microsoft.UltraCam.AtTypes.Managed;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace Microsoft.UltraCam.Dfa.Managed
{
    /// <summary>
    /// This class is an in-memory buffer for storing the dfa meta data.
    /// Usually you'll want to use the Clear() method before re-using it.
    /// </summary>
    public class DfaMetaData
    {
        /// <summary>
        /// ToString shows this as eight hex digits, for example 0x0000ABCD.
        /// </summary>
        public uint FileSignature;
        public uint FileVersion;
        public string Producer;
        public string Description;
        public uint NumberOfTiepoints;
        public uint NumberOfMtps;
        public uint NumberOfGcps;
        public uint NumberOfMeasurements;
        public uint NumberOfCameras;
        public uint NumberOfImages;
        public uint NumberOfGcpResiduals;
        public uint NumberOfGpsImuResiduals;
        public uint NumberOfAutoSkipped;
        public uint NumberOfManSkipped;
        /// <summary>
        /// GlobalOffset is a UcPoint3D, while the two maximum residuals use the Point3D struct,
        /// which is copied whenever it is assigned.
        /// </summary>
        public UcPoint3D<double> GlobalOffset;
        public Point3D MaxGcpResiduals;
        public Point3D MaxGpsImuResiduals;
        public int ProjectedCSTypeGeoKeyEPSG;

        public Dictionary<string, uint> BlockDictionary;
        public Dictionary<string, uint> TiePointDictionary;
        public Dictionary<string, uint> MeasurementDictionary;
        public Dictionary<string, uint> ImageDictionary;
        public Dictionary<string, uint> ResidualDictionary;
        public Dictionary<string, uint> SkipDictionary;

        public DfaMetaData()
        {
            // Sets Producer and Description to empty strings, so ToString's Length checks find
            // them non-null unless null is assigned later.
            Clear();
        }

        /// <summary>
        /// Clears all data.
        /// </summary>
        public void Clear()
        {
            // Resets every field. The dictionaries and GlobalOffset are replaced with new objects,
            // not emptied, so a reference taken before Clear still holds the old contents.
            FileSignature = 0;
            FileVersion = 0;
            Producer = "";
            Description = "";
            NumberOfTiepoints = 0;
            NumberOfMtps = 0;
            NumberOfGcps = 0;
            NumberOfMeasurements = 0;
            NumberOfCameras = 0;
            NumberOfImages = 0;
            NumberOfGcpResiduals = 0;
            NumberOfGpsImuResiduals = 0;
            NumberOfAutoSkipped = 0;
            NumberOfManSkipped = 0;
            ProjectedCSTypeGeoKeyEPSG = 0;
            GlobalOffset = new UcPoint3D<double>();
            MaxGcpResiduals = new Point3D(0, 0, 0);
            MaxGpsImuResiduals = new Point3D(0, 0, 0);

            BlockDictionary = new Dictionary<string, uint>();
            TiePointDictionary = new Dictionary<string, uint>();
            MeasurementDictionary = new Dictionary<string, uint>();
            ImageDictionary = new Dictionary<string, uint>();
            ResidualDictionary = new Dictionary<string, uint>();
            SkipDictionary = new Dictionary<string, uint>();
        }

        /// <summary>
        /// overridden base function toString. can be used for debug display of the phtodata
        /// </summary>
        public override string ToString()
        {
            string s = "";
            s += "---------------------------------------------------------------\n";
            s += "Meta data\n";
            s += "---------------------------------------------------------------\n";
            s += "File signature       | 0x" + FileSignature.ToString("X8") + "\n";
            s += "File version         | " + FileVersion + "\n";
            // Producer and description lines appear only when they are non-empty.
            if (Producer.Length > 0)
                s += "Producer             | " + Producer + "\n";
            if (Description.Length > 0)
                s += "Description          | " + Description + "\n";
            s += "# Tiepoints          | " + NumberOfTiepoints + "\n";
            s += "# Manual tiepoints   | " + NumberOfMtps + "\n";
            s += "# GCPs               | " + NumberOfGcps + "\n";
            s += "# Measurements       | " + NumberOfMeasurements + "\n";
            s += "# Cameras            | " + NumberOfCameras + "\n";
            s += "# Images             | " + NumberOfImages + "\n";
            s += "# GCP residuals      | " + NumberOfGcpResiduals + "\n";
            s += "# GPS/IMU residuals  | " + NumberOfGpsImuResiduals + "\n";
            s += "# Auto skipped meas  | " + NumberOfAutoSkipped + "\n";
            s += "# Man skipped meas   | " + NumberOfManSkipped + "\n";
            // Prints 0 after Clear.
            s += "Coord System Key     | " + ProjectedCSTypeGeoKeyEPSG.ToString() + "\n";
            // Each value is padded to 10 characters. The offset uses default number formatting,
            // while the residuals use three decimals.
            s += "Global offset        | " + string.Format("{0,10} {1,10} {2,10}\n", GlobalOffset.X, GlobalOffset.Y, GlobalOffset.Z);
            s += "Max GCP residuals    | " + string.Format("{0,10:0.000} {1,10:0.000} {2,10:0.000}\n", MaxGcpResiduals.X, MaxGcpResiduals.Y, MaxGcpResiduals.Z);
            s += "Max GPS residuals    | " + string.Format("{0,10:0.000} {1,10:0.000} {2,10:0.000}\n", MaxGpsImuResiduals.X, MaxGpsImuResiduals.Y, MaxGpsImuResiduals.Z);
            s += "---------------------------------------------------------------\n";

            return s;
        }
    }
}
