/*
 * Three strain template choices: matrix, twin, or none.
 */
using Pelrenia.Crystallography;
using Pelrenia.Objects.Atoms;

namespace Pelrenia.Objects.Crystallography.Defects;

public enum StrainTemplate
{
    Matrix,
    Twin,
    None,
}
