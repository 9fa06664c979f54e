using BaseLibrary;
using Pelrenia.Math.Matrix;

namespace Pelrenia.Math
{
    /// <summary>
    /// CalculeSHFromAngles reuses the angles from CalculeSphericalAngles so they are not recomputed
    /// for each evaluation. Both evaluation paths use the Laue symmetry that SetSymmetry stored.
    /// </summary>
    public interface ISphericalHarmonic
    {
        /// <summary>
        /// Return the quantity of the indices needed to calculate.
        /// </summary>
        int IndicesCount { get; }

        /// <summary>
        /// Gets the order of the spherical harmonic (l).
        /// </summary>
        byte Order { get; }

        /// <summary>
        /// First set laue class by calling SetSymmetry.
        /// </summary>
        double CalculeSH(int[] hkl, double[] cs, double alpha, double d, iMatrix G, iMatrix GS, byte axisChoice);

        /// <summary>
        /// Evaluates the spherical harmonic at precomputed spherical angles,
        /// using the current Laue symmetry from SetSymmetry.
        /// Equivalent to CalculeSH without recomputing the angles - use this
        /// path for anisotropic diffraction, indices are the same.
        /// </summary>
        double CalculeSHFromAngles(double cosTheta, double phi, double[] cs, double alphaDeg);
        (double cosTheta, double phi) CalculeSphericalAngles(int[] hkl, double d, iMatrix G, iMatrix GS, byte lattice, byte axisChoice);
        List<(byte, byte, bool)> GetIndices();
        BaseLibrary.GOSResult ProcessIndexFromLaue(int parametersCount);
        /// <summary>
        /// Call this before either evaluation method, because both read the Laue class, lattice and
        /// axis choice set here.
        /// </summary>
        void SetSymmetry(byte laue, byte lattice, byte axisChoice);
    }
}
