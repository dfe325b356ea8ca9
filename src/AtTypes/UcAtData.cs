/*
 * Gathers one aerial-triangulation block in public fields: scalar header values, then lists of
 * sensors, coordinate systems, missions, GPS/IMU poses, capture events, images, and tie, manual
 * tie and control points.
 */
using System.Collections.Generic;

namespace Microsoft.UltraCam.AtTypes.Managed
{
    /// <summary>
    /// The content of an aerial-triangulation block as read from a DFA file of version 7 or 8.
    /// </summary>
    public class UcAtData
    {
        public uint epsgCoordSystemKey;
        public UcPoint3D<double> GlobalOffset = new UcPoint3D<double>();
        public string Producer;
        public string Description;
        /// <summary>
        /// Starts as nine zeros, and GlobalOffset and DatumTranslation start as points at 0, 0, 0.
        /// </summary>
        public double[] BoreSightRotation = new double[9];
        public UcPoint3D<double> DatumTranslation = new UcPoint3D<double>();
        public double DatumScale;
        public double ReprojectionErrorScale;

        /// <summary>
        /// Every list starts empty, not null, on a new instance, so callers can add to it without
        /// checks.
        /// </summary>
        public List<UcVirtualSensor> Sensors = new List<UcVirtualSensor>();
        public List<UcCoordinateSystemInfo> CoordSystems = new List<UcCoordinateSystemInfo>();
        public List<UcFlightMission> Missions = new List<UcFlightMission>();
        public List<UcGpsImuPose> GpsImuPoses = new List<UcGpsImuPose>();
        public List<UcCaptureEvent> Captures = new List<UcCaptureEvent>();
        public List<UcCamera> Images = new List<UcCamera>();
        public List<UcTiePoint<double, double>> Tps = new List<UcTiePoint<double, double>>();
        public List<UcManualTiePoint<double, double>> Mtps = new List<UcManualTiePoint<double, double>>();
        public List<UcGroundControlPoint<double, double>> Gcps = new List<UcGroundControlPoint<double, double>>();
    }
}
