/*
 * Contract that builds a defect block from a result cell and a defect request.
 */
using Pelrenia.Objects.Atoms;
using Pelrenia.Results;
using Pelrenia.Crystallography;
using static Pelrenia.Objects.Crystallography.Defects.DefectRoles;

namespace Pelrenia.Objects.Crystallography.Defects;

public interface ICrystalDefectGenerator
{
    DefectBlock Generate(ResultsCell cell, DefectRequest request);
}
