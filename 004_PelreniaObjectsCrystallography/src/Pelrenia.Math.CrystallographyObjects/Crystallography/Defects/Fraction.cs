/*
 * Fraction keeps an exact rational number in lowest terms with a positive denominator, and it does
 * so in the constructor, so each operator just cross-multiplies and lets the constructor reduce
 * the result.
 */
using System.Globalization;

namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>
/// An exact rational number, kept reduced and with a positive denominator.
/// </summary>
public readonly record struct Fraction {
    public Fraction(long numerator, long denominator = 1) {
        if (denominator == 0) {
            throw new ArgumentOutOfRangeException(nameof(denominator),
                "The denominator is zero.");
        }

        var g = Gcd(System.Math.Abs(numerator), System.Math.Abs(denominator));
        if (g == 0) {
            g = 1;
        }

        // The sign is moved onto the numerator: new Fraction(3, -6) gives g = 3, sign = -1, so
        // -1/2; new Fraction(0, 5) gives g = 5, so 0/1.
        var sign = denominator < 0 ? -1 : 1;
        Numerator = sign * numerator / g;
        Denominator = sign * denominator / g;
    }

    public long Numerator { get; }

    public long Denominator { get; }

    public bool IsZero => Numerator == 0;

    public static Fraction Zero => new(0, 1);

    public static Fraction One => new(1, 1);

    public static implicit operator Fraction(int value) => new(value);

    public static Fraction operator +(Fraction a, Fraction b) =>
        new(a.Numerator * b.Denominator + b.Numerator * a.Denominator,
            a.Denominator * b.Denominator);

    public static Fraction operator -(Fraction a, Fraction b) =>
        new(a.Numerator * b.Denominator - b.Numerator * a.Denominator,
            a.Denominator * b.Denominator);

    public static Fraction operator *(Fraction a, Fraction b) =>
        new(a.Numerator * b.Numerator, a.Denominator * b.Denominator);

    /// <summary>
    /// Dividing by a zero fraction yields a zero denominator, so the constructor throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static Fraction operator /(Fraction a, Fraction b) =>
        new(a.Numerator * b.Denominator, a.Denominator * b.Numerator);

    public double ToDouble() => Numerator / (double) Denominator;

    /// <summary>
    /// Whole values print with no "/1", as "3"; others print as "-1/2".
    /// </summary>
    public override string ToString() =>
        Denominator == 1
            ? Numerator.ToString(CultureInfo.InvariantCulture)
            : Numerator.ToString(CultureInfo.InvariantCulture) + "/" +
              Denominator.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Euclid's algorithm: Gcd(0, b) returns b, so a zero numerator reduces to 0/1.
    /// </summary>
    internal static long Gcd(long a, long b) {
        while (b != 0) {
            var t = b;
            b = a % b;
            a = t;
        }

        return a;
    }
}
