namespace Pelrenia.Objects.Diffraction;

using System;
using BaseLibrary.Math;
using Pelrenia.Enumerators;

/// <summary>
/// The weights of the shapes of composition distribution over a grid of compositions: for each composition x
/// the shape gives a log-weight L(x) and its derivatives with respect to the center c, the width w and the
/// skew s; the weights are exp(L − L_max), normalized to add to 1, and their derivatives follow the
/// normalization's chain.
/// </summary>
/// <remarks>
/// Gaussian: L = −((x − c)/w)²/2. Skew Gaussian: the Gaussian plus log(2Φ(s(x − c)/w)), with an asymptotic
/// expansion of the normal tail far below zero. Exponential: −(c − x)/w below the center and
/// −(x − c)/(w·e^s) above it. Box: log σ((x − c + w/2)/δ) + log σ(−(x − c − w/2)/δ), with σ the logistic
/// function and δ half the grid's step. Any other shape is taken as the Gaussian.
/// </remarks>
public static class CompositionWeights
{
    /// <summary>
    /// 1/√2 and 1/√(2π).
    /// </summary>
    private const double InvSqrt2 = 0.7071067811865476;
    private const double InvSqrt2Pi = 0.3989422804014327;

    /// <summary>
    /// Below this argument the skew Gaussian's log Φ is taken from the asymptotic expansion of the tail.
    /// </summary>
    private const double MillsAsymptoticBelow = -35.0;

    /// <summary>
    /// The grid of compositions is equispaced, their endpoints xmin and xmax, xmin ≤ x_k = xmin + k(xmax − xmin)/(slices − 1).
    /// </summary>
    public static double GridValue(int k, int slices, double xmin, double xmax)
        => xmin + k * (xmax - xmin) / (slices - 1);

    /// <summary>
    /// Computes the weights of each grid point, normalized to add to 1, and, when the three derivative spans
    /// hold at least one value per slice, the derivatives of the normalized weights with respect to the center,
    /// the width and the skew. Returns false when the grid or the parameters are invalid (fewer than two slices,
    /// xmax not above xmin, a width not above zero, a value that isn't finite) or the weights can't be normalized.
    /// </summary>
    public static bool TryCompute(EnumeratorProperty shape, double center, double width, double skew, int slices,
        double xmin, double xmax, Span<double> weights, Span<double> dWeightDCenter, Span<double> dWeightDWidth,
        Span<double> dWeightDSkew)
    {
        // The weights span must hold a value per slice; the three derivative spans are optional.
        if (slices < 2 || weights.Length < slices || !double.IsFinite(xmin) || !double.IsFinite(xmax)
            || !(xmax > xmin) || !double.IsFinite(center) || !double.IsFinite(width) || !(width > 0)
            || !double.IsFinite(skew))
            return false;

        bool withDerivatives = dWeightDCenter.Length >= slices && dWeightDWidth.Length >= slices
            && dWeightDSkew.Length >= slices;
        // For example, 21 slices over [0, 1] have a step of 0.05, which gives δ = 0.025 for the
        // box's edges.
        double delta = (xmax - xmin) / (2.0 * (slices - 1));
        double maxLogWeight = double.NegativeInfinity;
        for (int k = 0; k < slices; k++)
        {
            double x = GridValue(k, slices, xmin, xmax);
            double logWeight, dCenter, dWidth, dSkew;
            switch (shape)
            {
                case EnumeratorProperty.SkewGaussianDistribution:
                    SkewGaussian(x, center, width, skew, out logWeight, out dCenter, out dWidth, out dSkew);
                    break;
                case EnumeratorProperty.ExponentialDistribution:
                    Exponential(x, center, width, skew, out logWeight, out dCenter, out dWidth, out dSkew);
                    break;
                case EnumeratorProperty.BoxDistribution:
                    Box(x, center, width, delta, out logWeight, out dCenter, out dWidth, out dSkew);
                    break;
                default:
                    Gaussian(x, center, width, out logWeight, out dCenter, out dWidth, out dSkew);
                    break;
            }
            // A NaN log-weight fails, but −∞ is allowed and gives a weight of 0.
            if (double.IsNaN(logWeight)) return false;
            weights[k] = logWeight;
            if (withDerivatives)
            {
                dWeightDCenter[k] = dCenter;
                dWeightDWidth[k] = dWidth;
                dWeightDSkew[k] = dSkew;
            }
            if (logWeight > maxLogWeight) maxLogWeight = logWeight;
        }
        // Fails when every log-weight is −∞, because the shift below would then be undefined.
        if (!double.IsFinite(maxLogWeight)) return false;

        // Shifted by the maximum before exponentiating, so the largest weight is 1 before the normalization.
        double sum = 0;
        for (int k = 0; k < slices; k++)
        {
            // For example, log-weights 0, −0.5 and −2 become 1, 0.607 and 0.135 before they are
            // divided by their sum, 1.742.
            weights[k] = System.Math.Exp(weights[k] - maxLogWeight);
            sum += weights[k];
        }
        if (!double.IsFinite(sum) || !(sum > 0)) return false;
        for (int k = 0; k < slices; k++) weights[k] /= sum;
        if (!withDerivatives) return true;

        // d w_i = w_i (dL_i − Σ_j w_j dL_j), for the normalized weights.
        double meanCenter = 0, meanWidth = 0, meanSkew = 0;
        for (int k = 0; k < slices; k++)
        {
            meanCenter += weights[k] * dWeightDCenter[k];
            meanWidth += weights[k] * dWeightDWidth[k];
            meanSkew += weights[k] * dWeightDSkew[k];
        }
        for (int k = 0; k < slices; k++)
        {
            dWeightDCenter[k] = weights[k] * (dWeightDCenter[k] - meanCenter);
            dWeightDWidth[k] = weights[k] * (dWeightDWidth[k] - meanWidth);
            dWeightDSkew[k] = weights[k] * (dWeightDSkew[k] - meanSkew);
        }
        return true;
    }

    /// <summary>
    /// The Gaussian's log-weight −((x − c)/w)²/2 and its derivatives.
    /// </summary>
    private static void Gaussian(double x, double center, double width,
        out double logWeight, out double dCenter, out double dWidth, out double dSkew)
    {
        double u = (x - center) / width;
        logWeight = -0.5 * u * u;
        // With u = (x − c)/w, du/dc = −1/w and du/dw = −u/w, so dL/dc = u/w and dL/dw = u²/w.
        dCenter = u / width;
        dWidth = u * u / width;
        dSkew = 0;
    }

    /// <summary>
    /// The skew Gaussian's log-weight −u²/2 + log(2Φ(s·u)), with u = (x − c)/w, and its derivatives.
    /// </summary>
    private static void SkewGaussian(double x, double center, double width, double skew,
        out double logWeight, out double dCenter, out double dWidth, out double dSkew)
    {
        double u = (x - center) / width;
        double z = skew * u;
        double logTwoPhi, ratio;
        // Far below zero, 2Φ(z) tends toward underflow, so its logarithm is taken from the tail
        // expansion instead of from erfc.
        if (z >= MillsAsymptoticBelow)
        {
            // 2Φ(z) = erfc(−z/√2); ratio is φ(z)/Φ(z), the derivative of log(2Φ(z)) with respect
            // to z.
            double twoPhi = SpecialFunctions.Erfc(-z * InvSqrt2);
            logTwoPhi = System.Math.Log(twoPhi);
            ratio = 2 * InvSqrt2Pi * System.Math.Exp(-0.5 * z * z) / twoPhi;
        }
        else
        {
            double inverseSquare = 1.0 / (z * z);
            // The Mills-ratio tail: Φ(z) ≈ φ(z)/(−z)·(1 − 1/z² + 3/z⁴). At z = −35, 1/z² is about
            // 8.2e-4.
            double series = 1.0 - inverseSquare + 3.0 * inverseSquare * inverseSquare;
            logTwoPhi = System.Math.Log(2 * InvSqrt2Pi) - 0.5 * z * z - System.Math.Log(-z) + System.Math.Log(series);
            ratio = -z / series;
        }
        logWeight = -0.5 * u * u + logTwoPhi;
        double dLogWeightDu = -u + skew * ratio;
        // The chain rule through u, the same as in the Gaussian.
        dCenter = -dLogWeightDu / width;
        dWidth = -dLogWeightDu * u / width;
        dSkew = u * ratio;
    }

    /// <summary>
    /// The exponential's log-weight: −(c − x)/w below the center, −(x − c)/(w·e^s) at and above it, and its
    /// derivatives.
    /// </summary>
    private static void Exponential(double x, double center, double width, double skew,
        out double logWeight, out double dCenter, out double dWidth, out double dSkew)
    {
        // x equal to the center takes the upper branch; both branches give a log-weight of 0
        // there.
        if (x < center)
        {
            logWeight = -(center - x) / width;
            dCenter = -1.0 / width;
            dWidth = (center - x) / (width * width);
            dSkew = 0;
            return;
        }
        // The skew stretches only the upper side: s = 0 is symmetric, and s = ln 2 doubles the
        // decay length above the center.
        double scale = width * System.Math.Exp(skew);
        double distance = (x - center) / scale;
        logWeight = -distance;
        dCenter = 1.0 / scale;
        dWidth = distance / width;
        // dL/ds = (x − c)/(w·e^s), which is the distance itself.
        dSkew = distance;
    }

    /// <summary>
    /// The box's log-weight, a smooth indicator of |x − c| &lt; w/2 with edges of width δ, and its derivatives.
    /// </summary>
    private static void Box(double x, double center, double width, double delta,
        out double logWeight, out double dCenter, out double dWidth, out double dSkew)
    {
        double lower = (x - center + 0.5 * width) / delta;
        double upper = (x - center - 0.5 * width) / delta;
        // At an edge, x = c ± w/2, one term is log σ(0) = −log 2, so the weight is about half;
        // well inside a box much wider than δ, it is about 1.
        logWeight = LogSigmoid(lower) + LogSigmoid(-upper);
        double lowerSlope = Sigmoid(-lower);
        double upperSlope = Sigmoid(upper);
        dCenter = (upperSlope - lowerSlope) / delta;
        dWidth = (lowerSlope + upperSlope) / (2.0 * delta);
        dSkew = 0;
    }

    /// <summary>
    /// The logistic function, evaluated without overflow on either side.
    /// </summary>
    private static double Sigmoid(double t)
        => t >= 0 ? 1.0 / (1.0 + System.Math.Exp(-t)) : System.Math.Exp(t) / (1.0 + System.Math.Exp(t));

    /// <summary>
    /// The logarithm of the logistic function, evaluated without overflow on either side.
    /// </summary>
    private static double LogSigmoid(double t)
        => t >= 0 ? -System.Math.Log(1.0 + System.Math.Exp(-t)) : t - System.Math.Log(1.0 + System.Math.Exp(t));
}
