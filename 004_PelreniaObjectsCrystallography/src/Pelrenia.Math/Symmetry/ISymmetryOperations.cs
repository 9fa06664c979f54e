using System.Collections.Generic;

namespace Pelrenia.Crystallography;

/// <summary>
/// Source of space-group symmetry operations.
/// </summary>
public interface IItaSymmetryOperations
{
    /// <summary>
    /// Returns the symmetry operations for the given space-group index.
    /// </summary>
    IReadOnlyList<SymmetryOperation> For(int spaceGroupIndex);
}
