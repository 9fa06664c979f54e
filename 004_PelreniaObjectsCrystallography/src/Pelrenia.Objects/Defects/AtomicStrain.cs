/*
 * Contract with two Strain overloads that return symmetric-tensor lists, one from position and
 * reference lists and one from a defect block, plus Measure with optional options.
 */
using System.Collections.Generic;

namespace Pelrenia.Objects.Crystallography.Defects;

public interface IAtomicStrain
{
    IReadOnlyList<SymmetricTensor> Strain(IReadOnlyList<DefectVector> positions,
        IReadOnlyList<DefectVector> references, double nearest);

    IReadOnlyList<SymmetricTensor> Strain(DefectBlock block);

    AtomicStrainResult Measure(DefectBlock block, AtomicStrainOptions? options = null);
}
