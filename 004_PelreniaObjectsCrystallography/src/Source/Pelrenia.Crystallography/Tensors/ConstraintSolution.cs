using System.Globalization;

namespace Pelrenia.Crystallography;

/// <summary>The split of a tensor's components into free ones and dependent ones (with their relations).</summary>
public sealed class ConstraintSolution
{
    private readonly IReadOnlyList<string> names;

    public IReadOnlyList<int> FreeComponents { get; }
    public IReadOnlyList<ConstraintRelation> Relations { get; }
    public int FreedomCount => this.FreeComponents.Count;

    public ConstraintSolution(IReadOnlyList<string> names, List<int> free, List<ConstraintRelation> relations)
    {
        this.names = names;
        this.FreeComponents = free;
        this.Relations = relations;
    }

    /// <summary>The relations as text, e.g. "U22 = U11", "U12 = 0.5*U11", "U13 = 0".</summary>
    public IReadOnlyList<string> ToStringList()
    {
        var list = new List<string>(this.Relations.Count);
        foreach (var r in this.Relations)
        {
            string rhs = r.Terms.Count == 0 ? "0" : string.Join(" + ", r.Terms.Select(t =>
                t.Coef == 1 ? this.names[t.RefIndex]
                : t.Coef == -1 ? "-" + this.names[t.RefIndex]
                : t.Coef.ToString("G6", CultureInfo.InvariantCulture) + "*" + this.names[t.RefIndex]));
            list.Add($"{this.names[r.DependentComponent]} = {rhs}");
        }
        return list;
    }
}
