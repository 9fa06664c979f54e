// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.Math;

/// <summary>
/// Pseudo-Voigt relations of Thompson, Cox and Hastings (J. Appl. Cryst. 20 (1987) 79-83):
/// H^5 = sum cH[i] HG^(5-i) HL^i, eta = sum cEta[i] (HL/H)^(i+1); and their inverse by Ida, Ando and Toraya
/// (J. Appl. Cryst. 33 (2000) 1311-1316): HG/H = (sum cEtaG[i] eta^i)^(1/2), HL/H = sum cEtaL[i] eta^(i+1).
/// </summary>
public static class PseudoVoigtMethods
{
    public static readonly double[] cH = [1.0, 2.69269, 2.42843, 4.47163, 0.07842, 1.0];

    public static readonly double[] cEta = [1.36603, -0.47719, 0.11116];

    public static readonly double[] cEtaG = [1.0, -0.74417, -0.24781, -0.00810];

    public static readonly double[] cEtaL = [0.72928, 0.19289, 0.07783];

    /// <summary>Full width at half maximum and mixing parameter eta of the pseudo-Voigt for the Gaussian and Lorentzian widths.</summary>
    public static (double fwhm, double eta) psVoigtFWHM(double fwhmG, double fwhmL)
    {
        double h5 = 0;
        for (int i = 0; i < cH.Length; i++)
            h5 += cH[i] * MathMethods.IntPow(fwhmG, 5 - i) * MathMethods.IntPow(fwhmL, i);
        double fwhm = System.Math.Pow(h5, 0.2);
        double eta = 0;
        for (int i = 0; i < cEta.Length; i++)
            eta += cEta[i] * MathMethods.IntPow(fwhmL / fwhm, i + 1);
        return (fwhm, eta);
    }

    /// <summary>Pseudo-Voigt FWHM from its Gaussian width and eta.</summary>
    public static double psVoigtHG(double fwhmG, double eta)
    {
        double sum = 0;
        for (int i = 0; i < cEtaG.Length; i++)
            sum += cEtaG[i] * MathMethods.IntPow(eta, i);
        return fwhmG / System.Math.Sqrt(sum);
    }

    /// <summary>Pseudo-Voigt FWHM from its Lorentzian width and eta.</summary>
    public static double psVoigtHL(double fwhmL, double eta)
    {
        double sum = 0;
        for (int i = 0; i < cEtaL.Length; i++)
            sum += cEtaL[i] * MathMethods.IntPow(eta, i + 1);
        return fwhmL / sum;
    }

    /// <summary>
    /// Integral breadth (area / height) of the pseudo-Voigt with Lorentzian area fraction eta and FWHM:
    /// beta = pi fwhm / (2 eta + 2 (1 - eta) sqrt(pi ln 2)).
    /// </summary>
    public static double psVoigtBeta(double eta, double fwhm) => fwhm * BreadthPerFwhm(eta);

    /// <summary>FWHM of the pseudo-Voigt with integral breadth beta and eta (inverse of <see cref="psVoigtBeta"/>).</summary>
    public static double psVoigtHBeta(double beta, double eta) => beta / BreadthPerFwhm(eta);

    private static double BreadthPerFwhm(double eta) => System.Math.PI / (2 * eta + 2 * (1 - eta) * System.Math.Sqrt(System.Math.PI * System.Math.Log(2)));
}
