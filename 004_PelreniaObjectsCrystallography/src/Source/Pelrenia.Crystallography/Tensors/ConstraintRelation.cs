namespace Pelrenia.Crystallography;

/// <summary>One dependent tensor component written as a linear combination of free ones (no terms: zero).</summary>
public sealed class ConstraintRelation
{
    public int DependentComponent { get; }
    public IReadOnlyList<(int RefIndex, double Coef)> Terms { get; }

    public ConstraintRelation(int dependentComponent, (int RefIndex, double Coef)[] terms)
    {
        this.DependentComponent = dependentComponent;
        this.Terms = terms;
    }
}
