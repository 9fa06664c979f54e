/*
 * Contract producing a defect animation from a result cell and a request, with a cancellation
 * token so callers can stop it.
 */
using System.Threading;
using Pelrenia.Crystallography;
using Pelrenia.Results;
using static Pelrenia.Objects.Crystallography.Defects.DefectRoles;

namespace Pelrenia.Objects.Crystallography.Defects;

public interface IDefectAnimationGenerator
{
    DefectAnimation Generate(ResultsCell cell, DefectAnimationRequest request,
        CancellationToken cancellationToken);
}
