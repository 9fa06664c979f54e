using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Pelrenia.Objects.Profiles;
using Pelrenia.Results.Microstructure;

namespace Pelrenia.Results;

/// <summary>One size distribution drawn as a curve on a size overlay.</summary>
/// <param name="Label">Label of the distribution or particle set, to match the legend.</param>
/// <param name="Legend">The legend line shown for this curve.</param>
/// <param name="Density">The distribution drawn, in the requested weighting and for the requested size.</param>
/// <param name="SphereAssumed">True when the size was taken through an assumed sphere rather than measured directly.</param>
/// <param name="IsPrimary">True for the distribution the application selected.</param>
/// <param name="Record">The distribution's own standard record.</param>
/// <param name="X">Sizes at which the curve was drawn, in Å, ascending.</param>
/// <param name="Y">The density where it was drawn.</param>
public sealed record SizeOverlayCurve(
	string Label,
	string Legend,
	SizeDistributionDensity Density,
	bool SphereAssumed,
	bool IsPrimary,
	SizeDistributionRecord Record,
	double[] X,
	double[] Y);

/// <summary>A size overlay prepared to draw: the answer behind a side-by-side view of size distributions.</summary>
/// <remarks>
/// Every distribution is drawn in <see cref="SizeOverlayOptions.Weighting"/> and for
/// <see cref="SizeOverlayOptions.Quantity"/>, so the curves share one axis. A distribution that cannot be drawn is
/// left out and shows up in <see cref="Notes"/> rather than spoiling the others.
/// </remarks>
/// <param name="XAxisLabel">The size quantity on the horizontal axis with its symbol and unit.</param>
/// <param name="YAxisLabel">The weighted distribution g of the size, per Å.</param>
/// <param name="Description">What is drawn: the number of distributions and how the size is taken.</param>
/// <param name="MaxSize">How far the horizontal axis runs, in Å.</param>
/// <param name="Curves">The curves, the selected distribution first when there is a selection.</param>
/// <param name="Notes">Distributions left out and other remarks, in the order they were met.</param>
/// <param name="HighlightFirstCurve">True when a selected distribution is drawn first and to be set apart.</param>
public sealed record SizeOverlayResult(
	string XAxisLabel,
	string YAxisLabel,
	string Description,
	double MaxSize,
	IReadOnlyList<SizeOverlayCurve> Curves,
	IReadOnlyList<string> Notes,
	bool HighlightFirstCurve);

/// <summary>Builds size overlays: several size distributions drawn on a common size axis.</summary>
public static class SizeDistributionOverlay
{
	/// <summary>Prepares an overlay of the given size distributions on a common size axis.</summary>
	/// <param name="sources">The size distributions of the loaded items. The selected one comes first.</param>
	/// <param name="options">What to draw - the weighting, the size quantity and the grid; default when <c>null</c>.</param>
	/// <exception cref="ArgumentNullException"><paramref name="sources"/> is <c>null</c>.</exception>
	/// <exception cref="ArgumentException">No distribution can be drawn.</exception>
	public static SizeOverlayResult Build(IReadOnlyList<SizeDistributionSource> sources, SizeOverlayOptions options = null)
	{
		ArgumentNullException.ThrowIfNull(sources);
		// With no options, the defaults are the volume weighting by cube-root volume on 300
		// points, with no direction.
		options ??= new SizeOverlayOptions(SizeWeighting.Volume, SizeQuantity.CubeRootVolume, null, 300);

		// Two points are the minimum because the grid step divides by PointCount - 1.
		if (options.PointCount < 2)
			throw new ArgumentException("A curve needs at least two points.", nameof(options));

		// A direction is checked only when the size is taken along one. Other quantities ignore
		// it.
		if (options.Quantity == SizeQuantity.Direction && !SizeQuantities.IsValidDirection(options.Direction))
			throw new ArgumentException("The size along a direction needs a direction [u v w] that is not zero.", nameof(options));

		var notes = new List<string>();
		var drawable = new List<(SizeDistributionSource Source, SizeDistributionDensity Density, bool Sphere, double MaxSize)>();

		// The selected distributions come first, the others follow in their order.
		foreach (SizeDistributionSource source in sources.Where(s => s.IsPrimary).Concat(sources.Where(s => !s.IsPrimary)))
		{
			// A stated reason takes precedence over the generic text. The pattern also binds the
			// density for the steps below.
			if (source.UnavailableReason != null || source.Density is not { } native)
			{
				notes.Add($"{source.Label}: {source.UnavailableReason ?? "no size distribution."}");
				continue;
			}

			SizeQuantityFactor factor = source.Factor(options.Quantity, options.Direction);

			if (!factor.IsAvailable)
			{
				// The factor's own reason is preferred over the generic text.
				notes.Add($"{source.Label}: {factor.UnavailableReason ?? "this size is not available."}");
				continue;
			}

			// The weighting is converted to the one asked for; a weighting in which the distribution does not exist (a
			// Gamma shape that is not positive) leaves this distribution out.
			if (native.Reweighted(source.NativeWeighting, options.Weighting) is not { } weighted)
			{
				// The invariant culture keeps the shape value in G4 with a dot, whatever the
				// user's locale.
				notes.Add(string.Create(CultureInfo.InvariantCulture, $"{source.Label}: the {SizeDistributionDensity.WeightingLabel(options.Weighting).ToLowerInvariant()} form of this Gamma distribution does not exist (the shape k = {native.A:G4} must stay positive)."));
				continue;
			}

			// Scaling by the quantity's factor can fail. In that case it gives no distribution and
			// no horizon.
			SizeDistributionDensity? scaled = weighted.Scaled(factor.K);
			double maxSize = scaled is { } scaledValue ? scaledValue.DefaultMaxSize() : double.NaN;

			// Written as !(maxSize > 0) so that NaN is also caught. NaN is what an unscalable
			// distribution gets one line above.
			if (scaled is not { } sized || !(maxSize > 0) || !double.IsFinite(maxSize))
			{
				notes.Add(string.Create(CultureInfo.InvariantCulture, $"{source.Label}: the distribution is too wide to draw (its tail goes beyond {1e6:G3} Å)."));
				continue;
			}

			drawable.Add((source, sized, factor.SphereAssumed, maxSize));
		}

		if (drawable.Count == 0)
			throw new ArgumentException("None of the size distributions can be drawn: " + string.Join(" ", notes));

		// The axis runs to the widest distribution's own extent. Narrower curves are drawn out to
		// the same horizon as well.
		double horizon = drawable.Max(b => b.MaxSize);
		int points = options.PointCount;
		var curves = new List<SizeOverlayCurve>(drawable.Count);

		foreach ((SizeDistributionSource source, SizeDistributionDensity density, bool sphere, _) in drawable)
		{
			var xs = new List<double>(points);
			var ys = new List<double>(points);

			for (int i = 0; i < points; i++)
			{
				// The shared grid runs from 0 to the horizon inclusive, so every curve is sampled
				// at the same sizes. With a horizon of 600 Å and 300 points, the step is 600/299 ≈
				// 2.007 Å and the last point lands exactly on 600.
				double x = horizon * i / (points - 1);
				double y = density.Pdf(x);

				// Points whose density is not finite are dropped from both lists together, so X
				// and Y stay paired. A curve may therefore hold fewer than PointCount points, with
				// gaps in its spacing.
				if (double.IsFinite(y))
				{
					xs.Add(x);
					ys.Add(y);
				}
			}

			curves.Add(new SizeOverlayCurve(source.Label, Legend(source, density, options.Weighting, sphere), density, sphere, source.IsPrimary, source.Record, xs.ToArray(), ys.ToArray()));
		}

		// This label is taken from the first drawable source, which is the selected one whenever a
		// selected one could be drawn.
		string nativeAxisLabel = drawable[0].Source.NativeAxisLabel;

		// Distributions from different surface models are not on one native size, so a note says so.
		if (options.Quantity == SizeQuantity.Native && drawable.Select(b => b.Source.NativeAxisLabel).Distinct().Count() > 1)
			notes.Add("Native size: each curve is drawn in the size its own model refines, so the curves do not share one quantity.");

		string xLabel = SizeQuantities.AxisLabel(options.Quantity, nativeAxisLabel, options.Direction);
		string yLabel = $"{SizeDistributionDensity.WeightingLabel(options.Weighting)} g({Symbol(options.Quantity)}) (1/Å)";

		// The count is pluralised, giving "1 size distribution" but "3 size distributions". The
		// direction text is appended only for the size along a direction.
		string description = string.Create(CultureInfo.InvariantCulture, $"{curves.Count} size distribution{(curves.Count == 1 ? "" : "s")}, {SizeDistributionDensity.WeightingLabel(options.Weighting).ToLowerInvariant()}, by {SizeQuantities.ShortLabel(options.Quantity)}{(options.Quantity == SizeQuantity.Direction ? " " + SizeQuantities.DirectionText(options.Direction) : "")}.");

		// A lone curve is not set apart even when it is the selected one. Setting apart also needs
		// a selected distribution to have survived and come first.
		bool highlight = curves.Count > 1 && curves[0].IsPrimary;

		return new SizeOverlayResult(xLabel, yLabel, description, horizon, curves, notes, highlight);
	}

	/// <summary>Prepares the overlay as descriptor-based plot data, to be drawn like any other microstructure plot.</summary>
	/// <param name="item">The descriptor the plot describes; copied without its arguments.</param>
	/// <param name="overlay">The overlay to draw.</param>
	/// <exception cref="ArgumentNullException"><paramref name="item"/> or <paramref name="overlay"/> is <c>null</c>.</exception>
	public static MicrostructurePlotData ToPlotData(MicrostructureDescriptor item, SizeOverlayResult overlay)
	{
		ArgumentNullException.ThrowIfNull(item);
		ArgumentNullException.ThrowIfNull(overlay);

		var curves = overlay.Curves
		                    .Select(c => new MicrostructureCurve(c.Legend, c.X, c.Y))
		                    .ToArray();

		// The plot has no axis arguments of its own.
		MicrostructureDescriptor descriptor = item with { Arguments = Array.Empty<MicrostructureNumberArgument>() };

		return new MicrostructurePlotData(
			descriptor,
			overlay.Description,
			overlay.XAxisLabel,
			overlay.YAxisLabel,
			null,
			new[] { overlay.MaxSize },
			Array.Empty<string>(),
			default(double?),
			curves,
			Array.Empty<ResultsChartMarker>(),
			Array.Empty<MicrostructureSurfacePoint[]>(),
			Array.Empty<MicrostructureCurve>(),
			0,
			true)
		{
			// The record is passed only when the first curve is set apart or is the only one.
			SizeDistribution = overlay.HighlightFirstCurve || overlay.Curves.Count == 1 ? overlay.Curves[0].Record : null,
			HighlightFirstCurve = overlay.HighlightFirstCurve,
			Notes = overlay.Notes.ToArray()
		};
	}

	/// <summary>The legend line for one curve: the weighting, the mean size and any note on the assumption.</summary>
	private static string Legend(SizeDistributionSource source, SizeDistributionDensity density, SizeWeighting weighting, bool sphere)
	{
		// F1 under the invariant culture prints the mean with one decimal and a dot, e.g. "mean
		// 42.5 Å".
		string line = string.Create(CultureInfo.InvariantCulture, $"{source.Label}: {SizeDistributionDensity.WeightingLabel(weighting)}, mean {density.Mean:F1} Å");

		if (source.AspectText.Length > 0)
			line += "; " + source.AspectText;

		if (sphere)
			line += " (sphere assumed)";

		return line;
	}

	/// <summary>Names one size quantity the way an overlay's axes do.</summary>
	private static string Symbol(SizeQuantity quantity) => quantity switch
	{
		SizeQuantity.CubeRootVolume          => "V^(1/3)",
		SizeQuantity.EquivalentSphereDiameter => "D_eq",
		SizeQuantity.Direction               => "L",
		_                                    => "D"
	};
}
