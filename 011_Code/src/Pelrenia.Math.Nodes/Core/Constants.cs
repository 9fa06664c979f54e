/*
 * Shared numeric constants: a near-zero tolerance with its digit count, a fraction step, and the
 * Avogadro, Planck and light-speed values.
 */
namespace Pelrenia.Math.Nodes
{
    internal static class Constants
    {
        public const double DoubleZero = 10e-13;
        public const int DoubleZeroAlgarisms = 12;
        public const double fractionDelta = 0.0001;

        public const double NAvog = 6.02214076e+23;
        public const double Planck = 4.135667696e-15;
        public const double CLigth = 2.99792458e+08;
    }
}
