/*
 * Checks the rotation helpers in CameraMath. The two angle orders must survive a round trip
 * through their matrices, and the kappa-phi-omega matrix must equal the product of single-axis
 * rotations. Malformed inputs must be refused, and a camera must be found in a list by value.
 */
using System;
using Xunit;

namespace Microsoft.UltraCam.Dfa.Managed.Tests
{
    public class CameraMathTests
    {
        [Fact]
        public void AnglesComeBackFromTheirRotationMatrices()
        {
            // Builds the matrix from omega 0.1, phi -0.2 and kappa 0.3, then decomposes it again;
            // 12 decimal places allow only rounding noise.
            CameraMath.GetKappaPhiOmega(CameraMath.GetKappaPhiOmegaRotationMatrix(0.1, -0.2, 0.3), out double omega, out double phi, out double kappa);
            Assert.Equal(0.1, omega, 12);
            Assert.Equal(-0.2, phi, 12);
            Assert.Equal(0.3, kappa, 12);

            CameraMath.GetPhiOmegaKappa(CameraMath.GetPhiOmegaKappaRotationMatrix(0.1, -0.2, 0.3), out omega, out phi, out kappa);
            Assert.Equal(0.1, omega, 12);
            Assert.Equal(-0.2, phi, 12);
            Assert.Equal(0.3, kappa, 12);

            Assert.Equal(180, CameraMath.Radian2Degree(Math.PI), 12);
            Assert.Equal(Math.PI / 2, CameraMath.Degree2Radian(90), 12);
        }

        [Fact]
        public void KappaPhiOmegaMatrixIsTheProductOfTheAxisRotations()
        {
            // Rz(0.3)·(Ry(-0.2)·Rx(0.1)) applies the omega rotation first and kappa last; 'Y'
            // passes in upper case, so that axis letter is matched regardless of case.
            double[] product = CameraMath.MultiplyMatrixMatrix(CameraMath.GetRotationMatrix(0.3, 'z'),
                CameraMath.MultiplyMatrixMatrix(CameraMath.GetRotationMatrix(-0.2, 'Y'), CameraMath.GetRotationMatrix(0.1, 'x')));

            Assert.True(CameraMath.EqualsWithEpsilon(product, CameraMath.GetKappaPhiOmegaRotationMatrix(0.1, -0.2, 0.3)));
            // A kappa change of only 0.0001 must already fall outside the tolerance of
            // EqualsWithEpsilon.
            Assert.False(CameraMath.EqualsWithEpsilon(product, CameraMath.GetKappaPhiOmegaRotationMatrix(0.1, -0.2, 0.3001)));
        }

        [Fact]
        public void MatricesOfTheWrongLengthAndUnknownAxesAreRefused()
        {
            // Eight or ten values instead of nine, operands of mismatched length and an axis
            // letter other than x, y or z each raise ArgumentException.
            Assert.Throws<ArgumentException>(() => CameraMath.GetKappaPhiOmega(new double[8], out _, out _, out _));
            Assert.Throws<ArgumentException>(() => CameraMath.GetPhiOmegaKappa(new double[10], out _, out _, out _));
            Assert.Throws<ArgumentException>(() => CameraMath.MultiplyMatrixMatrix(new double[9], new double[3]));
            Assert.Throws<ArgumentException>(() => CameraMath.EqualsWithEpsilon(new double[4], new double[9]));
            Assert.Throws<ArgumentException>(() => CameraMath.GetRotationMatrix(0.1, 'w'));
        }

        [Fact]
        public void CamerasIndexInListFindsAnEqualCamera()
        {
            var cameras = TestBlock.Create().CamDefs;
            var copy = TestBlock.Create().CamDefs[1];
            Assert.Equal(1, CameraMath.CamerasIndexInList(cameras, copy));
            // Two separately created blocks give equal cameras, so the match is by value; changing
            // only Type makes the camera unfound, and the answer is -1.
            copy.Type = 3;
            Assert.Equal(-1, CameraMath.CamerasIndexInList(cameras, copy));
        }
    }
}
