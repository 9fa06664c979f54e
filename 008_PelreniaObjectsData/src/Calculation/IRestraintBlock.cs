using System.Collections.Generic;
using Pelrenia.Objects.Data;

namespace Pelrenia.Objects
{
    /// <summary>
    /// The restraints of the inscription as pseudo-observations of the least squares: one point per term.
    /// </summary>
    public interface IRestraintBlock : ICalculeYc
    {
        IReadOnlyList<RestraintTerm> Terms { get; }

        int Count { get; }

        double Weight { get; }

        IReadOnlyList<RestraintEvaluation> Evaluate();
    }
}
