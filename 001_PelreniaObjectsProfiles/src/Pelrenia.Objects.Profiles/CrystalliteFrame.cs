using System;
using BaseLibrary.Math;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;

namespace Pelrenia.Objects.Profiles;

/// <summary>
/// Orthonormal dos cristalitos definido no espaco de Cartesiano a partir da
/// direcao principal [UVW] do critalito (e opcionalmente uma segunda direcao de
/// referencia para fixar o espaco em torno de E3).
///
///   E3 = u da direcao principal                 (normalizada com g)
///   E1 = componente de e_ref perpendicular a E3, normalizada
///        (e_ref = segunda dir ou eixo cartesiano de menor componente de u)
///   E2 = E3 x E1
/// </summary>
public sealed class CrystalliteFrame
{
    private const double AzimuthDegenerateSin = 1e-12;

    public double[] E1 { get; }
    public double[] E2 { get; }
    public double[] E3 { get; }

    private CrystalliteFrame(double[] e1, double[] e2, double[] e3)
    {
        E1 = e1;
        E2 = e2;
        E3 = e3;
    }

    /// <summary>
    /// Constroi o frame. Retorna null se o uvw principal ou a direcao de
    /// referencia for degenerado/invalido.
    /// </summary>
    public static CrystalliteFrame TryCreate(int[] mainUvw, int[] secondUvw, iMatrix g, byte lattice)
    {
        if (mainUvw == null || mainUvw.Length != 3 || g == null)
            return null;

        // u becomes E3. A zero or non-finite Cartesian vector, such as [000], yields null.
        double[] u = Normalized(CrystallographyMethods.PointFromLatticeToCartesian(mainUvw.ToDouble(), g, lattice));
        if (u == null)
            return null;

        double[] r;
        if (secondUvw != null && secondUvw.Length == 3)
        {
            r = CrystallographyMethods.PointFromLatticeToCartesian(secondUvw.ToDouble(), g, lattice);
        }
        else
        {
            // Without a second direction, the reference is the Cartesian axis where u has its
            // smallest absolute component, which keeps it far from parallel to u; ties keep the
            // lower index. Example: u = (0.6, 0, 0.8) gives the y axis.
            int dEne = 0;
            if (System.Math.Abs(u[1]) < System.Math.Abs(u[dEne])) dEne = 1;
            if (System.Math.Abs(u[2]) < System.Math.Abs(u[dEne])) dEne = 2;
            r = new double[3];
            r[dEne] = 1.0;
        }

        double rr = r[0] * r[0] + r[1] * r[1] + r[2] * r[2];
        // An explicit second direction of [000] leaves no reference axis.
        if (double.IsNaN(rr) || rr <= 0.0)
            return null;

        // Removes from r its projection on u, leaving only the part perpendicular to E3.
        double ru = r[0] * u[0] + r[1] * u[1] + r[2] * u[2];
        double vx = r[0] - ru * u[0];
        double vy = r[1] - ru * u[1];
        double vz = r[2] - ru * u[2];
        double vv = vx * vx + vy * vy + vz * vz;
        // Since u is unit length, vv = rr·sin²(angle between r and u). Rejecting vv ≤ 1e-9·rr
        // drops references whose sine to u is below about 3.2e-5.
        if (double.IsNaN(vv) || vv <= 1e-9 * rr)
            return null; // r paralelo (ou anti-paralelo) a u

        double d = 1.0 / System.Math.Sqrt(vv);
        double[] e1 = new double[] { vx * d, vy * d, vz * d };
        // E2 = E3 × E1, which gives a right-handed frame with E1 × E2 = E3.
        double[] e2 = new double[] { u[1] * e1[2] - u[2] * e1[1], u[2] * e1[0] - u[0] * e1[2], u[0] * e1[1] - u[1] * e1[0] };

        return new CrystalliteFrame(e1, e2, u);
    }

    /// <summary>Componentes da direcao unitaria (theta, phi) no referencial dos cristalitos.</summary>
    public (double e1, double e2, double e3) Components(double theta, double phi)
    {
        double x = MathMethods.XFromPointSpherical(1.0, theta, phi);
        double y = MathMethods.YFromPointSpherical(1.0, theta, phi);
        double z = MathMethods.ZFromPointSpherical(1.0, theta);
        return (x * E1[0] + y * E1[1] + z * E1[2],
                x * E2[0] + y * E2[1] + z * E2[2],
                x * E3[0] + y * E3[1] + z * E3[2]);
    }

    public (double cosTheta, double sinTheta, double cosPhi, double sinPhi) OrientationAngles(double theta, double phi)
    {
        var (e1, e2, e3) = Components(theta, phi);
        double rho = System.Math.Sqrt(e1 * e1 + e2 * e2);
        // Along ±E3 the azimuth is undefined, so phi is fixed at 0 (cos 1, sin 0). rho is the sine
        // of the polar angle measured from E3.
        if (rho <= AzimuthDegenerateSin)
            return (e3, 0.0, 1.0, 0.0);

        double invRho = 1.0 / rho;
        return (e3, rho, e1 * invRho, e2 * invRho);
    }

    /// <summary>Componentes da direcao [uvw] (cristalografica) no referencial dos cristalitos.</summary>
    public (double e1, double e2, double e3)? Components(int[] uvw, iMatrix g, byte lattice)
    {
        if (uvw == null || uvw.Length != 3 || g == null)
            return null;

        double[] v = Normalized(CrystallographyMethods.PointFromLatticeToCartesian(uvw.ToDouble(), g, lattice));
        if (v == null)
            return null;

        return (v[0] * E1[0] + v[1] * E1[1] + v[2] * E1[2],
                v[0] * E2[0] + v[1] * E2[1] + v[2] * E2[2],
                v[0] * E3[0] + v[1] * E3[1] + v[2] * E3[2]);
    }

    private static double[] Normalized(double[] v)
    {
        if (v == null || v.Length != 3)
            return null;

        double n2 = v[0] * v[0] + v[1] * v[1] + v[2] * v[2];
        if (double.IsNaN(n2) || double.IsInfinity(n2) || n2 <= 0.0)
            return null;

        double d = 1.0 / System.Math.Sqrt(n2);
        return new double[] { v[0] * d, v[1] * d, v[2] * d };
    }
}
