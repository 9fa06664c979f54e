using Pelrenia.Basic;

namespace Pelrenia.Objects.Errors;

/// <summary> Error codes of the atom lists (scattering factors), taken from <see cref="PelreniaErrorCode"/> </summary>
public enum MacroListErrors
{
    /// <summary> Atom type empty or not recognized </summary>
    AtomTypeEmpty = PelreniaErrorCode.IdentifierNotRecognized,
}
