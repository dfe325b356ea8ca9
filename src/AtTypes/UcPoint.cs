/*
 * Generic mutable points whose parameterless constructors leave each coordinate at default(T), so
 * numeric points start at zero.
 */
namespace Microsoft.UltraCam.AtTypes.Managed
{
    public class UcPoint3D<T>
    {
        public T X { get; set; }
        public T Y { get; set; }
        public T Z { get; set; }

        public UcPoint3D()
        {
        }

        public UcPoint3D(T x, T y, T z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    public class UcPoint2D<T>
    {
        public T X { get; set; }
        public T Y { get; set; }
    }
}
