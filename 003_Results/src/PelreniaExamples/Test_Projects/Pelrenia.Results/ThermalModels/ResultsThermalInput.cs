using System.Collections.Generic;
using System.Linq;

namespace Pelrenia.Results;

/// <summary>
/// Geometry for the thermal analysis: atoms with their ADPs, valence sites with
/// their coordination and the positions their ADP vector carries.
/// </summary>
public sealed class ResultsThermalInput
{
    /// <summary>Length of the flattened ADP vector.</summary>
    public int VectorLength => 3 * Atoms.Count + Atoms.Sum(a => a.UComponentCount) + 6;

    /// <summary>Start of an atom's coordinates in the flattened vector.</summary>
    public int XIndex(int atom) => 3 * atom;

    /// <summary>Start of an atom's U components in the flattened vector.</summary>
    public int UIndex(int atom)
    {
        // The U block starts after all coordinates, 3 per atom. Each earlier atom adds 1 or 6
        // components, so the order of Atoms matters. For example, with atoms [anisotropic,
        // isotropic, anisotropic], UIndex(2) = 9 + 6 + 1 = 16.
        var index = 3 * Atoms.Count;
        for (var i = 0; i < atom; i++)
        {
            index += Atoms[i].UComponentCount;
        }

        // atom == Atoms.Count gives CellIndex; a larger index throws from the list indexer.
        return index;
    }

    /// <summary>Start of the cell in the flattened vector.</summary>
    public int CellIndex => VectorLength - 6;

    /// <summary>The flattened ADP vector, coordinates then U then cell.</summary>
    public double[] ToVector()
    {
        // The write order here must match XIndex, UIndex and CellIndex. For example, one
        // anisotropic and one isotropic atom give 6 + 7 + 6 = 19 entries.
        var vector = new double[VectorLength];
        var index = 0;
        foreach (var atom in Atoms)
        {
            // X must hold at least three entries.
            vector[index++] = atom.X[0];
            vector[index++] = atom.X[1];
            vector[index++] = atom.X[2];
        }

        foreach (var atom in Atoms)
        {
            // Exactly six entries are written, matching UComponentCount, whatever the length of
            // Uanis.
            if (atom.Uanis is not null)
            {
                for (var k = 0; k < 6; k++)
                {
                    vector[index++] = atom.Uanis[k];
                }
            }
            else
            {
                // An isotropic atom takes one slot.
                vector[index++] = atom.Uiso;
            }
        }

        for (var k = 0; k < 6; k++)
        {
            // Cell must hold at least six entries.
            vector[index++] = Cell[k];
        }

        return vector;
    }

    public double[] Cell { get; init; } = new double[6];
    public List<ThermalAtom> Atoms { get; init; } = [];
    public List<ThermalValenceSite> Sites { get; init; } = [];

    /// <summary>ADP parameter order, or null for the built-in order.</summary>
    public byte? LatticeCode { get; init; }

    /// <summary>Covariance of the referred ADP vector (3N + components + 6), or null.</summary>
    public double[][]? Covariance { get; set; }

    /// <summary>Covariance with the static thermal correction propagated, or null.</summary>
    public double[][]? CovarianceCorrected { get; set; }

    /// <summary>Where the covariance comes from: refinement, restraint or estimate.</summary>
    public string EsdSource { get; set; } = string.Empty;

    /// <summary>Thermal and correlated-static part of the ADP covariance, or null.</summary>
    public AdpDecomposition? Decomposition { get; set; }
}

/// <summary>One atom with its ADP in crystallographic Angstrom squared.</summary>
public sealed class ThermalAtom
{
    public string Label { get; init; } = string.Empty;
    public double[] X { get; init; } = new double[3];

    /// <summary>Isotropic displacement, U = Biso/(8π²).</summary>
    public double Uiso { get; init; } = double.NaN;

    /// <summary>U11, U22, U33, U23, U13, U12, or null for an isotropic atom.</summary>
    public double[]? Uanis { get; init; }

    /// <summary>
    /// Does not affect the vector layout; only Uanis being null or not does.
    /// </summary>
    public int AdpFreeComponents { get; init; } = 6;
    public double Mass { get; init; } = double.NaN;
    public List<ThermalPosition> Positions { get; init; } = [];

    /// <summary>
    /// Decides the slot count in VectorLength, UIndex and ToVector alike.
    /// </summary>
    public int UComponentCount => Uanis is null ? 1 : 6;
}

/// <summary>
/// The position part of an ADP vector component, x = R x x0 + T, Rotation 3x3
/// row-major. Found marks a position whose transformation is stored.
/// </summary>
public sealed record ThermalPosition(double[] Rotation, double[] Translation, bool Found, double[] Fixed);

/// <summary>One valence site: the atoms of a cation with its formal charge.</summary>
public sealed class ThermalValenceSite
{
    /// <summary>Index of the atom in <see cref="ResultsThermalInput.Atoms"/>.</summary>
    public int Atom { get; init; }

    public string Label { get; init; } = string.Empty;
    public string Element { get; init; } = string.Empty;
    public string Ion { get; init; } = string.Empty;
    public int Nox { get; init; }
    /// <summary>
    /// Defaults to full occupation.
    /// </summary>
    public double Occupation { get; init; } = 1;
    public double Mass { get; init; } = double.NaN;
    /// <summary>
    /// No initializer, so this is null unless set.
    /// </summary>
    public ThermalContact[] Shell { get; init; }
}

/// <summary>One bond from a site to a neighbouring atom, with its #CONTA parameters.</summary>
public sealed record ThermalContact(int NeighborSite, int PositionIndex, int A, int B, int C,
    bool HasParameters, double R0, double BParameter, string Pair, string Label, string Symmetry);
