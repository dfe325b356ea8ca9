/*
 * Holds one camera's interior orientation as public fields and converts it to pixel units. The
 * ToString labels give sensor size, focal length and principal point in millimetres and pixel size
 * in microns, and GetInteriorOrientationInPixel depends on those units.
 * CameraMath.CamerasIndexInList compares these same fields, apart from Id and TypeName, to find
 * matching definitions.
 */
using System;

namespace Microsoft.UltraCam.Dfa.Managed
{
    public class DfaCamera
    {
        public uint Id;
        public double SensorWidth;
        public double SensorHeight;
        public double PixelSizeX;
        public double PixelSizeY;
        public double FocalLength;
        public double PrincipalPointX;
        public double PrincipalPointY;

        public Int32 Type;
        public string TypeName;

        public override string ToString()
        {
            string s = "";
            s += "---------------------------------------------------------------\n";
            s += "Camera: " + Id + "\n";
            s += "---------------------------------------------------------------\n";
            s += "Sensor width      [mm]     | " + SensorWidth + "\n";
            s += "Sensor height     [mm]     | " + SensorHeight + "\n";
            s += "Pixel size X      [micron] | " + PixelSizeX + "\n";
            s += "Pixel size Y      [micron] | " + PixelSizeY + "\n";
            s += "Focal length      [mm]     | " + FocalLength + "\n";
            s += "Principal point X [mm]     | " + PrincipalPointX + "\n";
            s += "Principal point Y [mm]     | " + PrincipalPointY + "\n";
            s += "Type                       | " + Type + " ~ '" + TypeName + "'\n";
            s += "---------------------------------------------------------------\n";
            return s;
        }

        /// <summary>
        /// Throws before it writes anything if a sensor or pixel size is not positive; FocalLength
        /// is not checked. The focal length is converted with the X pixel size only. The principal
        /// point is the image centre plus the offset in X and minus it in Y. For example, with a 60
        /// mm width, 6 µm pixels (0.006 mm) and PrincipalPointX 0.06 mm: 10000 px/2 + 10 = 5010 px,
        /// and a 100 mm focal length gives about 16666.67 px.
        /// </summary>
        public void GetInteriorOrientationInPixel(ref double focalLengthInPixels, ref double principalPointXInPixels, ref double principalPointYInPixels)
        {
            if (SensorWidth <= 0 || SensorHeight <= 0 || PixelSizeX <= 0 || PixelSizeY <= 0)
            {
                throw new Exception("Sensor size and Pixel size cannot be <= 0");
            }

            double pixelSizeXInMillimetres = PixelSizeX * 0.001;
            double pixelSizeYInMillimetres = PixelSizeY * 0.001;

            focalLengthInPixels = FocalLength / pixelSizeXInMillimetres;
            principalPointXInPixels = (SensorWidth / pixelSizeXInMillimetres) * 0.5 + PrincipalPointX / pixelSizeXInMillimetres;
            principalPointYInPixels = (SensorHeight / pixelSizeYInMillimetres) * 0.5 - PrincipalPointY / pixelSizeYInMillimetres;
        }
    }
}
