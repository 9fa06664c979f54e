using System;
using System.Collections.Generic;
using System.Globalization;
using BaseLibrary.Numbers;

namespace Pelrenia.Results;

/// <summary>Composition profile with a fitted shape and its slices.</summary>
public class ResultsCompositionDistribution : IResults
{
    /// <summary>Variable the profile is taken over.</summary>
    public string Variable { get; set; } = string.Empty;

    /// <summary>Fitted shape, for example "SkewGaussian" or "Exponential".</summary>
    public string Shape { get; set; } = string.Empty;

    /// <summary>Fitted centre.</summary>
    public NumberESD Center { get; set; } = new NumberESD();

    /// <summary>Fitted width.</summary>
    public NumberESD Width { get; set; } = new NumberESD();

    /// <summary>Fitted skew; meaningless outside SkewGaussian and Exponential.</summary>
    public NumberESD Skew { get; set; } = new NumberESD();

    /// <summary>Lower end of the sampled range.</summary>
    public double XMin { get; set; } = double.NaN;

    /// <summary>Upper end of the sampled range.</summary>
    public double XMax { get; set; } = double.NaN;

    /// <summary>Mean composition of the distribution.</summary>
    public NumberESD MeanComposition { get; set; } = new NumberESD();

    /// <summary>Mean cell of the distribution.</summary>
    public ResultsCell MeanCell { get; set; } = new ResultsCell();

    /// <summary>True for the shapes that carry a skew parameter.</summary>
    public bool HasSkew => Shape is "SkewGaussian" or "Exponential";

    /// <summary>One-line summary.</summary>
    public string Summary()
    {
        // Non-finite values print as "-", so the NaN defaults still read cleanly. The invariant
        // culture keeps the decimal point fixed.
        static string General(double value) =>
            double.IsFinite(value) ? value.ToString("G6", CultureInfo.InvariantCulture) : "-";

        // For example: SkewGaussian in "T", from 0 to 1, 12 slices.
        return string.Format(CultureInfo.InvariantCulture,
            "{0} in \"{1}\", from {2} to {3}, {4} slices",
            Shape, Variable, General(XMin), General(XMax), Slices.Count);
    }

    /// <summary>Slices of the profile, in order.</summary>
    public List<ResultsCompositionSlice> Slices { get; set; } = new List<ResultsCompositionSlice>();
}

/// <summary>One slice of a composition distribution.</summary>
public class ResultsCompositionSlice
{
    /// <summary>Position of the slice.</summary>
    public double X { get; set; } = double.NaN;

    /// <summary>Volume fraction of the slice.</summary>
    public double VolumeFraction { get; set; } = double.NaN;

    /// <summary>Mass fraction of the slice.</summary>
    public double MassFraction { get; set; } = double.NaN;

    /// <summary>Lattice values of the slice; may be null.</summary>
    public double[] Lattice { get; set; }
}
