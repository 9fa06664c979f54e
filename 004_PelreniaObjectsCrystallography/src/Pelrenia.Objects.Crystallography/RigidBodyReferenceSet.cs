using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Pelrenia.Objects.Crystallography
{
    /// <summary>
    /// Rigid-body references stored by owner name.
    /// </summary>
    public sealed class RigidBodyReferenceSet
    {
        /// <summary>
        /// Owner names compare ordinally and ignore case, so names that differ only in letter case
        /// share one entry, whatever the current culture.
        /// </summary>
        readonly Dictionary<string, RigidBodyReference> references = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// True once the stored members have been checked.
        /// </summary>
        internal bool MembersChecked { get; set; }

        /// <summary>
        /// Frame basis recorded in an imported CIF.
        /// </summary>
        internal double[,]? WrittenLattice { get; set; }

        /// <summary>
        /// Unit-cell parameters recorded with the imported frame.
        /// </summary>
        internal double[]? WrittenCell { get; set; }

        /// <summary>
        /// Parameter values captured when the imported reference was accepted.
        /// </summary>
        internal double[]? CapturedParameters { get; set; }

        /// <summary>
        /// True once a transportable CIF reference has warned about image drift.
        /// </summary>
        internal bool ImagesChangeWarned { get; set; }

        /// <summary>
        /// Adds a reference by owner identity.
        /// </summary>
        /// <param name="name">Owner name.</param>
        /// <param name="reference">Reference to store.</param>
        internal void Add(string name, RigidBodyReference reference)
        {
            // The indexer replaces any reference already stored under the same name, ignoring
            // case, instead of throwing. The last Add wins, and a null name throws
            // ArgumentNullException.
            this.references[name] = reference;
        }

        /// <summary>
        /// Tries to retrieve a reference by owner identity.
        /// </summary>
        /// <param name="name">Owner name.</param>
        /// <param name="reference">Stored reference if present.</param>
        /// <returns>True when a reference is available.</returns>
        internal bool TryGet(string name, [NotNullWhen(true)] out RigidBodyReference? reference)
        {
            // Returns false and sets reference to null when no entry exists. A null name throws
            // ArgumentNullException rather than returning false.
            return this.references.TryGetValue(name, out reference);
        }
    }

    /// <summary>
    /// Immutable original-structure reference for one rigid body.
    /// </summary>
    internal sealed record RigidBodyReference(
        int OriginIndex,
        double[] OriginFrac,
        RigidBodyMemberReference[] Members,
        double[][] Vectors,
        RigidBodyConstraints Constraints,
        RigidBodyImplicitMember[] Implicit,
        double[,] ReferenceBasis,
        double[] ReferenceCell,
        bool FromReferenceCell);

    /// <summary>
    /// A stored member derived by a symmetry operation.
    /// </summary>
    internal sealed record RigidBodyImplicitMember(
        int Source,
        double[,] Rotation,
        string Code);
}
