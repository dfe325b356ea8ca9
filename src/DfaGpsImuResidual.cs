/*
 * Records one image's position and angle residuals under the uint Id that DfaFilter matches
 * against removed image Ids. ToString shows positions times 1000 under an [mm] label and angles in
 * milligon.
 */
using Microsoft.UltraCam.AtTypes.Managed;
using System;

namespace Microsoft.UltraCam.Dfa.Managed
{
    //this class describes residuals for a particular image
    // by simply storing the actual vale

    public class DfaGpsImuResidual : IDfaResidual
    {
        public uint Id;
        public UcPoint3D<double> XYZ { get; set; }

        public double Phi;
        public double Omega;
        public double Kappa;

        public DfaGpsImuResidual()
        {
            // XYZ starts as a new point instead of null, so its components can be read at once.
            XYZ = new UcPoint3D<double>();
        }

        public override string ToString()
        {
            string s = "";
            s += "---------------------------------------------------------------\n";
            s += "Residual: " + Id + "\n";
            s += "---------------------------------------------------------------\n";
            s += "X     [mm]           | " + XYZ.X * 1000 + "\n";
            s += "Y     [mm]           | " + XYZ.Y * 1000 + "\n";
            s += "Z     [mm]           | " + XYZ.Z * 1000 + "\n";
            // Dividing by π and multiplying by 200 turns radians into gon; the factor 1000 gives
            // milligon. For example, 0.001 rad shows as about 63.66.
            s += "Phi   [mgon]         | " + Phi / Math.PI * 200 * 1000 + "\n";
            s += "Omega [mgon]         | " + Omega / Math.PI * 200 * 1000 + "\n";
            s += "Kappa [mgon]         | " + Kappa / Math.PI * 200 * 1000 + "\n";
            s += "---------------------------------------------------------------\n";

            return s;
        }
    }

}
