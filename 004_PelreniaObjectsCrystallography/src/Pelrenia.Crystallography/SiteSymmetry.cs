namespace Pelrenia.Crystallography;

/// <summary>
/// The site-symmetry group of a point: the space-group operations that leave it in place,
/// and the ADP constraints they impose.
/// </summary>
public sealed class SiteSymmetry
{
    public IReadOnlyList<SymmetryOperation> Operations { get; }
    public AdpConstraints AdpConstraints { get; }

    public SiteSymmetry(IReadOnlyList<SymmetryOperation> operations)
    {
        this.Operations = operations;
        var rotations = new List<int[,]>();
        foreach (var op in operations)
            if (!rotations.Exists(r => Same(r, op)))
                rotations.Add(op.GetRotation());
        this.AdpConstraints = AdpConstraints.FromSiteSymmetryRotations(rotations);
    }

    private static bool Same(int[,] r, SymmetryOperation op)
    {
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                if (r[i, j] != op.R(i, j)) return false;
        return true;
    }
}
