/*
 * Gathers everything a DFA writer is given into one mutable container: description and producer
 * text, a projected coordinate system code, an offset, camera definitions, shots, three kinds of
 * point lists, residuals and measurements to skip. Its constructors create each list and nested
 * object up front, so a new instance can be filled without null checks.
 */
using Microsoft.UltraCam.AtTypes.Managed;
using System.Collections.Generic;

namespace Microsoft.UltraCam.Dfa.Managed
{
    public class DfaWriterData
    {
        public string Description = string.Empty;
        public string Producer = string.Empty;

        /// <summary>
        /// Default coordinate system code, used unless the caller assigns another.
        /// </summary>
        public int ProjectedCsType = 32633;
        public UcPoint3D<double> Offset;

        public IList<DfaCamera> CamDefs;
        public IList<DfaImage> Shots;
        public IList<UcTiePoint<double, double>> Tps;
        public IList<UcManualTiePoint<double, double>> Mtps;
        public IList<UcGroundControlPoint<double, double>> Gcps;

        public DfaWriterResiduals Residuals;
        public DfaWriterSkipData SkipData;



        /// <summary>
        /// Every list and nested holder starts empty, not null, so callers can use Add directly.
        /// </summary>
        public DfaWriterData()
        {
            this.Offset = new UcPoint3D<double>();
            this.CamDefs = new List<DfaCamera>();
            this.Shots = new List<DfaImage>();
            this.Tps = new List<UcTiePoint<double, double>>();
            this.Mtps = new List<UcManualTiePoint<double, double>>();
            this.Gcps = new List<UcGroundControlPoint<double, double>>();
            Residuals = new DfaWriterResiduals();
            SkipData = new DfaWriterSkipData();
        }
    }

    public class DfaWriterResiduals
    {
        public IList<DfaGcpResidual> GcpResiduals = new List<DfaGcpResidual>();
        public IList<DfaGpsImuResidual> GpsImuResiduals = new List<DfaGpsImuResidual>();
        /// <summary>
        /// The maxima start as a default-constructed point, and nothing in this class updates them
        /// from the residual lists.
        /// </summary>
        public UcPoint3D<double> MaxGcpResidual = new UcPoint3D<double>();
        public UcPoint3D<double> MaxGpsImuResidual = new UcPoint3D<double>();
    }

    public interface IDfaResidual
    {
        UcPoint3D<double> XYZ { get; set; }
    }

    /// <summary>
    /// Auto measurements are identified by an integer Id, manual ones by a string Id.
    /// </summary>
    public class DfaSkipAutoMeasurement : DfaSkipData
    {
        public int Id { get; set; }
    }

    public class DfaSkipManualMeasurement : DfaSkipData
    {
        public string Id { get; set; }
    }

    public class DfaWriterSkipData
    {
        public IList<DfaSkipAutoMeasurement> SkipAutoMeasurements { get; set; }
        public IList<DfaSkipManualMeasurement> SkipManualMeasurements { get; set; }

        public DfaWriterSkipData()
        {
            this.SkipAutoMeasurements = new List<DfaSkipAutoMeasurement>();
            this.SkipManualMeasurements = new List<DfaSkipManualMeasurement>();
        }
    }


}
