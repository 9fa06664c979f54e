using System;
using System.Collections.Generic;
using System.Linq;
using Pelrenia.Results.Microstructure;

namespace Pelrenia.Results;

/// <summary>
/// Builds <see cref="SizeDistributionSource"/> entries out of a
/// ResultsMain run - the size-distribution shelf.
///
/// Items are keyed by their id and read off
/// <see cref="MicrostructureCatalog"/> - the size charting is one more
/// shelf on the catalog, not a second place for the offers to live.
/// </summary>
public static class SizeDistributionSources
{
	/// <summary>
	/// The shelf entry for the item <paramref name="itemId"/> that
	/// offers chart information (<see cref="MicrostructureCatalog.Entry.Chart"/>),
	/// or null when this run does not offer it - which is the honest
	/// answer for an id it has never heard of.
	/// </summary>
	public static SizeDistributionSource FromResults(ResultsMain results, string itemId,
		bool isPrimary = false, string labelPrefix = null)
	{
		ArgumentNullException.ThrowIfNull(results);
		// If several entries share an id, the first one wins.
		MicrostructureCatalog.Entry entry = MicrostructureCatalog.Entries(results)
			.FirstOrDefault(e => e.Descriptor.Id == itemId);
		SizeDistributionChartInfo info = entry?.Chart?.SizeDistribution;
		// An unknown id, an entry without a chart and a chart without a size distribution all
		// return null here.
		if (info == null)
		{
			return null;
		}

		// A null labelPrefix concatenates as empty. For example, prefix "A " with Phase "P" and
		// Label "L" gives "A P: L".
		return SizeDistributionSource.FromChart(labelPrefix + Label(entry.Descriptor), info, isPrimary);
	}

	/// <summary>
	/// The descriptor of the shelf item <paramref name="itemId"/>, or null
	/// when this run does not offer it.
	/// </summary>
	public static MicrostructureDescriptor Descriptor(ResultsMain results, string itemId)
	{
		ArgumentNullException.ThrowIfNull(results);

		return MicrostructureCatalog.Entries(results)
			.FirstOrDefault(e => e.Descriptor.Id == itemId)
			?.Descriptor;
	}

	/// <summary>
	/// Every size series this run offers, under the item ids the
	/// catalog gives them - what a caller needs to write the chart and
	/// the record with no more run knowledge than the shelf.
	/// </summary>
	public static IReadOnlyList<(string Id, SizeDistributionSource Source)> AllInRun(ResultsMain results)
	{
		ArgumentNullException.ThrowIfNull(results);

		// Entries without a size distribution are left out. Every source here is non-primary and
		// has no label prefix.
		return MicrostructureCatalog.Entries(results)
			.Where(e => e.Chart?.SizeDistribution != null)
			.Select(e => (e.Descriptor.Id,
				SizeDistributionSource.FromChart(Label(e.Descriptor),
					e.Chart.SizeDistribution, false)))
			.ToArray();
	}

	/// <summary>
	/// A null Phase or Label concatenates as empty, so the ": " separator is always present.
	/// </summary>
	private static string Label(MicrostructureDescriptor d) => d.Phase + ": " + d.Label;
}
