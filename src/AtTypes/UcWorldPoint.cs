/*
 * Models measured world points: a 3D coordinate plus a collection of 2D image measurements. These
 * are specialised into tie points with a numeric id, manual tie points with a name, and ground
 * control points with a name, usage byte, uncertainties and residuals. Each constructor replaces a
 * null reference argument with a new empty object, a new list or an empty string, so a new point
 * can be filled without null checks.
 */
using System.Collections.Generic;

namespace Microsoft.UltraCam.AtTypes.Managed
{
    public class UcMeasurement<T>
    {
        public UcPoint2D<T> Coordinates { get; set; }
        public uint View { get; set; }
        public uint Id { get; set; }
        public UcPoint2D<T> Residuals { get; set; }
        public byte Status { get; set; }

        public UcMeasurement() : this(null, 0, 0, null)
        {
        }

        /// <summary>
        /// In Program, View carries the loop index and Id is 0. Null coordinates or residuals
        /// become a point with both values at default(T).
        /// </summary>
        public UcMeasurement(UcPoint2D<T> coordinates, uint view, uint id, UcPoint2D<T> residuals)
        {
            Coordinates = coordinates ?? new UcPoint2D<T>();
            View = view;
            Id = id;
            Residuals = residuals ?? new UcPoint2D<T>();
        }
    }

    public class UcWorldPoint<TC, TM>
    {
        public UcPoint3D<TC> Coordinates { get; set; }
        /// <summary>
        /// Settable, and a collection passed to the constructor is stored as is, so adding to a
        /// point's measurements also adds to the caller's collection.
        /// </summary>
        public ICollection<UcMeasurement<TM>> Measurements { get; set; }

        public UcWorldPoint(UcPoint3D<TC> coordinates, ICollection<UcMeasurement<TM>> measurements)
        {
            Coordinates = coordinates ?? new UcPoint3D<TC>();
            Measurements = measurements ?? new List<UcMeasurement<TM>>();
        }
    }

    public class UcTiePoint<TC, TM> : UcWorldPoint<TC, TM>
    {
        public uint Id { get; set; }

        public UcTiePoint() : this(0, null, null)
        {
        }

        public UcTiePoint(uint id, UcPoint3D<TC> coordinates, ICollection<UcMeasurement<TM>> measurements)
            : base(coordinates, measurements)
        {
            Id = id;
        }
    }

    public class UcManualTiePoint<TC, TM> : UcWorldPoint<TC, TM>
    {
        public string Name { get; set; }

        /// <summary>
        /// Both manual tie points and ground control points turn a null name into an empty string,
        /// so Name is non-null after construction.
        /// </summary>
        public UcManualTiePoint() : this("", null, null)
        {
        }

        public UcManualTiePoint(string name, UcPoint3D<TC> coordinates, ICollection<UcMeasurement<TM>> measurements)
            : base(coordinates, measurements)
        {
            Name = name ?? "";
        }
    }

    public class UcGroundControlPoint<TC, TM> : UcWorldPoint<TC, TM>
    {
        public string Name { get; set; }
        public byte Usage { get; set; }
        public UcPoint3D<float> Uncertainties { get; set; }
        public UcPoint3D<float> Residuals { get; set; }

        public UcGroundControlPoint() : this("", null, 0, null, null, null)
        {
        }

        public UcGroundControlPoint(string name, UcPoint3D<TC> coordinates, byte usage, UcPoint3D<float> uncertainties,
            UcPoint3D<float> residuals, ICollection<UcMeasurement<TM>> measurements)
            : base(coordinates, measurements)
        {
            Name = name ?? "";
            Usage = usage;
            Uncertainties = uncertainties ?? new UcPoint3D<float>();
            Residuals = residuals ?? new UcPoint3D<float>();
        }
    }
}
