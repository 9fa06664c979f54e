using Pelrenia.Objects.Profiles;

namespace Pelrenia.Results;

/// <summary>
/// How overlay curves of a size distribution are drawn: weighting, size quantity, direction and
/// number of points.
/// </summary>
public sealed record SizeOverlayOptions(
    SizeWeighting Weighting = SizeWeighting.Volume,
    SizeQuantity Quantity = SizeQuantity.CubeRootVolume,
    int[]? Direction = null,
    int PointCount = 300);
