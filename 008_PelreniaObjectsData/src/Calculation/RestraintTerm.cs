using Pelrenia.Math.Nodes;

namespace Pelrenia.Objects
{
    /// <summary>
    /// A restraint term: an expression drawn to a target with a sigma.
    /// </summary>
    public sealed class RestraintTerm
    {
        public Node Expression { get; }

        public Node Target { get; }

        public Node Sigma { get; }

        public string Label { get; }

        public int Line { get; }

        /// <summary>
        /// The form of the restraint shown in the results ("thermal" for a thermal bond-valence restraint).
        /// </summary>
        public string Form { get; init; }

        public RestraintTerm(Node expression, Node target, Node sigma, string label, int line)
        {
            this.Expression = expression;
            this.Target = target;
            this.Sigma = sigma;
            this.Label = label;
            this.Line = line;
        }
    }
}
