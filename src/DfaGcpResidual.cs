/*
 * Records one ground control point's residual under a string Id, with an XYZ vector and a quality
 * byte. ToString shows each component times 1000 under an [mm] label, and the quality as a row of
 * asterisks.
 */
using Microsoft.UltraCam.AtTypes.Managed;

namespace Microsoft.UltraCam.Dfa.Managed
{
    //this class describes residuals for a particular GCP
    // by simply storing the actual vale

    public class DfaGcpResidual : IDfaResidual
    {
        public string Id;
        public UcPoint3D<double> XYZ { get; set; }
        public byte Quality;

        public DfaGcpResidual()
        {
            // XYZ starts as a new point instead of null, so callers and ToString can read its
            // components at once.
            XYZ = new UcPoint3D<double>();
        }

        public override string ToString()
        {
            string s = "";
            s += "---------------------------------------------------------------\n";
            s += "Residual: " + Id + "\n";
            s += "---------------------------------------------------------------\n";
            s += "X  [mm]              | " + XYZ.X * 1000 + "\n";
            s += "Y  [mm]              | " + XYZ.Y * 1000 + "\n";
            s += "Z  [mm]              | " + XYZ.Z * 1000 + "\n";
            s += "Quality              | ";
            // One asterisk per quality unit: 3 gives "***", and 0 leaves the field empty.
            for (int i = 0; i < Quality; i++)
            {
                s += "*";
            }
            s += "\n";
            s += "---------------------------------------------------------------\n";

            return s;
        }
    }

}
