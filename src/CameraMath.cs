/*
 * Builds and decomposes 3x3 rotation matrices for omega, phi and kappa angles in radians, held as
 * a double[3,3] or as a flat nine-element array in row order, where index 3*row+col holds element
 * (row, col). Two angle orders are offered as matching pairs: GetKappaPhiOmegaRotationMatrix with
 * GetKappaPhiOmega, and GetPhiOmegaKappaRotationMatrix with GetPhiOmegaKappa; each decomposer
 * reads the layout its builder writes. GetRotationMatrix and MultiplyMatrixMatrix build the same
 * matrices from single-axis steps, and EqualsWithEpsilon compares results within a fixed
 * tolerance. The class also finds a matching camera definition in a list and converts between
 * degrees and radians; the Epsilon constant is its only shared state.
 */
using System;
using System.Collections.Generic;

namespace Microsoft.UltraCam.Dfa.Managed
{
    /// <summary>
    /// CameraMath contains static rotation-related methods and is used to convert between kappa,phi,omega
    /// rotations and 3x3 rotation matrices.
    /// </summary>
    public static class CameraMath
    {

        /// <summary>
        /// Absolute tolerance for EqualsWithinEpsilon: two values count as equal only when they
        /// differ by less than 1e-7.
        /// </summary>
        const double Epsilon = 0.0000001;

        /// <summary>
        /// Returns the index of the first camera whose focal length, pixel sizes, principal point,
        /// sensor size and Type all exactly equal those of newCam, or -1 when none does or the list
        /// is empty. Id and TypeName are not compared, so two cameras with different Ids but the
        /// same geometry match. Doubles are compared with ==, so values that differ only by
        /// rounding do not match.
        /// </summary>
        public static int CamerasIndexInList(IList<DfaCamera> list, DfaCamera newCam)
        {
            bool matchFound = false;
            int i;
            for (i=0; i < list.Count; i++)
            {
                DfaCamera cam = list[i];
                if (cam.FocalLength == newCam.FocalLength &&
                    cam.PixelSizeX == newCam.PixelSizeX &&
                    cam.PixelSizeY == newCam.PixelSizeY &&
                    cam.PrincipalPointX == newCam.PrincipalPointX &&
                    cam.PrincipalPointY == newCam.PrincipalPointY &&
                    cam.SensorHeight == newCam.SensorHeight &&
                    cam.SensorWidth == newCam.SensorWidth &&
                    cam.Type == newCam.Type)
                {
                    matchFound = true;
                    break;
                }
            }
            // The flag is needed because i is read after the loop: on a break it holds the match's
            // index, but without a match it ends equal to list.Count.
            if (!matchFound)
                return -1;
            else
                return i;
        }
        
        /// <summary>
        /// converts omega, phi, kappa to a rotation matrix (kappa,phi,omega)
        /// </summary>
        /// <param name="omega">rotation about x-axis in radian</param>
        /// <param name="phi">rotation about y-axis in radian</param>
        /// <param name="kappa">rotation about z-axis in radian</param>
        /// <returns>array[9] of rotation matrix elements labelled as [0..8] for m11,m12,m13,m21,...m32,m33</returns>
        public static double[] GetKappaPhiOmegaRotationMatrix(double omega, double phi, double kappa)
        {
            // Delegates to the 3x3 builder, so both forms always hold the same values.
            double[,] m = GetKappaPhiOmegaRotationMatrix3x3(omega, phi, kappa);

            // Flattens row by row, so index 3*r+c holds m[r,c]; GetKappaPhiOmega reads this
            // layout.
            return new double[] { m[0, 0], m[0, 1], m[0, 2], m[1, 0], m[1, 1], m[1, 2], m[2, 0], m[2, 1], m[2, 2] };
        }

        /// <summary>
        /// Writes out R = Rz(kappa)·Ry(phi)·Rx(omega) term by term, so it equals
        /// MultiplyMatrixMatrix(GetRotationMatrix(kappa,'z'),
        /// MultiplyMatrixMatrix(GetRotationMatrix(phi,'y'), GetRotationMatrix(omega,'x'))). With
        /// omega = phi = 0 only the z rotation is left: [[ck,-sk,0],[sk,ck,0],[0,0,1]].
        /// </summary>
        public static double[,] GetKappaPhiOmegaRotationMatrix3x3(double omega, double phi, double kappa)
        {
            double[,] m = new double[3, 3];

            double sp = Math.Sin(phi);
            double ck = Math.Cos(kappa);
            double cp = Math.Cos(phi);
            double so = Math.Sin(omega);
            double sk = Math.Sin(kappa);
            double co = Math.Cos(omega);

            m[0, 0] = cp * ck;
            m[1, 0] = cp * sk;
            m[2, 0] = -sp;
            m[0, 1] = so * sp * ck - co * sk;
            m[1, 1] = so * sp * sk + co * ck;
            m[2, 1] = so * cp;
            m[0, 2] = co * sp * ck + so * sk;
            m[1, 2] = co * sp * sk - so * ck;
            m[2, 2] = co * cp;

            return m;
        }

        /// <summary>
        /// decomposes a rotation matrix (kappa,phi,omega order) to omega, phi, kappa
        /// </summary>
        /// <param name="matrix">3x3 rot matrix (kappa,phi,omega order)</param>
        /// <param name="omega">rotation about x-axis [radian]</param>
        /// <param name="phi">rotation about y-axis [radian]</param>
        /// <param name="kappa">rotation about z-axis [radian]</param>
        public static void GetKappaPhiOmega(double[] matrix, out double omega, out double phi, out double kappa)
        {
            // Rejects any array whose length is not nine before indexing into it.
            if (matrix.Length != 9)
                throw new ArgumentException(
                    string.Format("Invalid matrix passed to GetOmegaPhiKappa. Found {0} elements when there should be 9",
                    matrix.Length));

            // Element 6 is -sin(phi); elements 7 and 8 are sin(omega)·cos(phi) and
            // cos(omega)·cos(phi); elements 3 and 0 are cos(phi)·sin(kappa) and
            // cos(phi)·cos(kappa). Atan2 of each pair cancels cos(phi). Asin puts phi in [-π/2,
            // π/2], which keeps cos(phi) ≥ 0, and omega and kappa come back in (-π, π]. At phi =
            // ±π/2 both Atan2 pairs are zero, so omega and kappa cannot be separated. If rounding
            // pushes element 6 past ±1, Math.Asin returns NaN.
            phi = Math.Asin(-matrix[6]);
            omega = Math.Atan2(matrix[7], matrix[8]);
            kappa = Math.Atan2(matrix[3], matrix[0]);
        }


        /// <summary>
        /// converts omega, phi, kappa to a rotation matrix (omega, phi, kappa order)
        /// </summary>
        /// <param name="omega">rotation about x-axis in radian</param>
        /// <param name="phi">rotation about y-axis in radian</param>
        /// <param name="kappa">rotation about z-axis in radian</param>
        /// <returns>array[9] of rotation matrix elements labelled as [0..8] for m11,m12,m13,m21,...m32,m33</returns>
        public static double[] GetPhiOmegaKappaRotationMatrix(double omega, double phi, double kappa)
        {
            // Writes out R = Ry(phi)·Rx(omega)·Rz(kappa). For example, the third column is Ry·Rx
            // applied to the z axis: (sin(phi)·cos(omega), -sin(omega), cos(phi)·cos(omega)). No
            // 3x3 variant exists, so this method flattens the matrix itself.
            double[,] m = new double[3, 3];

            double sp = Math.Sin(phi);
            double ck = Math.Cos(kappa);
            double cp = Math.Cos(phi);
            double so = Math.Sin(omega);
            double sk = Math.Sin(kappa);
            double co = Math.Cos(omega);

            m[0, 0] = cp * ck + sp * so * sk;
            m[1, 0] = co * sk;
            m[2, 0] = -sp * ck + cp * so * sk;
            m[0, 1] = -cp * sk + sp * so * ck;
            m[1, 1] = co * ck;
            m[2, 1] = sp * sk + cp * so * ck;
            m[0, 2] = sp * co;
            m[1, 2] = -so;
            m[2, 2] = cp * co;

            // Uses the same row-order layout that GetPhiOmegaKappa reads.
            return new[] { m[0, 0], m[0, 1], m[0, 2], m[1, 0], m[1, 1], m[1, 2], m[2, 0], m[2, 1], m[2, 2] };
        }

        /// <summary>
        /// decomposes a rotation matrix (omega,phi,kappa order) to omega, phi, kappa
        /// </summary>
        /// <param name="matrix">3x3 rot matrix (omega, phi, kappa order)</param>
        /// <param name="omega">rotation about x-axis [radian]</param>
        /// <param name="phi">rotation about y-axis [radian]</param>
        /// <param name="kappa">rotation about z-axis [radian]</param>
        public static void GetPhiOmegaKappa(double[] matrix, out double omega, out double phi, out double kappa)
        {
            if (matrix.Length != 9)
                throw new ArgumentException(string.Format("Invalid matrix passed to GetPhiOmegaKappa. Found {0} elements when there should be 9", matrix.Length));

            // Element 5 is -sin(omega); elements 2 and 8 are sin(phi)·cos(omega) and
            // cos(phi)·cos(omega); elements 3 and 4 are cos(omega)·sin(kappa) and
            // cos(omega)·cos(kappa). Atan2 of each pair cancels cos(omega). The decomposition
            // breaks down at omega = ±π/2, where both pairs are zero.
            omega = Math.Asin(-matrix[5]);
            phi = Math.Atan2(matrix[2], matrix[8]);
            kappa = Math.Atan2(matrix[3], matrix[4]);
        }

        /// <summary>
        /// Returns a right-handed rotation about one axis, laid out in row order. The axis letter
        /// is case-insensitive, and any other character throws. For example, π/2 about 'z' gives
        /// about {0,-1,0, 1,0,0, 0,0,1}; cosA is a tiny nonzero value, not exactly 0.
        /// </summary>
        public static double[] GetRotationMatrix(double angle, char axis)
        {
            double cosA = Math.Cos(angle);
            double sinA = Math.Sin(angle);
            double[] m;
            switch (Char.ToLower(axis))
            {
                case 'x':
                    m = new double[]{1, 0, 0, 
                                0, cosA, -sinA,
                                0, sinA, cosA};
                    break;
                case 'y':
                    m = new double[]{cosA, 0, sinA, 
                                0, 1, 0,
                                -sinA, 0, cosA};
                    break;
                case 'z':
                    m = new double[]{cosA, -sinA, 0, 
                                sinA, cosA, 0,
                                0, 0, 1};
                    break;
                default: throw new ArgumentException(string.Format("Invalid axis ({0}) for CameraMath.Rotate", axis));
            }
            return m;
        }

        /// <summary>
        /// Computes the product left·right: element 3*r+c is the dot product of left row r with
        /// right column c. The order matters, because rotations do not commute. Both lengths are
        /// checked before any element is read.
        /// </summary>
        public static double[] MultiplyMatrixMatrix(double[] leftMatrix, double[] rightMatrix)
        {
            double[] m = new double[9];

            if (leftMatrix.Length != 9)
                throw new ArgumentException(
                    string.Format(
                        "Invalid left matrix passed to MultiplyMatrixMatrix. Found {0} elements when there should be 9",
                        leftMatrix.Length));
            if (rightMatrix.Length != 9)
                throw new ArgumentException(
                    string.Format(
                        "Invalid right matrix passed to MultiplyMatrixMatrix. Found {0} elements when there should be 9",
                        rightMatrix.Length));

            m[0] = leftMatrix[0] * rightMatrix[0] + leftMatrix[1] * rightMatrix[3] + leftMatrix[2] * rightMatrix[6];
            m[1] = leftMatrix[0] * rightMatrix[1] + leftMatrix[1] * rightMatrix[4] + leftMatrix[2] * rightMatrix[7];
            m[2] = leftMatrix[0] * rightMatrix[2] + leftMatrix[1] * rightMatrix[5] + leftMatrix[2] * rightMatrix[8];

            m[3] = leftMatrix[3] * rightMatrix[0] + leftMatrix[4] * rightMatrix[3] + leftMatrix[5] * rightMatrix[6];
            m[4] = leftMatrix[3] * rightMatrix[1] + leftMatrix[4] * rightMatrix[4] + leftMatrix[5] * rightMatrix[7];
            m[5] = leftMatrix[3] * rightMatrix[2] + leftMatrix[4] * rightMatrix[5] + leftMatrix[5] * rightMatrix[8];

            m[6] = leftMatrix[6] * rightMatrix[0] + leftMatrix[7] * rightMatrix[3] + leftMatrix[8] * rightMatrix[6];
            m[7] = leftMatrix[6] * rightMatrix[1] + leftMatrix[7] * rightMatrix[4] + leftMatrix[8] * rightMatrix[7];
            m[8] = leftMatrix[6] * rightMatrix[2] + leftMatrix[7] * rightMatrix[5] + leftMatrix[8] * rightMatrix[8];

            return m;
        }

        /// <summary>
        /// Returns true only if all nine element pairs differ by less than Epsilon; either argument
        /// with a length other than nine throws.
        /// </summary>
        public static bool EqualsWithEpsilon(double[] lhsMatrix, double[] rhsMatrix)
        {
            if (lhsMatrix.Length != 9)
                throw new ArgumentException(
                    string.Format("Invalid left matrix passed to FuzzyEqual. Found {0} elements when there should be 9",
                        lhsMatrix.Length));
            if (rhsMatrix.Length != 9)
                throw new ArgumentException(
                    string.Format("Invalid right matrix passed to FuzzyEqual. Found {0} elements when there should be 9",
                        rhsMatrix.Length));

            bool equal = true;

            for (int k = 0; k < 9; k++)
            {
                // Once one pair fails, && skips the remaining comparisons, but the loop still runs
                // to nine.
                equal = equal && EqualsWithinEpsilon(lhsMatrix[k], rhsMatrix[k]);
            }

            return equal;
        }
        /// <summary>
        /// The test is strict, so a difference of exactly Epsilon is unequal. Any NaN makes the
        /// comparison false.
        /// </summary>
        static bool EqualsWithinEpsilon(double d0, double d1)
        {
            return Math.Abs(d0 - d1) < Epsilon;
        }

        /// <summary>
        /// For example, Math.PI gives 180.
        /// </summary>
        public static double Radian2Degree(double value)
        {
            return value * 180 / Math.PI;
        }

        /// <summary>
        /// For example, 90 gives π/2.
        /// </summary>
        public static double Degree2Radian(double value)
        {
            return Math.PI * value / 180;
        }
    }
}
