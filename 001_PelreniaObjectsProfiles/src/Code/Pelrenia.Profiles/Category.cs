namespace Pelrenia.Objects.Profiles;

/// <summary>Family of a registered profile class.</summary>
public enum Category
{
    VoigtType,
}
