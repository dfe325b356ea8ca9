using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.UltraCam.AtTypes.Managed;

namespace Microsoft.UltraCam.Dfa.Managed {
    public partial class DfaWriter {
        // Writing of a ground control point, same layout as a manual tie point
        // Block definition is as follows:
        //  struct Gcp {
        //      uint    nameLength
        //      char *  name (at most 16 characters)
        //		double  coordsX             (at +23)
        //		double  coordsY
        //		double  coordsZ
        //		float   sdevX
        //		float   sdevY
        //		float   sdevZ
        //		char    usage
        //		uint 	numMeasurements
        //		uint 	addrMeasurements
        //	};
        void WriteGcp(ref int rCurrAddrMeasurements, UcGroundControlPoint<double, double> gcp, int startAddrGcp) {
            var textGcpId = gcp.Name.Count() > 16 ? gcp.Name.Substring(0, 16) : gcp.Name;
            _writer.Write((uint)Encoding.Default.GetByteCount(textGcpId));
            _writer.Write(textGcpId.ToCharArray());

            // The coordinates always start 23 bytes into the record, whatever the name length; the
            // seek skips whatever remains of the name slot.
            _writer.Seek(startAddrGcp + (int)V1_TP_ID_BYTES, SeekOrigin.Begin);
            _writer.Write(gcp.Coordinates.X);
            _writer.Write(gcp.Coordinates.Y);
            _writer.Write(gcp.Coordinates.Z);
            _writer.Write(gcp.Uncertainties.X);
            _writer.Write(gcp.Uncertainties.Y);
            _writer.Write(gcp.Uncertainties.Z);
            _writer.Write(gcp.Usage);

            _writer.Write((uint)gcp.Measurements.Count);
            _writer.Write((uint)rCurrAddrMeasurements);
            // Reserves this point's run in the measurement block at 32 bytes per measurement, so 3
            // measurements move the next address on by 96. The product is formed in 64 bits.
            rCurrAddrMeasurements += (int)((Int64)V3_MEA_INSTANCE_SIZE * gcp.Measurements.Count);
        }
    }
}
