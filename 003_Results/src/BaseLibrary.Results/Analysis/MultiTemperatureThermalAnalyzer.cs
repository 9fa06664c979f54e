/*
 * Fits thermal trends across experimentals measured at different temperatures, phase by phase.
 * Analyze groups each phase's refined cells by phase label, keeping only experimentals with a
 * finite, positive temperature, and analyses a phase only if it has at least two distinct
 * temperatures. Sites fits each atom's Uiso to a Debye term plus a static offset through FitDebye,
 * which scans θ on a log grid, refines it with GoldenSection and takes esds from the 2×2 normal
 * matrix. Bonds fits each bond distance against temperature with FitLine and adds an expected rate
 * from the first cell's site valences. Notes record missing esds or masses, a θ minimum at the
 * edge of the search and cells seen twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BaseLibrary.Numbers;
using Pelrenia.Math;

namespace Pelrenia.Results;

public sealed class MultiTemperatureThermalAnalyzer : IMultiTemperatureThermalAnalyzer
{
    public const string BoundaryNote = "The Debye temperature reaches the limit of the search: the data do not determine it.";
    public const string NoEsdNote = "Some temperature has no esd: equal weights, and no esd for the fit.";
    public const string NoMassNote = "No atomic mass for this site (the cell has no thermal input).";
    public const string SharedCellNote = "Experimentals sharing the same cell enter once: {0}.";

    /// <summary>
    /// Number of trial θ values, spaced evenly in ln θ: one step is ln(5000)/399 ≈ 0.0213, about
    /// 2.2% in θ.
    /// </summary>
    private const int ScanPoints = 400;
    /// <summary>
    /// Relative step for the central difference in θ: for θ = 300 K, h = 0.003 K.
    /// </summary>
    private const double DerivativeStep = 1e-5;
    /// <summary>
    /// Largest gap between a bond distance and a site-valence neighbour distance for Expected to
    /// treat them as the same bond.
    /// </summary>
    private const double BondMatchTolerance = 1e-4;

    public IReadOnlyList<ResultsMultiTemperatureAnalysis> Analyze(ResultsMain results)
    {
        ArgumentNullException.ThrowIfNull(results);

        // Keys are phase labels compared ordinally; blocked collects the labels of experimentals
        // whose cell object was already stored under that phase.
        var byPhase = new Dictionary<string, List<(ResultsMultiTemperaturePoint Point, ResultsCell Cell)>>(StringComparer.Ordinal);
        var blocked = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (ResultsExperimental e in results.Experimentals ?? [])
        {
            // An experimental with no temperature, or a non-finite or non-positive one, gives no
            // point for any of its phases.
            if (e?.MeasurementTemperatureK is not { } t || !double.IsFinite(t) || t <= 0)
                continue;
            foreach (ResultsPhase phase in e.Phases ?? [])
            {
                if (phase?.Cell is not { } cell || string.IsNullOrEmpty(phase.Label))
                    continue;
                if (!byPhase.TryGetValue(phase.Label, out List<(ResultsMultiTemperaturePoint Point, ResultsCell Cell)>? entries))
                    byPhase[phase.Label] = entries = [];
                // Same cell applied twice.
                if (entries.Any(p => ReferenceEquals(p.Cell, cell)))
                {
                    // The first experimental that reaches a cell instance keeps it; later ones are
                    // dropped from the fit and only named in SharedCellNote, so the same data are
                    // not counted as independent measurements.
                    if (!blocked.TryGetValue(phase.Label, out List<string>? labels))
                        blocked[phase.Label] = labels = [];
                    labels.Add(e.Label ?? string.Empty);
                    continue;
                }
                entries.Add((new ResultsMultiTemperaturePoint(e.Label ?? string.Empty, t), cell));
            }
        }

        var analyses = new List<ResultsMultiTemperatureAnalysis>();
        foreach (var (label, points) in byPhase)
        {
            // Repeated temperatures still count as points but not toward this check: two
            // experimentals both at 295 K give one distinct value, so the phase is skipped.
            if (points.Select(p => p.Point.TemperatureK).Distinct().Count() < 2)
                continue;
            var analysis = new ResultsMultiTemperatureAnalysis { PhaseLabel = label };
            analysis.Points.AddRange(points.Select(p => p.Point));
            if (blocked.TryGetValue(label, out List<string>? blockers))
                analysis.Notes.Add(string.Format(CultureInfo.InvariantCulture, SharedCellNote, string.Join(", ", blockers)));
            Sites(points, analysis);
            Bonds(points, analysis);
            analyses.Add(analysis);
        }
        return analyses;
    }

    private static void Sites(List<(ResultsMultiTemperaturePoint Point, ResultsCell Cell)> points, ResultsMultiTemperatureAnalysis analysis)
    {
        // Labels are gathered from every cell, so a site that appears at only some temperatures is
        // still tried.
        foreach (string label in
            points.SelectMany(p => p.Cell.Atoms ?? []).Select(a => a.Label).Where(l => !string.IsNullOrEmpty(l)).Distinct())
        {
            var data = new List<(double Temperature, NumberESD Uiso)>();
            double mass = double.NaN;
            foreach ((ResultsMultiTemperaturePoint point, ResultsCell cell) in points)
            {
                // Only the first atom with the label in each cell is used; points where that atom
                // has a missing or non-finite Uiso are left out.
                ResultsAtom? atom = cell.Atoms?.FirstOrDefault(a => a.Label == label);
                if (atom is null)
                    continue;
                if (!atom.Uiso.HasValue || !double.IsFinite(atom.Uiso.Value))
                    continue;
                data.Add((point.TemperatureK, atom.Uiso));
                // The mass comes from the first contributing cell whose thermal input gives a
                // non-NaN mass for the label; once one is found, later cells are not consulted.
                if (double.IsNaN(mass))
                    mass = cell.ThermalInput?.Atoms.FirstOrDefault(a => a.Label == label)?.Mass ?? double.NaN;
            }
            if (data.Select(d => d.Temperature).Distinct().Count() < 2)
                continue;

            var site = new ResultsMultiTemperatureSite { Label = label, Mass = mass, PointCount = data.Count };
            // A zero, negative or NaN mass skips the fit, but the site is still reported, with its
            // point count and NoMassNote.
            if (mass > 0)
                FitDebye(data, mass, site);
            else
                site.Note = NoMassNote;
            analysis.Sites.Add(site);
        }
    }

    /// <summary>Debye plus static, weights 1/esd².</summary>
    internal static void FitDebye(IReadOnlyList<(double Temperature, NumberESD Uiso)> data, double mass, ResultsMultiTemperatureSite site)
    {
        int n = data.Count;
        double[] t = data.Select(d => d.Temperature).ToArray();
        double[] u = data.Select(d => d.Uiso.Value).ToArray();
        // One point without a positive, finite esd sets every weight to 1, not just that point's.
        bool hasEsd = data.All(d => double.IsFinite(d.Uiso.ESD) && d.Uiso.ESD > 0);
        double[] w = data.Select(d => hasEsd ? 1 / (d.Uiso.ESD * d.Uiso.ESD) : 1.0).ToArray();
        if (!hasEsd)
            site.Note = NoEsdNote;

        // For fixed θ the static U is linear, so its weighted least-squares value is the weighted
        // mean of u − U_Debye; this reduces the fit to a one-dimensional search over θ on the
        // returned weighted RSS.
        static (double U, double Rss) StaticFit(double[] t, double[] u, double[] w, double theta, double mass)
        {
            double sw = 0, swr = 0;
            var d = new double[t.Length];
            for (int i = 0; i < t.Length; i++)
            {
                d[i] = DebyeMethods.DebyeU(t[i], theta, mass);
                sw += w[i];
                swr += w[i] * (u[i] - d[i]);
            }
            double uStatic = swr / sw;
            double rss = 0;
            for (int i = 0; i < t.Length; i++)
            {
                double r = u[i] - d[i] - uStatic;
                rss += w[i] * r * r;
            }
            return (uStatic, rss);
        }

        // Scan θ on a log grid from 1 to 5000 K, then refine around the minimum.
        double lo = System.Math.Log(1), hi = System.Math.Log(5000);
        int best = 0;
        double bestRss = double.PositiveInfinity;
        for (int i = 0; i < ScanPoints; i++)
        {
            double lnTheta = lo + (hi - lo) * i / (ScanPoints - 1);
            double scanRss = StaticFit(t, u, w, System.Math.Exp(lnTheta), mass).Rss;
            if (scanRss < bestRss)
            {
                bestRss = scanRss;
                best = i;
            }
        }
        // A minimum on the first or last grid point (θ = 1 K or 5000 K), or no finite RSS at all,
        // leaves θ and the static U unset; the boundary note is appended after any esd note.
        bool atBoundary = best == 0 || best == ScanPoints - 1 || !double.IsFinite(bestRss);
        if (atBoundary)
        {
            site.Note = AppendNote(site.Note, BoundaryNote);
            return;
        }
        double step = (hi - lo) / (ScanPoints - 1);
        // The bracket is the pair of grid points on either side of the best one in ln θ. Golden
        // section searches there on the log scale, and the result is turned back into θ.
        double theta = System.Math.Exp(GoldenSection(lnTheta => StaticFit(t, u, w, System.Math.Exp(lnTheta), mass).Rss,
            lo + (best - 1) * step, lo + (best + 1) * step));
        var (uStatic, rss) = StaticFit(t, u, w, theta, mass);

        site.DebyeTemperature.Value = theta;
        site.StaticU.Value = uStatic;
        // The reduced χ² is set only with real weights and more points than the two fitted
        // parameters; n counts repeated temperatures too.
        if (hasEsd && n > 2)
            site.ReducedChiSquare = rss / (n - 2);
        if (!hasEsd)
            return;

        // Jacobian of U(T) with respect to θ; normal matrix for θ and the static U.
        double h = DerivativeStep * theta;
        // Central difference of U_Debye in θ. The derivative in the static U is 1, so the normal
        // matrix is [[Σw·d1², Σw·d1], [Σw·d1, Σw]].
        var d1 = t.Select(ti => (DebyeMethods.DebyeU(ti, theta + h, mass) - DebyeMethods.DebyeU(ti, theta - h, mass)) / (2 * h)).ToArray();
        double s11 = 0, s12 = 0, s22 = 0;
        for (int i = 0; i < n; i++)
        {
            s11 += w[i] * d1[i] * d1[i];
            s12 += w[i] * d1[i];
            s22 += w[i];
        }
        double det = s11 * s22 - s12 * s12;
        // A non-positive determinant (for example, d1 the same at every temperature, making both
        // columns proportional) leaves the esds unset.
        if (det <= 0)
            return;
        // Inverse of the 2×2 normal matrix, used unscaled; the esds are square roots of its
        // diagonal.
        double c11 = s22 / det, c12 = -s12 / det, c22 = s11 / det;
        site.DebyeTemperature.Esd = System.Math.Sqrt(c11);
        site.StaticU.Esd = System.Math.Sqrt(c22);

        // Corrected esds need a positive, finite corrected esd at every point; otherwise only the
        // plain esds are kept.
        if (!data.All(d => double.IsFinite(d.Uiso.ESDCorrected) && d.Uiso.ESDCorrected > 0))
            return;
        // Covariance C V C, with V = Σ w² s² from the corrected esd.
        double v11 = 0, v12 = 0, v22 = 0;
        for (int i = 0; i < n; i++)
        {
            double s = w[i] * w[i] * data[i].Uiso.ESDCorrected * data[i].Uiso.ESDCorrected;
            v11 += s * d1[i] * d1[i];
            v12 += s * d1[i];
            v22 += s;
        }
        // Diagonal elements of C·V·C, written out using the symmetry of C (c21 = c12).
        double q11 = c11 * (c11 * v11 + c12 * v12) + c12 * (c11 * v12 + c12 * v22);
        double q22 = c12 * (c12 * v11 + c22 * v12) + c22 * (c12 * v12 + c22 * v22);
        site.DebyeTemperature.EsdCorrected = System.Math.Sqrt(q11);
        site.StaticU.EsdCorrected = System.Math.Sqrt(q22);
    }

    private static double GoldenSection(Func<double, double> f, double lo, double hi)
    {
        // The ratio is about 0.618. Each pass reuses one interior point and evaluates f once,
        // until the bracket is 1e-14 wide or 200 passes have run. The midpoint of the final
        // bracket is returned.
        double ratio = (System.Math.Sqrt(5) - 1) / 2;
        double x1 = hi - ratio * (hi - lo), x2 = lo + ratio * (hi - lo);
        double f1 = f(x1), f2 = f(x2);
        for (int i = 0; i < 200 && hi - lo > 1e-14; i++)
        {
            // If f1 ≤ f2 the minimum lies in [lo, x2], so ties keep the left part.
            if (f1 <= f2)
            {
                hi = x2;
                x2 = x1;
                f2 = f1;
                x1 = hi - ratio * (hi - lo);
                f1 = f(x1);
            }
            else
            {
                lo = x1;
                x1 = x2;
                f1 = f2;
                x2 = lo + ratio * (hi - lo);
                f2 = f(x2);
            }
        }
        return (lo + hi) / 2;
    }

    private static void Bonds(List<(ResultsMultiTemperaturePoint Point, ResultsCell Cell)> points, ResultsMultiTemperatureAnalysis analysis)
    {
        // Null labels and symmetry become empty strings, so bonds in different cells match by this
        // tuple.
        static (string Center, string Neighbor, string Symmetry) Key(ResultsBondDistance b) =>
            (b.CentralLabel ?? string.Empty, b.NeighborLabel ?? string.Empty, b.Symmetry ?? string.Empty);

        foreach ((string central, string neighbor, string symmetry) in
            points.SelectMany(p => p.Cell.BondDistances ?? []).Select(Key).Distinct().ToList())
        {
            var data = new List<(double Temperature, ResultsBondDistance Bond)>();
            foreach ((ResultsMultiTemperaturePoint point, ResultsCell cell) in points)
            {
                // Each cell gives its first bond with the same key; a non-finite distance drops
                // that cell's point.
                ResultsBondDistance? match = cell.BondDistances?.FirstOrDefault(b => Key(b) == (central, neighbor, symmetry));
                if (match is not null && double.IsFinite(match.Distance))
                    data.Add((point.TemperatureK, match));
            }
            if (data.Select(d => d.Temperature).Distinct().Count() < 2)
                continue;

            var entry = new ResultsMultiTemperatureBond
            {
                CentralLabel = central,
                NeighborLabel = neighbor,
                Symmetry = symmetry,
                PointCount = data.Count
            };
            FitLine(data, entry);
            // The cell holding the bond of the first contributing point supplies both the site
            // valences and the reference distance for Expected.
            ResultsCell firstCell = points.First(p => p.Cell.BondDistances?.Contains(data[0].Bond) == true).Cell;
            entry.ExpectedExpansionRate = Expected(firstCell, central, neighbor, data[0].Bond.Distance);
            analysis.Bonds.Add(entry);
        }
    }

    /// <summary>Weighted straight line through the points, weights 1/esd².</summary>
    internal static void FitLine(IReadOnlyList<(double Temperature, ResultsBondDistance Bond)> data, ResultsMultiTemperatureBond entry)
    {
        bool hasEsd = data.All(d => double.IsFinite(d.Bond.DistanceEsd) && d.Bond.DistanceEsd > 0);
        double[] w = data.Select(d => hasEsd ? 1 / (d.Bond.DistanceEsd * d.Bond.DistanceEsd) : 1.0).ToArray();
        if (!hasEsd)
            entry.Note = NoEsdNote;

        double w0 = w.Sum();
        // Centring on the weighted mean temperature gives the slope as sxy/sxx. Example: T = 100
        // and 300 K with equal weights and distances 2.000 and 2.004 give mean 200, sxx = 20000
        // and sxy = 0.4, so the slope is 2e-5 per K.
        double mean = data.Select((d, i) => w[i] * d.Temperature).Sum() / w0;
        double sxx = 0, sxy = 0;
        for (int i = 0; i < data.Count; i++)
        {
            double c = data[i].Temperature - mean;
            sxx += w[i] * c * c;
            sxy += w[i] * c * data[i].Bond.Distance;
        }
        // Bonds calls this only with two distinct temperatures and positive weights, so sxx > 0
        // there.
        entry.ExpansionRate.Value = sxy / sxx;
        if (!hasEsd)
            return;
        // With weights 1/esd², the unscaled variance of the slope is 1/sxx.
        entry.ExpansionRate.Esd = System.Math.Sqrt(1 / sxx);
        if (!data.All(d => double.IsFinite(d.Bond.DistanceEsdCorrected) && d.Bond.DistanceEsdCorrected > 0))
            return;
        double v = 0;
        for (int i = 0; i < data.Count; i++)
        {
            double c = data[i].Temperature - mean;
            // The slope is Σ(w·c/sxx)·R, so its variance from the corrected esds is Σ w²c²σc² /
            // sxx², and the square root is taken below.
            v += w[i] * w[i] * c * c * data[i].Bond.DistanceEsdCorrected * data[i].Bond.DistanceEsdCorrected;
        }
        entry.ExpansionRate.EsdCorrected = System.Math.Sqrt(v) / sxx;
    }

    /// <summary>
    /// Looks only at site valences that are not mixed sites and include the central label. Among
    /// neighbours with the neighbour label within the tolerance, the closest distance wins. If none
    /// qualifies, the result is NaN.
    /// </summary>
    private static double Expected(ResultsCell cell, string central, string neighbor, double distance) =>
        (from s in cell.SiteValences ?? []
         where !s.IsMixedSite && s.Labels.Contains(central)
         from b in s.Neighbors
         where b.Label == neighbor && System.Math.Abs(b.Distance - distance) <= BondMatchTolerance
         orderby System.Math.Abs(b.Distance - distance)
         select (double?)b.ExpectedExpansionRate).FirstOrDefault() ?? double.NaN;

    private static string AppendNote(string? note, string add) =>
        string.IsNullOrEmpty(note) ? add : note + " " + add;
}
