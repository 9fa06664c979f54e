/*
 * Contract that builds a defect block for an ionic defect request on a result cell.
 */
using Pelrenia.Results;

namespace Pelrenia.Objects.Crystallography.Defects;

public interface IIonicDefectGenerator
{
    DefectBlock GenerateIonic(ResultsCell cell, IonicDefectRequest request);
}
