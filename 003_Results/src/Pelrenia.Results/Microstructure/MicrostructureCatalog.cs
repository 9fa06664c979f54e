/*
 * Flattens a results tree into one descriptor for each chart and each 3D surface found in every
 * phase of every experimental. Entries walks experimentals, then phases, emitting a phase's charts
 * before its surfaces, and pairs each descriptor with its source phase and chart or surface data.
 * List keeps only the descriptors. Ids encode position, so they match across calls only while the
 * order of experimentals, phases and items is unchanged.
 */
namespace Pelrenia.Results.Microstructure;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

public sealed class MicrostructureCatalog : IMicrostructureCatalog
{
    public IReadOnlyList<MicrostructureDescriptor> List ( ResultsMain results )
    {
        return Entries(results).Select(e => e.Descriptor).ToArray();
    }

    internal sealed record Entry ( MicrostructureDescriptor Descriptor, ResultsPhase Phase,
        ResultsChartData? Chart, Results3DData? Surface );

    /// <summary>
    /// Because this is an iterator, the null check on results runs at the first MoveNext, not when
    /// Entries is called.
    /// </summary>
    internal static IEnumerable<Entry> Entries ( ResultsMain results )
    {
        System.ArgumentNullException.ThrowIfNull(results);
        if (results.Experimentals == null)
            yield break;
        for (int e = 0; e < results.Experimentals.Count; e++)
        {
            var ex = results.Experimentals[e];
            // A null Experimentals list yields nothing, and an experimental with null Phases is
            // skipped.
            if (ex.Phases == null) continue;
            for (int p = 0; p < ex.Phases.Count; p++)
            {
                var ph = ex.Phases[p];
                for (int i = 0; i < ph.DataChart.Count; i++)
                {
                    var c = ph.DataChart[i];
                    var args = Arguments(c.GetNumberArguments());
                    // Absent series or choice arguments become empty arrays, and MaxSelected then
                    // falls back to 0.
                    var series = c.SeriesArgument?.Options.ToArray() ?? [];
                    var defSel = c.SeriesArgument?.DefaultSelection.ToArray() ?? [];
                    var choices = c.ChoiceArgument?.Options
                        .Select(o => new MicrostructureChoice(o.Key, o.Label, o.Description,
                            o.UnavailableReason, o.YAxisLabel, Arguments(o.NumberArguments))).ToArray() ?? [];
                    var d = new MicrostructureDescriptor(Id(e, p, "chart", i), e, p, ex.Name, ph.Label, "chart",
                        c.Label, c.Description, args, series, defSel, choices,
                        c.ChoiceArgument?.DefaultKey, null, null, c.SeriesArgument?.MaxSelected ?? 0);
                    yield return new Entry(d, ph, c, null);
                }

                for (int i = 0; i < ph.Data3D.Count; i++)
                {
                    var s = ph.Data3D[i];
                    // The surface argument becomes null when it cannot be converted to a double.
                    double? ta = Results3DData.TryArgumentToDouble(s.Argument, out var v) ? v : null;
                    var d = new MicrostructureDescriptor(Id(e, p, "surface", i), e, p, ex.Name, ph.Label, "surface",
                        s.Label ?? "Surface", s.Description ?? "", [], [], [], [], null, s.ArgumentLabel, ta, 0);
                    yield return new Entry(d, ph, null, s);
                }
            }
        }
    }

    internal static MicrostructureNumberArgument[] Arguments ( IReadOnlyList<ResultsChartNumberArgument> args )
    {
        // NaN or infinite bounds are passed on as null; the exclusivity flags are copied
        // unchanged.
        return args.Select(a => new MicrostructureNumberArgument(a.Label, a.Unit, a.Default,
            double.IsFinite(a.Min) ? a.Min : null, a.MinExclusive,
            double.IsFinite(a.Max) ? a.Max : null, a.MaxExclusive)).ToArray();
    }

    private static string Id ( int e, int p, string kind, int i )
    {
        IFormatProvider ci = CultureInfo.InvariantCulture;
        // The invariant culture gives indices the same digits under any current culture, e.g.
        // "e0/p1/chart/2".
        return string.Create(ci, $"e{e}/p{p}/{kind}/{i}");
    }
}
