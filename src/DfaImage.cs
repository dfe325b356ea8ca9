/*
 * Describes one image: its Id, measurement count, camera Id and a UcCamera that holds its
 * orientation. ToString can show the position with a global offset added back, and restores the
 * stored position before it returns.
 */
using Microsoft.UltraCam.AtTypes.Managed;
using System.Linq;
using System.Text;

namespace Microsoft.UltraCam.Dfa.Managed
{
    public class DfaImage
    {
        public uint Id;
        public uint NumberOfMeasurements;
        public uint CameraId;
        public UcCamera Camera; //holds exterior and interior orientation

        public DfaImage()
        {
            Camera = new UcCamera(null, null, 0, null, 0, null);
        }

        /// <summary>
        /// With a non-null offset, the stored position plus the offset is displayed, which reverses
        /// a subtraction made by DfaExtensions.ApplyGlobalOffset.
        /// </summary>
        public string ToString(UcPoint3D<double> globalPositionOffset)
        {
            StringBuilder stringBuilder = new StringBuilder();

            var coords = Camera.CaptureEvent.SharedPose.Translation.Coords;
            if (globalPositionOffset != null)
            {
                // Assigns a new point instead of changing the old one, so coords keeps the
                // original values for the restore below.
                Camera.CaptureEvent.SharedPose.Translation.Coords = new UcPoint3D<double>(coords.X + globalPositionOffset.X,
                    coords.Y + globalPositionOffset.Y, coords.Z + globalPositionOffset.Z);
            }

            stringBuilder.Append("---------------------------------------------------------------\n");
            stringBuilder.Append("Image: ");
            stringBuilder.Append(this.Id);
            stringBuilder.Append("\t");
            stringBuilder.Append(" # Measurements: ");
            stringBuilder.Append(NumberOfMeasurements);
            stringBuilder.AppendLine();

            stringBuilder.Append(UcSerialization.ToStringDisplay(Camera));
            // Puts back the original position object, so the image ends unchanged.
            Camera.CaptureEvent.SharedPose.Translation.Coords = coords;

            return stringBuilder.ToString();
        }
    }
}
