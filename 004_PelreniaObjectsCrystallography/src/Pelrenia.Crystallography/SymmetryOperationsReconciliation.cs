namespace Pelrenia.Crystallography
{
    /// <summary>
    /// The symmetry operations of one space-group setting, drawn from two independent sources.
    /// </summary>
    /// <remarks>
    /// One source is the Hall symbol's operation list, the other a table. Operations both sources
    /// hold are matched one to one; the two tails name what each source held that the other did not.
    /// </remarks>
    /// <param name="Ordered">The operations both sources hold, in the table's order, followed by
    /// the Hall-only operations.</param>
    /// <param name="HallOnly">The Hall operations the table did not contain, in the Hall order.</param>
    /// <param name="TableOnly">The table's operations the Hall list did not contain,
    /// in the table's order.</param>
    public sealed record SymmetryOperationsReconciliation(
        IReadOnlyList<SymmetryOperation> Ordered,
        IReadOnlyList<SymmetryOperation> HallOnly,
        IReadOnlyList<SymmetryOperation> TableOnly)
    {
        /// <summary>
        /// Whether the two sources agree operation for operation, so that neither tail
        /// carries anything.
        /// </summary>
        public bool IsConsistent => this.HallOnly.Count == 0 && this.TableOnly.Count == 0;
    }

    /// <summary>
    /// Reconciles the two sources a space group's operations come from.
    /// </summary>
    internal static class SymmetryOperationsReconciler
    {
        internal static SymmetryOperationsReconciliation Reconcile(
            IReadOnlyList<SymmetryOperation> hall,
            IReadOnlyList<SymmetryOperation> table)
        {
            ArgumentNullException.ThrowIfNull(hall);
            ArgumentNullException.ThrowIfNull(table);

            // Each Hall operation can be matched once. A table operation listed twice needs two
            // equal Hall entries, or its extra copy lands in the table-only tail.
            var claimed = new bool[hall.Count];
            var ordered = new List<SymmetryOperation>(System.Math.Max(hall.Count, table.Count));
            var tableOnly = new List<SymmetryOperation>();

            foreach (SymmetryOperation operation in table)
            {
                int at = -1;
                // The first unclaimed equal Hall entry is taken. The search is linear for every
                // table entry.
                for (int i = 0; i < hall.Count; i++)
                {
                    if (claimed[i] || !hall[i].Equals(operation))
                        continue;

                    at = i;
                    break;
                }

                if (at < 0)
                {
                    tableOnly.Add(operation);
                    continue;
                }

                claimed[at] = true;
                ordered.Add(operation);
            }

            // The Hall operations left unmatched, in their own order.
            var hallOnly = new List<SymmetryOperation>();
            for (int i = 0; i < hall.Count; i++)
            {
                if (!claimed[i])
                    hallOnly.Add(hall[i]);
            }

            // Ordered ends with the Hall-only operations. Table-only operations appear only in
            // their own tail, never in Ordered.
            ordered.AddRange(hallOnly);
            return new SymmetryOperationsReconciliation(ordered, hallOnly, tableOnly);
        }
    }
}
