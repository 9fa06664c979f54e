/*
 * An immutable description of one white-beam spectrum: a wavelength range from LambdaMin to
 * LambdaMax, plus intensity, edge, Tau, jump, broadening and detector absorption terms, all set
 * once by the constructor in argument order. Because it is a readonly struct, it is copied on
 * assignment and its fields never change afterwards.
 */
namespace Pelrenia.Objects.AllCarriers
{
    public readonly struct WhiteSpectrum
    {
        public readonly double LambdaMin;
        public readonly double LambdaMax;
        public readonly double Intensity;
        public readonly double Edge;
        public readonly double Tau;
        public readonly double Jump;
        public readonly double Broadening;
        public readonly double DetectorAbs;

        public WhiteSpectrum(double lambdaMin, double lambdaMax, double intensity,
                             double edge, double tau, double jump,
                             double broadening, double detectorAbs)
        {
            LambdaMin = lambdaMin;
            LambdaMax = lambdaMax;
            Intensity = intensity;
            Edge = edge;
            Tau = tau;
            Jump = jump;
            Broadening = broadening;
            DetectorAbs = detectorAbs;
        }
    }
}
