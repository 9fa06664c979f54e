/*
 * Three outcomes for a nearest-image lookup: unique, tied by site symmetry, or ambiguous.
 */
using Pelrenia.Crystallography;
using Pelrenia.Objects.Atoms;

namespace Pelrenia.Objects.Crystallography;

public enum NearestImageStatus
{
    Unique,
    TiedBySiteSymmetry,
    Ambiguous,
}
