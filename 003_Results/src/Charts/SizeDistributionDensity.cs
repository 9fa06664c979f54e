using System;
using System.Globalization;
using MathNet.Numerics;
using Pelrenia.Objects.Profiles;
using EnumeratorProperty = Pelrenia.Enumerators.EnumeratorProperty;

namespace Pelrenia.Results;

/// <summary>
/// The density g(D) of a crystallite size distribution: Lognormal with A = μ and B = σ of ln D, or
/// Gamma with the shape A = k and the scale B = θ.
/// </summary>
public sealed class SizeDistributionDensity
{
    /// <summary>Beyond this size (Å) a distribution is too wide to draw.</summary>
    private const double LargestSize = 1e6;

    public SizeDistributionDensity(EnumeratorProperty type, double a, double b)
    {
        Type = type;
        A = a;
        B = b;
    }

    /// <summary>Lognormal or Gamma.</summary>
    public EnumeratorProperty Type { get; }

    /// <summary>μ of the Lognormal, shape k of the Gamma.</summary>
    public double A { get; }

    /// <summary>σ of the Lognormal, scale θ of the Gamma.</summary>
    public double B { get; }

    public static SizeDistributionDensity Lognormal(double mu, double sigma) => new(EnumeratorProperty.Lognormal, mu, sigma);

    public static SizeDistributionDensity Gamma(double shape, double scale) => new(EnumeratorProperty.Gamma, shape, scale);

    /// <summary>The distribution of the given mean and standard deviation; null for a type that is not Lognormal or Gamma.</summary>
    public static SizeDistributionDensity FromMeanSd(EnumeratorProperty type, double mean, double sd)
    {
        if (!(mean > 0) || !(sd > 0) || !double.IsFinite(mean) || !double.IsFinite(sd))
            return null;

        double cv2 = sd / mean * (sd / mean);
        switch (type)
        {
            case EnumeratorProperty.Lognormal:
                double s2 = System.Math.Log(1 + cv2);
                return Lognormal(System.Math.Log(mean) - s2 / 2, System.Math.Sqrt(s2));
            case EnumeratorProperty.Gamma:
                return Gamma(1 / cv2, sd * sd / mean);
            default:
                return null;
        }
    }

    public bool IsValid => double.IsFinite(A) && double.IsFinite(B) && B > 0
        && (Type == EnumeratorProperty.Lognormal || Type == EnumeratorProperty.Gamma && A > 0);

    public double Mean => Type == EnumeratorProperty.Gamma ? A * B : System.Math.Exp(A + B * B / 2);

    public double Sd => Type == EnumeratorProperty.Gamma
        ? System.Math.Sqrt(A) * B
        : Mean * System.Math.Sqrt(System.Math.Exp(B * B) - 1);

    public double Mode => Type == EnumeratorProperty.Gamma
        ? (A >= 1 ? (A - 1) * B : 0)
        : System.Math.Exp(A - B * B);

    /// <summary>g(x); 0 below the origin.</summary>
    public double Pdf(double x)
    {
        if (Type == EnumeratorProperty.Gamma)
        {
            if (x < 0) return 0;
            if (x == 0) return A < 1 ? double.PositiveInfinity : (A == 1 ? 1 / B : 0);
            return System.Math.Exp((A - 1) * System.Math.Log(x) - x / B - SpecialFunctions.GammaLn(A) - A * System.Math.Log(B));
        }

        if (x <= 0) return 0;
        double z = (System.Math.Log(x) - A) / B;
        return System.Math.Exp(-z * z / 2) / (x * B * System.Math.Sqrt(2 * System.Math.PI));
    }

    /// <summary>
    /// The distribution in another weighting, D^(to - from)·g(D) normalized (the weightings are the powers
    /// of D); null when the Gamma shape of the result is not positive.
    /// </summary>
    public SizeDistributionDensity Reweighted(SizeWeighting from, SizeWeighting to)
    {
        int power = (int)to - (int)from;
        if (Type == EnumeratorProperty.Gamma)
            return A + power > 0 ? Gamma(A + power, B) : null;

        return Lognormal(A + power * B * B, B);
    }

    /// <summary>The distribution of factor·D; null for a factor that is not finite and positive.</summary>
    public SizeDistributionDensity Scaled(double factor)
    {
        if (!(factor > 0) || !double.IsFinite(factor))
            return null;

        return Type == EnumeratorProperty.Gamma ? Gamma(A, B * factor) : Lognormal(A + System.Math.Log(factor), B);
    }

    /// <summary>The end of the size axis that shows the whole distribution; NaN when beyond the largest size drawn.</summary>
    public double DefaultMaxSize()
    {
        double max = System.Math.Max(Mode, Mean + 4 * Sd);
        return double.IsFinite(max) && max > 0 && max <= LargestSize ? max : double.NaN;
    }

    public static string WeightingLabel(SizeWeighting weighting) => weighting + "-weighted";

    /// <summary>
    /// The chart of the distribution with a choice of weighting, the native one first chosen; the x axis runs
    /// from 0 to a maximum size argument. Null when the distribution is not valid.
    /// </summary>
    public ResultsChartData CreateWeightedChart(SizeWeighting nativeWeighting, string label, string xAxisLabel,
        string symbol, string maxLabel, Func<SizeWeighting, SizeDistributionDensity, string> description,
        SizeDistributionChartInfo info)
    {
        if (!IsValid || !(DefaultMaxSize() > 0))
            return null;

        ResultsChartNumberArgument[] arguments =
            [new ResultsChartNumberArgument { Label = maxLabel, Unit = "Å", Default = DefaultMaxSize(), Min = 0, MinExclusive = true }];
        ResultsChartChoiceOption[] options = Array.ConvertAll(Enum.GetValues<SizeWeighting>(), weighting =>
        {
            SizeDistributionDensity density = Reweighted(nativeWeighting, weighting);
            return density == null
                ? new ResultsChartChoiceOption { Key = weighting.ToString(), Label = WeightingLabel(weighting), UnavailableReason = string.Create(CultureInfo.InvariantCulture, $"The {WeightingLabel(weighting).ToLowerInvariant()} form of this Gamma distribution does not exist (the shape k = {A:G4} must stay positive).") }
                : new ResultsChartChoiceOption
                {
                    Key = weighting.ToString(),
                    Label = WeightingLabel(weighting),
                    Function = (x, _, _) => density.Pdf(x),
                    Description = description(weighting, density),
                    YAxisLabel = $"{WeightingLabel(weighting)} g({symbol}) (1/Å)",
                    NumberArguments = arguments
                };
        });

        return new ResultsChartData((x, _, _) => Pdf(x))
        {
            Label = label,
            Description = description(nativeWeighting, this),
            XAxisLabel = xAxisLabel,
            YAxisLabel = $"{WeightingLabel(nativeWeighting)} g({symbol}) (1/Å)",
            NumberArguments = arguments,
            XStartFixed = 0,
            XEndArgument = 0,
            XSpacing = ChartXSpacing.Linear,
            ChoiceArgument = new ResultsChartChoiceArgument { Label = "Weighting", Options = options, DefaultKey = nativeWeighting.ToString() },
            SizeDistribution = info
        };
    }
}
