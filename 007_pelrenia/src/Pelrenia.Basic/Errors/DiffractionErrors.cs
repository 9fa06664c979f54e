using Pelrenia.Basic;

namespace Pelrenia.Objects.Errors;

/// <summary> Error codes of the diffraction geometry objects, taken from <see cref="PelreniaErrorCode"/> </summary>
public enum DiffractionErrors
{
    /// <summary> The edge of the sample is greater than the divergence </summary>
    EdgeGreaterThanDiv = PelreniaErrorCode.DataValueOutsideLimits,
}
