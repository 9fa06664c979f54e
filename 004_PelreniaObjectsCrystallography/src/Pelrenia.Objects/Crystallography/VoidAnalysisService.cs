/*
 * Contract returning a read-only list of void analyses for a given result cell.
 */
using System.Collections.Generic;
using Pelrenia.Crystallography;
using Pelrenia.Objects.Atoms;
using Pelrenia.Objects.Profiles;
using Pelrenia.Results;

namespace Pelrenia.Objects.Crystallography;

public interface IVoidAnalysisService
{
    IReadOnlyList<VoidAnalysis> Analyze(ResultsCell cell);
}
