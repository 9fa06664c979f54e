namespace Pelrenia.Objects.Profiles;

/// <summary>Registers a profile class with the histograms it gives and its family.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ClassRegisterAttribute : Attribute
{
    public HistogramType Histograms { get; }

    public Category Category { get; }

    public ClassRegisterAttribute(HistogramType histograms, Category category)
    {
        Histograms = histograms;
        Category = category;
    }
}
