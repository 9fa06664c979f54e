/*
 * Three bond rejection outcomes: none, no template vector within tolerance, and empty template.
 */
using Pelrenia.Crystallography;
using Pelrenia.Objects.Atoms;
using Pelrenia.Results;

namespace Pelrenia.Objects.Crystallography.Defects;

public enum BondRejection
{
    None,
    NoTemplateVectorWithinTolerance,
    EmptyTemplate,
}
