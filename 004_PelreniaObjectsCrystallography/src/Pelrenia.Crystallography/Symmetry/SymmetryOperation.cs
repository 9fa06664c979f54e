namespace Pelrenia.Crystallography;

public enum SymmetryElementKind
{
    Identity,
    Translation,
    Rotation,
    ScrewRotation,
    Inversion,
    Rotoinversion,
    Reflection,
    GlideReflection
}
