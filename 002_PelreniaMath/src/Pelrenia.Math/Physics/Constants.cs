using BaseLibrary.Math;

namespace Pelrenia.Math
{
    /// <summary>
    /// This class contains basic constants and universal mathematical and physical constants.
    /// </summary>
    public static class Constants
    {
        // Double precision zero

        /// <summary>
        /// Double precision threshold for numerical zero.
        /// </summary>
        public const double DoubleZero = 1.0e-12;

        /// <summary>
        /// Number of significant algarisms
        /// that Tol = 10^(-DoubleZeroAlgarisms) corresponds to.
        /// </summary>
        public const int DoubleZeroAlgarisms = 12;

        // Physical constants:

        /// <summary>
        /// Fractional size to be decreased and/or increased.
        /// </summary>
        public const double fractionDelta = 0.0001;

        /// <summary>
        /// Avogadro number [1/mol].
        /// </summary>
        public const double NAvog = 6.02214076e+23;

        /// <summary>
        /// NAvog/10^23.
        /// </summary>
        public const double NAvog23 = 6.02214076;

        /// <summary>
        /// Planck constant in eV*s.
        /// </summary>
        public const double Planck = 4.135667696e-15;

        /// <summary>
        /// Velocity of light in m/s.
        /// </summary>
        public const double CLigth = 2.99792458e8;

        // Peak profile parameters:

        /// <summary>
        /// aG = 2*sqrt(Ln(2)/pi)
        /// </summary>
        public const double aG = 0.93943727869965128;

        /// <summary>
        /// bG = 4*Ln(2)
        /// </summary>
        public const double bG = 2.77258872223978123;

        /// <summary>
        /// bGFT = pi^2/(4*Ln(2))
        /// </summary>
        public const double bGFT = 3.55970733124687608;

        /// <summary>
        /// aL = 2/pi
        /// </summary>
        public const double aL = 0.63661977236758138;

        /// <summary>
        /// bL = 4
        /// </summary>
        public const double bL = 4.0;

        /// <summary>
        /// aGS = pi^2/(4*Ln(2))
        /// </summary>
        public const double aGS = 3.55970733124687608;

        /// <summary>
        /// aLS = pi
        /// </summary>
        public const double aLS = 3.141592653589793;

        /// <summary>
        /// Reduced for ETA calculation.
        /// </summary>
        public static readonly double[] cEta = PseudoVoigtMethods.cEta;

        /// <summary>
        /// Reduced for ETA calculation.
        /// </summary>
        public static readonly double[] cEtaL = PseudoVoigtMethods.cEtaL;

        /// <summary>
        /// Reduced for ETA calculation.
        /// </summary>
        public static readonly double[] cEtaG = PseudoVoigtMethods.cEtaG;

        /// <summary>
        /// Pseudo-Voigt coefficients taken from PseudoVoigtMethods.cH.
        /// </summary>
        public static readonly double[] cH = PseudoVoigtMethods.cH;

        // Voigt width approximation

        /// <summary>
        /// Value = 0.5346.
        /// </summary>
        public const double vC1 = 0.5346;

        /// <summary>
        /// Value = 0.2165975.
        /// </summary>
        public const double vC2 = 0.2165975;

        /// <summary>
        /// Maximum number of arms in the half profile.
        /// </summary>
        public const short WidthMax = 6;

        /// <summary>
        /// Accentuated asymmetry domain limit (20000/2theta).
        /// </summary>
        public const double xLmax = 20000.0;
    }
}
