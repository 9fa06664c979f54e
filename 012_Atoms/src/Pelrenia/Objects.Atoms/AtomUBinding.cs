namespace Pelrenia.Objects.Atoms
{
    using System.Collections.Generic;
    using Math.Nodes;

    /// <summary>
    /// Binds the <see cref="UisoDebyeNode"/> syntax-marker nodes written in the Uiso (or Uanis
    /// components) of atoms to their atom's <see cref="IDebyeAtom"/> contract.
    /// </summary>
    public static class AtomUBinding
    {
        /// <summary>
        /// Binds the <see cref="UisoDebyeNode"/> reached by the Uiso tree of every atom to that atom.
        /// All such nodes, in the variable pool and in the Uiso and Uanis components of the atoms,
        /// are unbound first, and every atom's own form is cleared. Nothing more is done when none
        /// is present. An error is written when a <see cref="UisoDebyeNode"/> is reached by the Uiso
        /// of more than one atom (its mass is the atom's own), or when one is in a Uanis component.
        /// </summary>
        public static void BindUisoDebye(IReadOnlyList<AtomBase> atoms, IPools pools)
        {
            System.ArgumentNullException.ThrowIfNull(atoms);
            System.ArgumentNullException.ThrowIfNull(pools);
            // Nodes held by variables are collected too, so a node left in a variable that no atom
            // reaches any more is still unbound below.
            List<UisoDebyeNode> found = [];
            foreach (Variable variable in pools.VariablesRead().Values)
                variable?.ForEachNode(node => { if (node is UisoDebyeNode debyeNode) found.Add(debyeNode); });
            foreach (AtomBase atom in atoms)
            {
                // The form is cleared before the early return, so an atom keeps no stale form when
                // no node is found at all.
                atom.SetUisoDebye(null);
                if (atom.HasUiso)
                    atom.nUiso.ForEachNodeAcrossAliases(node =>
                    { if (node is UisoDebyeNode debyeNode) found.Add(debyeNode); });
                foreach (Node component in atom.UanisComponentNodes ?? System.Array.Empty<Node>())
                    component.ForEachNodeAcrossAliases(node =>
                    { if (node is UisoDebyeNode debyeNode) found.Add(debyeNode); });
            }
            if (found.Count == 0)
                return;
            // Every node is unbound before any is bound. Otherwise a binding left from an earlier
            // pass would look like a second atom at the check below and be reported wrongly.
            foreach (UisoDebyeNode debyeNode in found)
                debyeNode.Unbind();
            // A form in a Uanis component is an error and is not bound to any atom: it is reported once.
            void Report(UisoDebyeNode node, string message)
                => pools.ErrorsWrite(node.Line, 1113, "UisoDebye", message);
            // Reference equality keeps one entry per node instance. A node in this set is reported
            // once and is skipped for every later atom.
            HashSet<UisoDebyeNode> failed = new(ReferenceEqualityComparer.Instance);
            foreach (AtomBase atom in atoms)
            {
                // Uanis components are checked before the Uiso. A node found in both is marked
                // failed here and then skipped in the Uiso walk.
                foreach (Node component in atom.UanisComponentNodes ?? System.Array.Empty<Node>())
                    component.ForEachNodeAcrossAliases(node => { if (node is UisoDebyeNode debyeNode && failed.Add(debyeNode)) Report(debyeNode, "UisoDebye can only be used in the Uiso of an atom or Site: the Debye model is isotropic and cannot give a Uanis component"); });
                if (!atom.HasUiso)
                    continue;
                bool bound = false;
                atom.nUiso.ForEachNodeAcrossAliases(node =>
                {
                    if (node is not UisoDebyeNode debyeNode || failed.Contains(debyeNode))
                        return;
                    // Reaching the same node again from the same atom, through aliases, is not an
                    // error. Only a different atom is.
                    if (debyeNode.Atom is { } already && !ReferenceEquals(already, atom))
                    {
                        failed.Add(debyeNode);
                        Report(debyeNode, "UisoDebye reached by the Uiso of more than one atom: the mass is the atom's own, so write UisoDebye in the Uiso of each atom (a shared Debye temperature can be a variable)");
                        return;
                    }
                    debyeNode.Bind(atom);
                    // Only the first node reached is stored as the atom's form. Later ones are
                    // bound but not stored.
                    atom.SetUisoDebye(atom.UisoDebye ?? debyeNode);
                    bound = true;
                });
                // Dependences are recomputed only for atoms that got a binding in this pass.
                if (bound)
                    atom.nUiso.ProcessDependence();
            }
        }

        /// <summary>
        /// Binds the <see cref="AdpMarkerNode"/> markers of every atom's ADP expression. All markers,
        /// in the variable pool and in the ADP roots of the atoms, are unbound first, and every atom's
        /// markers are cleared. Each root is then analysed: the markers of a valid form are bound and
        /// stored at the atom, per Uanis component when present, else for the Uiso; an invalid form
        /// writes an error and gives no markers.
        /// </summary>
        public static void BindAdpMarkers(IReadOnlyList<AtomBase> atoms, IPools pools)
        {
            System.ArgumentNullException.ThrowIfNull(atoms);
            System.ArgumentNullException.ThrowIfNull(pools);
            List<AdpMarkerNode> found = [];
            foreach (Variable variable in pools.VariablesRead().Values)
                variable?.ForEachNode(node => { if (node is AdpMarkerNode marker) found.Add(marker); });
            foreach (AtomBase atom in atoms)
            {
                // Markers are cleared before the early return, as the Uiso form is above, so no
                // atom keeps markers from an earlier pass.
                atom.SetAdpMarkers(System.Array.Empty<AdpMarkerNode>(), null);
                foreach (Node root in AdpRoots(atom))
                    root.ForEachNodeAcrossAliases(node =>
                    { if (node is AdpMarkerNode marker) found.Add(marker); });
            }
            if (found.Count == 0)
                return;
            // As for the Uiso forms, every marker is unbound first, including markers held only in
            // variables.
            foreach (AdpMarkerNode marker in found)
                marker.Unbind();
            IReadOnlyList<AdpMarkerNode> BindRoot(Node root)
            {
                AdpMarkerFormResult form = AdpMarkerForm.Analyze(root);
                // An invalid form binds none of its markers, and the atom gets an empty list for
                // that root.
                if (!form.IsValid)
                {
                    pools.ErrorsWrite(form.ErrorLine, 1210, "UStatic", form.Error);
                    return System.Array.Empty<AdpMarkerNode>();
                }
                foreach (AdpMarkerNode formMarker in form.Markers)
                    formMarker.Bind();
                return form.Markers;
            }
            foreach (AtomBase atom in atoms)
            {
                IReadOnlyList<AdpMarkerNode> uisoMarkers = System.Array.Empty<AdpMarkerNode>();
                IReadOnlyList<AdpMarkerNode>[] componentMarkers = null;
                IReadOnlyList<Node> components = atom.UanisComponentNodes;
                // Uanis components take precedence. When they are present the Uiso is not analysed
                // and the Uiso list stays empty. Each component is analysed on its own, and its
                // markers sit at the same index.
                if (components != null)
                {
                    componentMarkers = new IReadOnlyList<AdpMarkerNode>[components.Count];
                    for (int index = 0; index < components.Count; index++)
                        componentMarkers[index] = BindRoot(components[index]);
                }
                else if (atom.HasUiso)
                    uisoMarkers = BindRoot(atom.nUiso);
                // An atom with neither Uiso nor Uanis gets an empty Uiso list and null components.
                atom.SetAdpMarkers(uisoMarkers, componentMarkers);
            }
        }

        /// <summary>
        /// The roots of an atom's ADP expression: the Uanis component nodes when present,
        /// else the Uiso node.
        /// </summary>
        public static IEnumerable<Node> AdpRoots(AtomBase atom)
        {
            System.ArgumentNullException.ThrowIfNull(atom);
            // This is the same precedence as in BindAdpMarkers: components first, else the Uiso,
            // else nothing.
            if (atom.UanisComponentNodes is { } components)
                return components;
            return atom.HasUiso ? new[] { atom.nUiso } : System.Array.Empty<Node>();
        }
    }
}
