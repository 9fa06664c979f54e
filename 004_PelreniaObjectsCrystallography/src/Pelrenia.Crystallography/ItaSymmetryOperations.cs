using System.Collections.Concurrent;

namespace Pelrenia.Crystallography;

/// <summary>
/// The operations of each setting as the International Tables symbol states them: generated from
/// the Hermann-Mauguin symbol by <see cref="HermannMauguinParser"/>, a source independent of the Hall symbol,
/// moved to the origin the setting's Hall symbol fixes when the two differ by an origin shift.
/// Empty for index -1 (no space group) or a symbol the parser cannot read.
/// </summary>
public sealed class ItaSymmetryOperations : IItaSymmetryOperations
{
    public static ItaSymmetryOperations Default { get; } = new();

    private readonly ConcurrentDictionary<int, IReadOnlyList<SymmetryOperation>> cache = new();

    public IReadOnlyList<SymmetryOperation> For(int spaceGroupIndex)
    {
        if (spaceGroupIndex <= 0 || spaceGroupIndex >= SGMethods.SpaceGroups.Length)
            return Array.Empty<SymmetryOperation>();
        return this.cache.GetOrAdd(spaceGroupIndex, i =>
        {
            try
            {
                var ops = HermannMauguinParser.Parse(SGMethods.SpaceGroups[i].HermannMauguin).ToList();
                var hall = SpaceGroupOperations.FromSpaceGroup(SGMethods.SpaceGroups[i]).Operations;
                if (new HashSet<SymmetryOperation>(hall).SetEquals(ops) || !SpaceGroupOperations.TryFindOriginShift(ops, hall, out double[] v))
                    return ops;
                return ops.Select(op =>
                {
                    var t = op.GetTranslation();
                    for (int r = 0; r < 3; r++) t[r] += op.R(r, 0) * v[0] + op.R(r, 1) * v[1] + op.R(r, 2) * v[2] - v[r];
                    return new SymmetryOperation(op.GetRotation(), t);
                }).ToList();
            }
            catch (FormatException)
            {
                return Array.Empty<SymmetryOperation>();
            }
        });
    }
}
