namespace Pelrenia.Math.Nodes
{
    /// <summary>
    /// Explicit capability exposed by Cell to node functions without exposing Cell internals.
    /// </summary>
    public interface ICellGeometry
    {
        /// <summary>
        /// Implementations must assign error and code on every return path, because C# requires out
        /// parameters to be set before returning.
        /// </summary>
        double Evaluate(CellFunctionNode node, out string error, out int code);

        IReadOnlyList<Node> RootNodes(CellFunctionNode node);

        void RefreshRoots(CellFunctionNode node);
    }
    /// <summary>
    /// Read-only prepared Debye atomic facts used by physical-quantity nodes.
    /// </summary>
    public interface IDebyeAtom
    {
        double DebyeU(double temperature, double debyeTemperature, CarrierToCalcule carrierCalc);

        IEnumerable<Node> MassRootNodes();
    }
}
