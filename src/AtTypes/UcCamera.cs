/*
 * Models the orientation data of a block as nested mutable classes. A pose pairs a translation and
 * a rotation, each with uncertainties and residuals. A capture event owns a shared pose and refers
 * to a flight mission and a GPS/IMU pose. A camera refers to a capture event and adds an
 * eccentricity pose and interior orientation. Get-only members are created once and changed in
 * place, while settable references can be replaced or left null.
 */
namespace Microsoft.UltraCam.AtTypes.Managed
{
    public class UcTranslation
    {
        /// <summary>
        /// Settable, unlike the get-only uncertainties and residuals below, so a caller may swap in
        /// a whole new point as well as edit its X, Y and Z.
        /// </summary>
        public UcPoint3D<double> Coords { get; set; } = new UcPoint3D<double>();
        public UcPoint3D<float> Uncertainties { get; } = new UcPoint3D<float>();
        public UcPoint3D<float> Residuals { get; } = new UcPoint3D<float>();
    }

    /// <summary>
    /// Rotation angles omega, phi, kappa (in UmAngles X, Y, Z) in the kappa-phi-omega sequence.
    /// </summary>
    public class UcRotation
    {
        public UcPoint3D<double> UmAngles { get; set; } = new UcPoint3D<double>();
        /// <summary>
        /// Fixed three-element arrays that cannot be replaced; only their elements are written.
        /// </summary>
        public float[] Uncertainties { get; } = new float[3];
        public float[] Residuals { get; } = new float[3];
    }

    public class UcPose
    {
        public UcTranslation Translation { get; } = new UcTranslation();
        public UcRotation Rotation { get; } = new UcRotation();
    }

    public class UcCoordinateSystemInfo
    {
        public string Projection { get; set; }
        public string SessionName { get; set; }
        public string Header { get; set; }
    }

    public class UcGpsImuPose
    {
        public uint Id { get; set; }
        public double Time { get; set; }
        public UcPose Pose { get; } = new UcPose();
        public UcCoordinateSystemInfo CoordSystem { get; set; }
    }

    public class UcFlightMission
    {
        public uint Id { get; set; }
        public string SessionName { get; set; }
        public string ProjectName { get; set; }
        public string ProjectArea { get; set; }
        public string LocalDate { get; set; }
        /// <summary>
        /// Nine elements on a new mission; unlike DatumRotation, this array can be reassigned.
        /// </summary>
        public double[] BoreSightRotation { get; set; } = new double[9];
        public UcPoint3D<double> DatumTranslation { get; set; } = new UcPoint3D<double>();
        public double[] DatumRotation { get; } = new double[9];
        public double DatumScale { get; set; }
        public UcPoint3D<double> LeverArm { get; } = new UcPoint3D<double>();
    }

    public class UcCaptureEvent
    {
        public UcPose SharedPose { get; } = new UcPose();
        /// <summary>
        /// Both references stay null until assigned; nothing here creates them.
        /// </summary>
        public UcFlightMission FlightMission { get; set; }
        public UcGpsImuPose GpsImuPose { get; set; }
        public uint ProjectFrameNumber { get; set; }
        public uint FmsExposureNumber { get; set; }
        public string RecordGuid { get; set; }
        public int FlightLineNumber { get; set; }
        public long GpsDateTime { get; set; }
        public double AboveGroundLevel { get; set; }
    }

    public class UcVirtualSensor
    {
        public double WidthInMM { get; set; }
        public double HeightInMM { get; set; }
        public double PixelSizeXInMicron { get; set; }
        public double PixelSizeYInMicron { get; set; }
        public double FocalLengthInMM { get; set; }
        public double PpaXInMM { get; set; }
        public double PpaYInMM { get; set; }
        public int Type { get; set; }
        public string TypeName { get; set; }
        public int FileType { get; set; }
        public string CameraSerialId { get; set; }
        public int CameraRevison { get; set; }
        public int CameraSubRevision { get; set; }
        public int ImageID { get; set; }
        public int ConeID { get; set; }
        public int SensorID { get; set; }
        public int SensorFlags { get; set; }
    }

    /// <summary>
    /// An image of a camera: its capture event (exterior orientation), eccentricity and interior orientation in pixels.
    /// </summary>
    public class UcCamera
    {
        public UcCaptureEvent CaptureEvent { get; set; }
        /// <summary>
        /// Get-only, yet the constructor stores the caller's pose itself, so later changes through
        /// either reference are seen by both. The same holds for PrincipalPoint and ImageSize.
        /// </summary>
        public UcPose Eccentricity { get; }
        public double FocalLength { get; set; }
        public UcPoint2D<double> PrincipalPoint { get; }
        public double PixelSize { get; set; }
        public UcPoint2D<uint> ImageSize { get; }
        public int Type { get; set; }
        public UcVirtualSensor VirtualSensor { get; set; }

        /// <summary>
        /// Chains with all nulls and zeros. The capture event, eccentricity, principal point and
        /// image size become fresh empty objects, FocalLength and PixelSize are 0, and
        /// VirtualSensor stays null.
        /// </summary>
        public UcCamera() : this(null, null, 0, null, 0, null)
        {
        }

        public UcCamera(UcCaptureEvent captureEvent, UcPose eccentricity, double focalLength, UcPoint2D<double> principalPoint,
            double pixelSize, UcPoint2D<uint> imageSize)
        {
            // A null argument gets a new object; a non-null one is kept as passed, not copied.
            CaptureEvent = captureEvent ?? new UcCaptureEvent();
            Eccentricity = eccentricity ?? new UcPose();
            FocalLength = focalLength;
            PrincipalPoint = principalPoint ?? new UcPoint2D<double>();
            PixelSize = pixelSize;
            ImageSize = imageSize ?? new UcPoint2D<uint>();
        }
    }
}
