/*
 * Computes crystallographic quantities from lattice data. These are a unit-cell volume from edge
 * lengths and angles, a bond angle between three positions measured through a metric matrix, and
 * the product of an integer index vector with a metric tensor chosen by lattice code.
 * CalculeBondAngle forms two difference vectors from the centre and can wrap each through
 * MinimumImageDelta. It then measures them with BilinearForm and QuadraticForm, which evaluate
 * uᵀGv over the first three entries of each vector and the top-left 3x3 block of the matrix.
 * Arrays shorter than three entries make those methods throw.
 */
using BaseLibrary.Math;

namespace Pelrenia.Math;

public static class CrystallographicMethds
{
    /// <summary>
    /// Evaluates V = abc·sqrt(1 − cos²α − cos²β − cos²γ + 2·cosα·cosβ·cosγ) after converting the
    /// degree inputs with MathMethods.Radians. For a = b = c = 2 and all angles 90°, every cosine
    /// is about 0, so V ≈ 8. Angle sets that make the radicand negative give NaN from Sqrt.
    /// </summary>
    public static double CalculeVolumeCell(double a, double b, double c, double alphaDeg, double betaDeg, double gammaDeg)
    {
        double alpha = MathMethods.Radians(alphaDeg);
        double beta = MathMethods.Radians(betaDeg);
        double gamma = MathMethods.Radians(gammaDeg);

        double volume = a * b * c *
             System.Math.Sqrt(1 - System.Math.Pow(System.Math.Cos(alpha), 2) - System.Math.Pow(System.Math.Cos(beta), 2) - System.Math.Pow(System.Math.Cos(gamma), 2) + 2 * System.Math.Cos(alpha) * System.Math.Cos(beta) * System.Math.Cos(gamma));
        return volume;
    }

    /// <summary>
    /// Returns the angle at center in degrees. It returns NaN when either neighbour is within 1e-12
    /// metric length of the centre.
    /// </summary>
    public static double CalculeBondAngle(
        double[] center,
        double[] neighbor1,
        double[] neighbor2,
        MathNet.Numerics.LinearAlgebra.Matrix<double> g,
        bool minimumImage = true
    )
    {
        double[] v1 =
        [
            neighbor1[0] - center[0],
            neighbor1[1] - center[1],
            neighbor1[2] - center[2]
        ];

        double[] v2 =
        [
            neighbor2[0] - center[0],
            neighbor2[1] - center[1],
            neighbor2[2] - center[2]
        ];

        // Each vector is wrapped independently, so each neighbour is taken at its own nearest
        // periodic image of the centre.
        if (minimumImage)
        {
            v1 = MinimumImageDelta(v1, g);
            v2 = MinimumImageDelta(v2, g);
        }

        double dot = BilinearForm(v1, v2, g);

        double len1 = System.Math.Sqrt(QuadraticForm(v1, g));
        double len2 = System.Math.Sqrt(QuadraticForm(v2, g));

        // Guards the division below against a zero length when a neighbour coincides with the
        // centre or one of its periodic images.
        if (len1 < 1e-12 || len2 < 1e-12)
            return double.NaN;

        double cos = dot / (len1 * len2);
        // Rounding can push the ratio just past ±1, and Acos would then return NaN.
        cos = System.Math.Clamp(cos, -1.0, 1.0);

        double angleRad = System.Math.Acos(cos);
        return MathMethods.Degrees(angleRad);
    }

    public static double QuadraticForm(double[] d, MathNet.Numerics.LinearAlgebra.Matrix<double> g)
    {
        return BilinearForm(d, d, g);
    }

    public static double BilinearForm(double[] u, double[] v, MathNet.Numerics.LinearAlgebra.Matrix<double> g)
    {
        return
            u[0] * (g[0, 0] * v[0] + g[0, 1] * v[1] + g[0, 2] * v[2]) +
            u[1] * (g[1, 0] * v[0] + g[1, 1] * v[1] + g[1, 2] * v[2]) +
            u[2] * (g[2, 0] * v[0] + g[2, 1] * v[1] + g[2, 2] * v[2]);
    }

    /// <summary>
    /// First removes whole-cell offsets by subtracting Math.Round from each component. Then it
    /// tries all 26 ±1 shifts, because in an oblique cell the rounded vector is not always the
    /// shortest under g. For example, (0.7, −1.2, 0.1) becomes (−0.3, −0.2, 0.1) before the search.
    /// Math.Round rounds halves to even, so 0.5 becomes 0.5 and 1.5 becomes −0.5.
    /// </summary>
    public static double[] MinimumImageDelta(double[] delta, MathNet.Numerics.LinearAlgebra.Matrix<double> g)
    {
        double[] best = [
            delta[0] - System.Math.Round(delta[0]),
                delta[1] - System.Math.Round(delta[1]),
                delta[2] - System.Math.Round(delta[2])
        ];

        double bestDist = QuadraticForm(best, g);
        double[] bestVector = best;

        for (int i = -1; i <= 1; i++)
            for (int j = -1; j <= 1; j++)
                for (int k = -1; k <= 1; k++)
                {
                    if (i == 0 && j == 0 && k == 0)
                        continue;

                    double[] test = [
                            best[0] + i,
                        best[1] + j,
                        best[2] + k
                    ];

                    double testDist = QuadraticForm(test, g);
                    // A candidate must be shorter by more than 1e-15, so on ties the earlier
                    // vector is kept.
                    if (testDist < bestDist - 1e-15)
                    {
                        bestDist = testDist;
                        bestVector = test;
                    }
                }

        return bestVector;
    }

    /// <summary>
    /// Multiplies the index vector by the metric tensor GS, using the form of GS for the given lattice system
    /// </summary>
    public static double[] DirectionByLattice(this int[] hkl, MathNet.Numerics.LinearAlgebra.Matrix<double> GS,  byte lattice)
    {
        double a, b, c, adRoota, bdRootb,cdRootc, cd, dr0;

        // Each branch rebuilds GS·hkl from only the matrix entries that branch reads. An
        // off-diagonal term is rebuilt as sqrt(Gii)·sqrt(Gjj)·ratio, and that product equals the
        // original entry.
        switch (lattice)
        {
            case BaseLibrary.Numbers.CrystalBits.Tricla:
                a = GS[0, 0]; adRoota = System.Math.Sqrt(a);
                b = GS[1, 1]; bdRootb = System.Math.Sqrt(b);
                c = GS[2, 2]; cdRootc = System.Math.Sqrt(c);
                double beta = GS[1, 2] / (bdRootb * cdRootc);
                double alpha = GS[0, 2] / (adRoota * cdRootc);
                double gamma = GS[0, 1] / (adRoota * bdRootb);
                return
                [
                    (hkl[0] * a) + (hkl[1] * adRoota * bdRootb * gamma) + (hkl[2] * adRoota * cdRootc * alpha),
                    (hkl[0] * adRoota * bdRootb * gamma) + (hkl[1] * b) + (hkl[2] * bdRootb * cdRootc * beta),
                    (hkl[0] * adRoota * cdRootc *  alpha) + (hkl[1] *  bdRootb * cdRootc * beta) +  (hkl[2] * c)
                ];

            case BaseLibrary.Numbers.CrystalBits.Ortho:
                a = GS[0, 0];
                b = GS[1, 1];
                c = GS[2, 2];
               
                return
                [
                    a * hkl[0],
                    b * hkl[1],
                    c * hkl[2],
                ];

            case BaseLibrary.Numbers.CrystalBits.Tetra:
                a = GS[0, 0];
                c = GS[2, 2];

                return
                [
                    a * hkl[0],
                    a * hkl[1] ,
                    c * hkl[2]
                ];
            // One ratio, GS[1,2]/a, is applied to every off-diagonal pair. With a = 4 and GS[1,2]
            // = 0, hkl (1,0,0) gives (4,0,0).
            case BaseLibrary.Numbers.CrystalBits.Cubic:
                a = GS[0, 0];
                cd = GS[1, 2] / a;

                return
                [
                    (hkl[0] + (hkl[1] + hkl[2]) * cd) * a,
                    (hkl[1] + (hkl[0] + hkl[2]) * cd) * a,
                    (hkl[2] + (hkl[0] + hkl[1]) * cd) * a
                ];
            // Reads only GS[0,0] and GS[2,2], with a fixed 0.5 coupling between the first two
            // indices. With a = 2, hkl (1,1,0) gives (3,3,0).
            case BaseLibrary.Numbers.CrystalBits.Hexa:
                a = GS[0, 0];
                c = GS[2, 2];

                return
                [
                    (hkl[0] + 0.5 * hkl[1]) * a,
                    (0.5 * hkl[0] + hkl[1]) * a ,
                     hkl[2] * c
                ];

            // Reads every entry, and a equals GS[0,0], so this is the full matrix product.
            case BaseLibrary.Numbers.CrystalBits.Trigo:
                a = GS[0, 0];

                return
                [
                    hkl[0] * a + hkl[1] * GS[0, 1] + hkl[2] * GS[0, 2],
                    hkl[0] * GS[1, 0] + hkl[1] * GS[1, 1] + hkl[2] * GS[1, 2],
                    hkl[0] * GS[2, 0] + hkl[1] * GS[2, 1] + hkl[2] * GS[2, 2]
                ];

            // Both codes share one shape, where GS[0,2] couples the first and third indices and
            // the second index stays independent.
            case BaseLibrary.Numbers.CrystalBits.Monoc:
            case BaseLibrary.Numbers.CrystalBits.MonoA:

                a = GS[0, 0]; adRoota = System.Math.Sqrt(a);
                b = GS[1, 1]; bdRootb = System.Math.Sqrt(b);
                c = GS[2, 2]; cdRootc = System.Math.Sqrt(GS[2, 2]);
                double beta2 = GS[0, 2] / (adRoota * cdRootc);

                return
                [
                    (hkl[0] * a) + ( hkl[2] * adRoota * cdRootc * beta2),
                    (hkl[1] *  b) ,
                    (hkl[0] * adRoota * cdRootc * beta2) + (hkl[2] * c)
                ];
            // GS[0,1] couples the first two indices, and the third is scaled by GS[2,2] alone.
            case BaseLibrary.Numbers.CrystalBits.MonoB:
                a = GS[0, 0]; adRoota = System.Math.Sqrt(a);
                b = GS[1, 1]; bdRootb = System.Math.Sqrt(b);
                c = GS[2, 2]; cdRootc = System.Math.Sqrt(c);
                
                double alpha2 = GS[0, 1] / (adRoota * bdRootb);

                return
                [
                    (hkl[0] * a + hkl[1] * adRoota * bdRootb * alpha2 ),
                    (hkl[0] * adRoota * bdRootb * alpha2 + hkl[1] * b),
                     hkl[2] * c,
                ];
            // GS[1,2] couples the second and third indices, and the first is scaled by GS[0,0]
            // alone.
            case BaseLibrary.Numbers.CrystalBits.MonoC:
                a = GS[0, 0]; adRoota = System.Math.Sqrt(a);
                b = GS[1, 1]; bdRootb = System.Math.Sqrt(b);
                c = GS[2, 2]; cdRootc = System.Math.Sqrt(c);
                dr0 = GS[1, 2] / (bdRootb * cdRootc);

                return
                [
                    hkl[0] * a,
                    hkl[1] * b + hkl[2] * bdRootb * cdRootc * dr0,
                      hkl[1] * bdRootb * cdRootc * dr0 + hkl[2] * c,
                ];
            // An unrecognised lattice code yields three NaN values instead of throwing.
            default:
                return [double.NaN, double.NaN, double.NaN];
        }
    }
}
