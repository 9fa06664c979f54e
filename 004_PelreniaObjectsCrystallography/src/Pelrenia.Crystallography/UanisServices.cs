using System.Globalization;

namespace Pelrenia.Crystallography;

/// <summary>
/// Anisotropic displacement parameters (U11, U22, U33, U12, U13, U23, in the a*-normalised
/// convention of the Uanis line): conversion from and to Uiso, physical checks, and the text
/// written for a Uanis line.
/// </summary>
public static class UanisServices
{
    /// <summary>An identifier made of letters, digits and '_' only (a leading digit gets '_' in front).</summary>
    public static string Sanitize(string identifier)
    {
        if (string.IsNullOrEmpty(identifier)) return "_";
        var chars = identifier.Select(c => char.IsLetterOrDigit(c) && c < 128 ? c : '_').ToArray();
        string s = new string(chars);
        return char.IsDigit(s[0]) ? "_" + s : s;
    }

    /// <summary>The Uanis parameters of an isotropic Uiso: Uii = Uiso, U12 = Uiso·cosγ*, U13 = Uiso·cosβ*, U23 = Uiso·cosα*.</summary>
    public static string BuildUanisParametersText(double uiso, double cosAlphaS, double cosBetaS, double cosGammaS,
        AdpConstraints constraints, string identifier)
        => BuildUanisParametersText([uiso, uiso, uiso, uiso * cosGammaS, uiso * cosBetaS, uiso * cosAlphaS], constraints, identifier);

    /// <summary>
    /// The six Uanis parameters: each free component a refinable variable "(Uij_id = @value)", each
    /// dependent one the expression of the free ones the site symmetry imposes, a zero one "#0".
    /// </summary>
    public static string BuildUanisParametersText(double[] u, AdpConstraints constraints, string identifier)
    {
        string id = Sanitize(identifier);
        double[] s = constraints.Symmetrize(u);
        var names = AdpConstraints.ComponentNames;
        string Var(int c) => $"{names[c]}_{id}";
        var text = new string[6];
        foreach (int c in constraints.FreeComponents)
            text[c] = $"({Var(c)} = @{Format(s[c])})";
        foreach (var (dependent, terms) in constraints.DependentRelations)
        {
            text[dependent] = terms.Count == 0 ? "#0" : "(" + string.Join(" + ", terms.Select(t =>
                t.Coef == 1 ? Var(t.RefIndex) : $"{Format(t.Coef)} * {Var(t.RefIndex)}")) + ")";
        }
        return string.Join(" ", text);
    }

    private static string Format(double v) => v.ToString("G6", CultureInfo.InvariantCulture);

    /// <summary>
    /// Brings the diagonal components into [lower, upper] and each off-diagonal Uij within
    /// ±0.99·sqrt(Uii·Ujj), so that the tensor stays physical.
    /// </summary>
    public static double[] ClampToPhysical(double[] u, double lower, double upper, out bool changed)
    {
        var r = (double[])u.Clone();
        for (int i = 0; i < 3; i++) r[i] = System.Math.Clamp(r[i], lower, upper);
        (int Off, int I, int J)[] pairs = [(3, 0, 1), (4, 0, 2), (5, 1, 2)];
        foreach (var (off, i, j) in pairs)
        {
            double limit = 0.99 * System.Math.Sqrt(r[i] * r[j]);
            r[off] = System.Math.Clamp(r[off], -limit, limit);
        }
        changed = false;
        for (int k = 0; k < 6; k++)
            if (r[k] != u[k]) changed = true;
        return r;
    }

    /// <summary>Sylvester's criterion on [[U11,U12,U13],[U12,U22,U23],[U13,U23,U33]].</summary>
    public static bool IsPositiveDefinite(double[] u)
    {
        double d1 = u[0];
        double d2 = u[0] * u[1] - u[3] * u[3];
        double d3 = u[0] * (u[1] * u[2] - u[5] * u[5]) - u[3] * (u[3] * u[2] - u[5] * u[4]) + u[4] * (u[3] * u[5] - u[1] * u[4]);
        return d1 > 0 && d2 > 0 && d3 > 0;
    }

    /// <summary>Ueq = 1/3 Σij Uij ai* aj* ai aj cos(ai, aj).</summary>
    public static double ComputeEquivalentUiso(double[] u, double a, double b, double c,
        double aS, double bS, double cS, double cosAlpha, double cosBeta, double cosGamma)
        => (u[0] * a * a * aS * aS + u[1] * b * b * bS * bS + u[2] * c * c * cS * cS
            + 2 * u[3] * a * b * aS * bS * cosGamma + 2 * u[4] * a * c * aS * cS * cosBeta
            + 2 * u[5] * b * c * bS * cS * cosAlpha) / 3;
}
