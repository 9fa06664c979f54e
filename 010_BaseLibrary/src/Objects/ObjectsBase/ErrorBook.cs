using Pelrenia.Basic;

namespace Pelrenia.Objects;

/// <summary>
/// Error codes of the parameter and property reading of <see cref="ObjectBase"/>, taken from <see cref="PelreniaErrorCode"/>.
/// </summary>
public static class ErrorBook
{
    /// <summary>
    /// Reading failures of ObjectBase, mapped to shared PelreniaErrorCode values and cast to int
    /// when written.
    /// </summary>
    public enum NumberError
    {
        Parameters = PelreniaErrorCode.WrongDataType,
        SubParameters = PelreniaErrorCode.ExpressionError,
        AmountParameters = PelreniaErrorCode.WrongAmountParameters,
        RepetWord = PelreniaErrorCode.MustBeInstantiatedOnce,
    }
}
