namespace Pelrenia.Math;

using BaseLibrary.Math;

/// <summary>
/// Defines methods for calculating the Debye function for crystallography.
/// </summary>
public static class DebyeMethods
{
    // Physical constants (SI). Fundamental — not part of the public surface.
    private const double Hbar = 1.054571817e-34;            // J·s
    private const double Boltzmann = 1.380649e-23;          // J/K
    private const double AtomicMassUnit = 1.6605390666e-27; // kg

    /// <summary>
    /// Prefactor of the mean square displacement in Å²·K·amu:
    /// U = (145.53 / (ΘD²·m)) · T · (D(ΘD/T) + ΘD/(4T)), with the mass m in atomic mass units,
    /// temperatures in Kelvin and U in Å². Derived from the physical constants above:
    /// 3ħ²/(kB·amu) · 10²⁰. Fundamental constant, not a user setting.
    /// </summary>
    public static readonly double PrefactorA2K = 145.5262023644699;

    /// <summary>Physically sensible lower bound of a Debye temperature (K).</summary>
    public const double MinDebyeTemperature = 1.0;

    /// <summary>Physically sensible upper bound of a Debye temperature (K) — above any defensible crystal.</summary>
    public const double MaxDebyeTemperature = 5000.0;

    /// <summary>Lower bound (K) of the typical bulk-oxide Debye temperature band.</summary>
    public const double TypicalBandMin = 150.0;

    /// <summary>Upper bound (K) of the typical bulk-oxide Debye temperature band.</summary>
    public const double TypicalBandMax = 600.0;

    // Bernoulli numbers B0, B2, ..., B18 used by the Debye-function series for x ≤ 1.
    private static readonly double[] Bernoulli =
    [
        1.0, 0.16666666666666666, -0.03333333333333333, 0.023809523809523808,
        -0.03333333333333333, 0.07575757575757576, -0.2531135531135531,
        1.1666666666666667, -7.092156862745098, 54.971177944862156,
    ];

    /// <summary>
    /// Mean square displacement ⟨u²⟩ (Å²) in the Debye model for a single atom of the given mass.
    /// <para>
    /// U = (145.53 / (ΘD²·m)) · T · (D(ΘD/T) + ΘD/(4T))
    /// </para>
    /// with D the Debye function.
    /// </summary>
    public static double DebyeU(double temperature, double debyeTemperature, double mass)
    {
        // Written as !(… > 0) so that NaN inputs also fail.
        if (!(debyeTemperature > 0) || !(mass > 0) || !(temperature >= 0))
        {
            return double.NaN;
        }

        // At T = 0, x would be infinite. The finite-T formula tends to ZeroPointU as T → 0, so
        // this branch keeps the curve continuous.
        if (temperature == 0)
        {
            return ZeroPointU(debyeTemperature, mass);
        }

        double x = debyeTemperature / temperature;
        double debyeFunction = DebyeFunction(x);
        // Example: T = ΘD = 300 K and m = 1 give x = 1 and D(1) ≈ 0.7775, so U ≈ 0.4851 × 1.0275 ≈
        // 0.498 Å².
        double thermalPart = PrefactorA2K * temperature / (mass * debyeTemperature * debyeTemperature)
                             * (debyeFunction + x / 4d);

        return thermalPart;
    }

    /// <summary>
    /// Scale a ⟨u²⟩ range by a temperature-dependent factor expressed as a ratio of two DebyeU
    /// evaluations, so the same physics applies at any temperature.
    /// </summary>
    public static (double Min, double Max) ScaleRange(double min, double max, double temperature,
                                                      double bandMin, double bandMax, double roomTemperature)
    {
        // Mass cancels in each ratio, so 1 amu is used. Min and Max below order the two factors
        // whichever end of the band moves more.
        double factorMin = DebyeU(temperature, bandMin, 1d) / DebyeU(roomTemperature, bandMin, 1d);
        double factorMax = DebyeU(temperature, bandMax, 1d) / DebyeU(roomTemperature, bandMax, 1d);

        return (min * System.Math.Min(factorMin, factorMax), max * System.Math.Max(factorMin, factorMax));
    }

    /// <summary>
    /// Zero-point ⟨u²⟩ in the Debye model for a single atom of the given mass.
    /// <para>
    /// U₀ = 145.53 / (4·ΘD·m).
    /// </para>
    /// </summary>
    /// <param name="debyeTemperature">Debye temperature (K).</param>
    /// <param name="mass">Atomic mass (amu).</param>
    /// <returns>Zero-point mean square displacement in Å².</returns>
    public static double ZeroPointU(double debyeTemperature, double mass)
    {
        if (!(debyeTemperature > 0) || !(mass > 0))
        {
            return double.NaN;
        }

        // Example: ΘD = 300 K and m = 1 give 145.526/1200 ≈ 0.121 Å².
        return PrefactorA2K / (4d * mass * debyeTemperature);
    }

    /// <summary>
    /// Debye function D(x) = (1/x)·∫₀ˣ t/(exp(t)−1) dt, with D(0) = 1 and D(x→∞) = π²/(6x).
    /// Closed-form series (no sampling noise) for both branches.
    ///
    /// For x ≤ 1:  D(x) = 1 − x/4 + Σ_{k=1..9} B_{2k} x^{2k} / ((2k+1)(2k)!)
    /// For x > 1 (exact integral closed form, no loss at large x):
    ///   D(x) = (π²/6 − Σ_{n≥1} exp(-n·x)(x/n + 1/n²)) / x
    /// </summary>
    public static double DebyeFunction(double x)
    {
        if (double.IsNaN(x) || x < 0)
        {
            return double.NaN;
        }

        if (x == 0)
        {
            return 1d;
        }

        double integral;
        if (x <= 1d)
        {
            // Starts the integral of t/(e^t − 1) with its first two series terms, x and −x²/4,
            // which is why the loop skips Bernoulli index 0.
            integral = x - x * x / 4d;
            double xPower = x;
            for (int k = 1; k < Bernoulli.Length; k++)
            {
                // After step k, xPower = x^(2k+1)/(2k)!, so k = 1 gives x³/2 and k = 2 gives
                // x⁵/24. The term added is B_{2k}·x^(2k+1)/((2k+1)(2k)!), the integrated Bernoulli
                // series up to B18.
                xPower *= x * x / ((2 * k - 1) * (2d * k));
                integral += Bernoulli[k] * xPower / (2 * k + 1);
            }
        }
        else
        {
            double remainderSum = 0d;
            for (int n = 1; n <= 200; n++)
            {
                double term = System.Math.Exp(-n * x) * (x / n + 1.0 / ((double)n * (double)n));
                remainderSum += term;
                if (term < 1e-18 * remainderSum)
                {
                    break;
                }
            }

            // Subtracts the tail integral from x to ∞ from the full value π²/6. For x > 1 each
            // term is at least e^-1 times the one before, so the 1e-18 relative test ends the loop
            // well before 200 terms.
            integral = System.Math.PI * System.Math.PI / 6.0 - remainderSum;
        }

        return integral / x;
    }

    /// <summary>
    /// Bracket-and-bisect a Debye temperature so that `DebyeU(temperature, θD, mass) == u`. The
    /// mean square displacement decreases monotonically with ΘD on the physical domain, so the
    /// bisection converges to the single crossing.
    /// </summary>
    /// <param name="u">Apparent mean square displacement in Å² to invert.</param>
    /// <param name="temperature">Temperature in Kelvin under which U was measured.</param>
    /// <param name="mass">Atomic mass of the atom (amu).</param>
    /// <returns>Apparent Debye temperature in Kelvin, or NaN where the input is out of range.</returns>
    public static double ApparentDebyeTemperature(double u, double temperature, double mass)
    {
        if (!(u > 0) || !(temperature > 0) || !(mass > 0))
        {
            return double.NaN;
        }

        double lo = MinDebyeTemperature;
        double hi = MaxDebyeTemperature;

        // U falls as ΘD rises, so a u above U(1 K) or below U(5000 K) has no crossing inside the
        // bracket.
        if (u > DebyeU(temperature, lo, mass) || u < DebyeU(temperature, hi, mass))
        {
            return double.NaN;
        }

        for (int iteration = 0; iteration < 200; iteration++)
        {
            double mid = 0.5 * (lo + hi);
            // Halving the 1–5000 K bracket reaches adjacent doubles well before the 200-iteration
            // cap, so this exit normally ends the loop.
            if (mid <= lo || mid >= hi)   // exhausted double precision
            {
                break;
            }

            // U(mid) above u means the crossing lies at a higher ΘD, so the lower bound moves up.
            if (DebyeU(temperature, mid, mass) > u)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        return 0.5 * (lo + hi);
    }
}
