using System.Numerics;

namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>
/// Closed-form dislocation fields as plain functions of (x, y) for a
/// dislocation line along z: displacements and the scalar pieces.
/// </summary>
internal static class DefectFields
{
    /// <summary>
    /// Edge dislocation displacement, dislocation line along z, Burgers vector
    /// of magnitude b along +x, Poisson's ratio nu: (u_x, u_y, 0).
    /// </summary>
    public static DefectVector Edge(double x, double y, double b, double poisson, double coreRadius)
    {
        (x, y) = Clamp(x, y, coreRadius);
        return EdgeUnclamped(x, y, b, poisson, coreRadius);
    }

    private static DefectVector EdgeUnclamped(double x, double y, double b, double poisson, double coreRadius)
    {
        var r2 = x * x + y * y;
        if (r2 == 0d)
        {
            return DefectVector.Zero;
        }

        var angle = System.Math.Atan2(y, x);
        // Atan2 jumps from π to -π across the negative x half-axis, so ux steps by b there.
        var ux = (b / (2d * System.Math.PI)) * (angle + x * y / (2d * (1d - poisson) * r2));
        // The log is taken relative to coreRadius, so this term vanishes at r = coreRadius;
        // coreRadius must be nonzero.
        var uy = -(b / (2d * System.Math.PI)) * ((1d - 2d * poisson) / (4d * (1d - poisson)) * System.Math.Log(r2 / (coreRadius * coreRadius))
            + (x * x - y * y) / (4d * (1d - poisson) * r2));
        return new DefectVector(ux, uy, 0d);
    }

    /// <summary>Edge dislocation dilatation e_xx + e_yy.</summary>
    public static double EdgeDilatation(double x, double y, double b, double poisson, double coreRadius)
    {
        (x, y) = Clamp(x, y, coreRadius);
        return EdgeDilatationUnclamped(x, y, b, poisson);
    }

    private static double EdgeDilatationUnclamped(double x, double y, double b, double poisson)
    {
        if (x == 0d && y == 0d)
        {
            return 0d;
        }

        return -(b / (2d * System.Math.PI)) * (1d - 2d * poisson) / (1d - poisson) * y / (x * x + y * y);
    }

    /// <summary>
    /// Edge dislocation rotation omega_z = (1/2)(du_y/dx - du_x/dy).
    /// </summary>
    public static double EdgeRotation(double x, double y, double b, double coreRadius)
    {
        (x, y) = Clamp(x, y, coreRadius);
        var r2 = x * x + y * y;
        return r2 == 0d ? 0d : -(b / (2d * System.Math.PI)) * x / r2;
    }

    /// <summary>Screw dislocation z-displacement (Burgers vector b along z, line along z).</summary>
    public static DefectVector Screw(double x, double y, double b)
    {
        // Not clamped. Steps by b across the negative x half-axis.
        return new DefectVector(0d, 0d, b * System.Math.Atan2(y, x) / (2d * System.Math.PI));
    }

    /// <summary>
    /// Edge dislocation displacement inside a slab bounded by x = +-h, from the
    /// image sums, with core clamping applied to the dislocation and its two
    /// nearest images.
    /// </summary>
    public static DefectVector SlabEdge(double x, double y, double xd, double h, double b, double poisson, double coreRadius)
    {
        SlabSums(x, y, xd, h, out var angle, out var lnR, out var k);
        var ux = b / (2d * System.Math.PI) * (angle + y * k.Real / (2d * (1d - poisson))) + (y >= 0d ? b : 0d);
        var uy = -b / (2d * System.Math.PI) * ((1d - 2d * poisson) / (4d * (1d - poisson)) * 2d * lnR
            + 2d * y * k.Imaginary / (4d * (1d - poisson)));
        var field = new DefectVector(ux, uy, 0d);

        foreach ((var xWhere, var sign) in NearLines(xd, h))
        {
            // Swaps the unclamped near-line terms inside the image sums for clamped ones. The
            // difference is zero beyond coreRadius of each line, and farther images stay
            // unclamped.
            field += Edge(x - xWhere, y, sign * b, poisson, coreRadius) - EdgeUnclamped(x - xWhere, y, sign * b, poisson, coreRadius);
        }

        return field;
    }

    /// <summary>Edge dislocation dilatation inside the slab, with core clamping applied to the nearest lines.</summary>
    public static double SlabEdgeDilatation(double x, double y, double xd, double h, double b, double poisson, double coreRadius)
    {
        SlabSums(x, y, xd, h, out _, out _, out var k);
        var dilatation = b / (2d * System.Math.PI) * (1d - 2d * poisson) / (1d - poisson) * k.Imaginary;
        foreach ((var xWhere, var sign) in NearLines(xd, h))
        {
            // Same clamping swap as in SlabEdge, applied to the same three lines.
            dilatation += EdgeDilatation(x - xWhere, y, sign * b, poisson, coreRadius)
                - EdgeDilatationUnclamped(x - xWhere, y, sign * b, poisson);
        }

        return dilatation;
    }

    /// <summary>Screw dislocation z-displacement inside the slab.</summary>
    public static DefectVector SlabScrew(double x, double y, double xd, double h, double b)
    {
        SlabSums(x, y, xd, h, out var angle, out _, out _);
        return new DefectVector(0d, 0d, b / (2d * System.Math.PI) * angle + (y >= 0d ? b : 0d));
    }

    /// <summary>
    /// Image sums of the slab solution over the period 4h: the angle, the
    /// logarithm ln|r / r'| of the sine-mapped coordinate with respect to the
    /// dislocation at x_d and its mirror at 2h - x_d, and the complex sum k(z).
    /// </summary>
    private static void SlabSums(double x, double y, double xd, double h, out double angle, out double lnR, out Complex k)
    {
        // The dislocation at xd and its opposite-signed mirror at 2h - xd repeat every 4h.
        // Example: h = 10 and xd = 3 give mirror 17 and period 40.
        var period = 4d * h;
        var primary = xd;
        var mirror = 2d * h - xd;
        var z = new Complex(x, y);
        var primaryMap = System.Math.PI * (z - primary) / period;
        var mirrorMap = System.Math.PI * (z - mirror) / period;
        var primarySin = Complex.Sin(primaryMap);
        var mirrorSin = Complex.Sin(mirrorMap);

        lnR = System.Math.Log(primarySin.Magnitude) - System.Math.Log(mirrorSin.Magnitude);
        k = System.Math.PI / period * (Complex.Cos(primaryMap) / primarySin - Complex.Cos(mirrorMap) / mirrorSin);

        // The angle is built for the upper half plane and negated below, so it is odd in y.
        var absoluteY = System.Math.Abs(y);
        var primaryExp = Complex.Exp(2d * Complex.ImaginaryOne * System.Math.PI * (new Complex(x, absoluteY) - primary) / period);
        var mirrorExp = Complex.Exp(2d * Complex.ImaginaryOne * System.Math.PI * (new Complex(x, absoluteY) - mirror) / period);
        var anglePlus = System.Math.PI * (primary - mirror) / period + (1d - primaryExp).Phase - (1d - mirrorExp).Phase;
        angle = y >= 0d ? anglePlus : -anglePlus;
    }

    private static (double X, double Sign)[] NearLines(double xd, double h)
    {
        // The dislocation, its mirror about x = h, and its mirror about x = -h, both mirrors with
        // opposite sign. Example: h = 10 and xd = 3 give 3 (+), 17 (-) and -23 (-).
        return new[] { (xd, 1d), (2d * h - xd, -1d), (-2d * h - xd, -1d) };
    }

    private static (double X, double Y) Clamp(double x, double y, double coreRadius)
    {
        var radius = System.Math.Sqrt(x * x + y * y);
        // Points inside the core are pushed out radially to the core circle; the exact line
        // position is left alone for the callers' zero checks. Example: (0.5, 0) with core 2
        // becomes (2, 0).
        if (radius >= coreRadius || radius == 0d)
        {
            return (x, y);
        }

        var factor = coreRadius / radius;
        return (x * factor, y * factor);
    }
}
