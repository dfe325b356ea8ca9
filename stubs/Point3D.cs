// Stand-in for WPF's System.Windows.Media.Media3D.Point3D, which does not exist on this platform:
// only the constructor and the coordinates that the library uses.
namespace System.Windows.Media.Media3D
{
    public struct Point3D
    {
        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }
}
