/*
 * Holds a symmetry operation as an integer 3×3 matrix and a translation wrapped into [0,1) and
 * snapped to multiples of 1/24. Instances never change, because the constructor and the array
 * getters copy. Compose builds its product through the same constructor, so products are
 * normalised too. Determinant and trace drive the rotation type and order, while formatting,
 * equality and hashing all read the two private arrays.
 */
namespace Pelrenia.Crystallography;

public enum SymmetryElementKind
{
    Identity,
    Translation,
    Rotation,
    ScrewRotation,
    Inversion,
    Rotoinversion,
    Reflection,
    GlideReflection
}

/// <summary>
/// Seitz operation (W,w): an integer rotation part and a fractional translation part,
/// the translation kept in [0,1).
/// </summary>
public sealed class SymmetryOperation : IEquatable<SymmetryOperation>
{
    private readonly int[,] rotation;
    private readonly double[] translation;

    public SymmetryOperation(int[,] rotation, double[] translation)
    {
        // Cloning keeps the instance independent of the caller's array; only three translation
        // entries are read.
        this.rotation = (int[,])rotation.Clone();
        this.translation = new double[3];
        for (int i = 0; i < 3; i++) this.translation[i] = Reduce(translation[i]);
    }

    /// <summary>
    /// Wraps t with Floor, snaps it to the nearest 1/24 when within 1e-9, and maps anything within
    /// 1e-9 of 1 to 0. Example: -0.25 becomes 0.75, and 0.9999999999 snaps to 1 and returns 0, the
    /// exact zero HasZeroTranslation tests for.
    /// </summary>
    private static double Reduce(double t)
    {
        t -= System.Math.Floor(t);
        double n = System.Math.Round(t * 24) / 24;
        if (System.Math.Abs(t - n) < 1e-9) t = n;
        return t >= 1 - 1e-9 ? 0 : t;
    }

    public int R(int row, int col) => this.rotation[row, col];

    public double T(int i) => this.translation[i];

    public int[,] GetRotation() => (int[,])this.rotation.Clone();

    public double[] GetTranslation() => (double[])this.translation.Clone();

    /// <summary>W·x + w, without bringing the result back into the cell.</summary>
    public (double x, double y, double z) ApplyToPointRaw(double x, double y, double z)
        => (this.rotation[0, 0] * x + this.rotation[0, 1] * y + this.rotation[0, 2] * z + this.translation[0],
            this.rotation[1, 0] * x + this.rotation[1, 1] * y + this.rotation[1, 2] * z + this.translation[1],
            this.rotation[2, 0] * x + this.rotation[2, 1] * y + this.rotation[2, 2] * z + this.translation[2]);

    /// <summary>The product this·other: (W1·W2, W1·w2 + w1).</summary>
    public SymmetryOperation Compose(SymmetryOperation other)
    {
        var r = new int[3, 3];
        var t = new double[3];
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
                for (int k = 0; k < 3; k++) r[i, j] += this.rotation[i, k] * other.rotation[k, j];
            // The constructor wraps W1·w2 + w1 back into the cell, e.g. 0.5 + 0.75 becomes 0.25.
            t[i] = this.translation[i];
            for (int k = 0; k < 3; k++) t[i] += this.rotation[i, k] * other.translation[k];
        }
        return new SymmetryOperation(r, t);
    }

    public bool IsRotationIdentity
    {
        get
        {
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    if (this.rotation[i, j] != (i == j ? 1 : 0)) return false;
            return true;
        }
    }

    public bool HasZeroTranslation => this.translation[0] == 0 && this.translation[1] == 0 && this.translation[2] == 0;

    public int Determinant
        => this.rotation[0, 0] * (this.rotation[1, 1] * this.rotation[2, 2] - this.rotation[1, 2] * this.rotation[2, 1])
         - this.rotation[0, 1] * (this.rotation[1, 0] * this.rotation[2, 2] - this.rotation[1, 2] * this.rotation[2, 0])
         + this.rotation[0, 2] * (this.rotation[1, 0] * this.rotation[2, 1] - this.rotation[1, 1] * this.rotation[2, 0]);

    public int Trace => this.rotation[0, 0] + this.rotation[1, 1] + this.rotation[2, 2];

    /// <summary>ITA rotation type from trace and determinant: 1, 2, 3, 4, 6 or -1, -2 (m), -3, -4, -6.</summary>
    public int RotationType
    {
        get
        {
            int det = this.Determinant;
            // det·Trace is the trace of the proper part det·W, which fixes the fold: 3→1, -1→2,
            // 0→3, 1→4, 2→6, and anything else gives 0. Example: mirror diag(1,1,-1) has det -1
            // and trace 1, so the product is -1 and the type is -2.
            int n = (det * this.Trace) switch { 3 => 1, -1 => 2, 0 => 3, 1 => 4, 2 => 6, _ => 0 };
            return det * n;
        }
    }

    /// <summary>Order of the rotation part (the smallest n with W^n = I).</summary>
    public int RotationOrder
    {
        get
        {
            int type = this.RotationType;
            // Improper types need explicit orders, since -1 repeats after two steps and -3 only
            // after six; proper types and the unknown 0 pass through as absolute values.
            return type switch { -1 => 2, -2 => 2, -3 => 6, -4 => 4, -6 => 6, _ => System.Math.Abs(type) };
        }
    }

    /// <summary>The operation as coordinate triplet, e.g. "-x,y,-z+1/2".</summary>
    public string ToXyzString()
    {
        var parts = new string[3];
        for (int i = 0; i < 3; i++)
        {
            var sb = new System.Text.StringBuilder();
            for (int j = 0; j < 3; j++)
            {
                // A minus goes before negative coefficients, a plus only between terms, and the
                // magnitude appears only when it is not 1: row (2,0,-1) gives "2x-z".
                int c = this.rotation[i, j];
                if (c == 0) continue;
                if (c < 0) sb.Append('-');
                else if (sb.Length > 0) sb.Append('+');
                if (System.Math.Abs(c) != 1) sb.Append(System.Math.Abs(c));
                sb.Append("xyz"[j]);
            }
            // Zero translations are left out; row (0,0,-1) with 0.5 gives "-z+1/2", and a row with
            // neither terms nor translation becomes "0".
            if (this.translation[i] != 0)
            {
                if (sb.Length > 0) sb.Append('+');
                sb.Append(Fraction(this.translation[i]));
            }
            parts[i] = sb.Length == 0 ? "0" : sb.ToString();
        }
        return string.Join(",", parts);
    }

    private static string Fraction(double v)
    {
        // The first denominator from 1 to 24 that makes v·d an integer within 1e-6 wins, so 0.75
        // yields "3/4" at d = 4; without a match the value falls back to six significant digits.
        for (int d = 1; d <= 24; d++)
        {
            double n = v * d;
            if (System.Math.Abs(n - System.Math.Round(n)) < 1e-6)
                return d == 1 ? ((int)System.Math.Round(n)).ToString() : $"{(int)System.Math.Round(n)}/{d}";
        }
        return v.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Same rotation and same translation modulo the lattice.</summary>
    public bool Equals(SymmetryOperation other)
    {
        if (other is null) return false;
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
                if (this.rotation[i, j] != other.rotation[i, j]) return false;
            // Translations match when they differ by an integer within 1e-6, so 0 equals
            // 0.9999995.
            double d = this.translation[i] - other.translation[i];
            if (System.Math.Abs(d - System.Math.Round(d)) > 1e-6) return false;
        }
        return true;
    }

    public override bool Equals(object obj) => this.Equals(obj as SymmetryOperation);

    public override int GetHashCode()
    {
        int h = 17;
        foreach (int r in this.rotation) h = h * 31 + r;
        // The 1/24 step is taken modulo 24, so a translation that rounds up to 24/24 hashes like
        // 0, in line with Equals.
        for (int i = 0; i < 3; i++) h = h * 31 + (int)System.Math.Round(this.translation[i] * 24) % 24;
        return h;
    }

    public override string ToString() => this.ToXyzString();
}
