using System;
using System.Text.Json;
using Pelrenia.Objects.Profiles;

namespace Pelrenia.Results;

/// <summary>
/// Chart-serialisation record for fitted-profile chart output. Holds just the
/// fields needed to redraw the distribution PNG (and the underlying inverse)
/// from disk - density + axes + label, no in-memory <c>SizeDistributionChartInfo</c>
/// types.
///
/// One JSON line per (output, component) under <c>profile/size-distributions.json</c>.
/// </summary>
public sealed record SizeDistributionRecord(
	string Label,
	string Type,
	double A,
	double B,
	string Weighting,
	string NativeQuantityLabel,
	string NativeAxisLabel,
	string Shape,
	string AspectText,
	// The shape's dimensionless size constants (see
	// SizeDistributionChartInfo), written alongside the other shape facts.
	double CubeRootVolumeFactor,
	double? DiameterFactor)
{
	/// <summary>
	/// Why a stored distribution has no size along a direction: the on-disk
	/// record keeps the volume and diameter factors only.
	/// </summary>
	public const string StoredDirectionReason =
		"A stored distribution keeps the volume and diameter factors only: the size along a"
		+ " direction needs the model.";

	/// <summary>
	/// Build from a freshly-computed SizeDistributionChartInfo + the label that
	/// accompanies it. <c>ContributionProfile</c> is intentionally
	/// dropped - it is not needed on re-emit.
	/// </summary>
	public static SizeDistributionRecord FromInfo(string label, SizeDistributionChartInfo info)
	{
		// Only a null info throws; a null label is stored as it is.
		ArgumentNullException.ThrowIfNull(info);

		return new SizeDistributionRecord(
			label,
			info.Density.Type.ToString(),
			info.Density.A,
			info.Density.B,
			info.NativeWeighting.ToString(),
			info.NativeQuantityLabel,
			info.NativeAxisLabel,
			info.Shape,
			info.AspectText,
			info.CubeRootVolumeFactor,
			info.DiameterFactor);
	}

	/// <summary>
	/// Reconstruct a fitted <see cref="SizeDistributionChartInfo"/> from the
	/// persisted record. A direction factor is only available when a diameter
	/// factor is stored; the reconstructed chart always names the
	/// StoredDirectionReason. Returns null when the stored density type or
	/// weighting can no longer resolve, or the density is not valid - such a
	/// record is skipped, not adapted into a wrong distribution.
	/// </summary>
	public SizeDistributionChartInfo ToInfo()
	{
		// Parsing ignores case. Any other density type, even one that parses, makes ToInfo return
		// null, so a record of an unsupported type is skipped.
		if (!Enum.TryParse<Enumerators.EnumeratorProperty>(Type, true, out Enumerators.EnumeratorProperty type)
			|| (type != Enumerators.EnumeratorProperty.Lognormal
				&& type != Enumerators.EnumeratorProperty.Gamma))
		{
			return null;
		}

		// Enum.TryParse also accepts numeric strings that name no member, so IsDefined is needed
		// to reject those.
		if (!Enum.TryParse<SizeWeighting>(Weighting, true, out SizeWeighting weighting)
			|| !Enum.IsDefined(weighting))
		{
			return null;
		}

		var density = new SizeDistributionDensity(type, A, B);
		// A record that parses but holds parameters the density rejects is also skipped.
		if (!density.IsValid)
		{
			return null;
		}

		// The direction factor ignores its int[] argument and gives the stored diameter factor for
		// every direction. The unavailable reason is set even when that factor exists.
		double? diameterFactor = DiameterFactor;
		return new SizeDistributionChartInfo
		{
			Density = density,
			NativeWeighting = weighting,
			NativeQuantityLabel = NativeQuantityLabel,
			NativeAxisLabel = NativeAxisLabel,
			Shape = Shape,
			AspectText = AspectText ?? "",
			CubeRootVolumeFactor = CubeRootVolumeFactor,
			DiameterFactor = diameterFactor,
			DirectionFactor = diameterFactor is double d
				? new System.Func<int[], SizeQuantityFactor>(_ => SizeQuantityFactor.Available(d, false))
				: null,
			DirectionUnavailableReason = StoredDirectionReason
		};
	}

	/// <summary>
	/// Serialise to a single JSON line. Caller is responsible for the leading
	/// spaces that put it inside the indented <c>QuantitativeResults</c>
	/// object under the components array.
	/// </summary>
	public string ToJsonLine() =>
		JsonSerializer.Serialize(this, SizeDistributionJsonContext.Default.SizeDistributionRecord);

	/// <summary>Parse a single JSON line into a record, or null if the line is malformed.</summary>
	public static SizeDistributionRecord FromJsonLine(string json)
	{
		// Only JsonException is caught. A null string still throws, and the literal JSON null
		// returns null.
		try
		{
			return JsonSerializer.Deserialize(json, SizeDistributionJsonContext.Default.SizeDistributionRecord);
		}
		catch (JsonException)
		{
			return null;
		}
	}
}
