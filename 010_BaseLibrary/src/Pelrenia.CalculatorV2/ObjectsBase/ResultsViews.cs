/*
 * Defines two result-view contracts that build 3D data and chart data from the same carrier, two
 * iMatrix values and three byte selectors.
 */
using System.Collections.Generic;
using Pelrenia.Math.Matrix;
using Pelrenia.Results;

namespace Pelrenia.Objects.ObjectsBase;

public interface I3DImage
{
    Results3DData[] GetResults3DData(CarrierToCalcule carrierCalc, iMatrix G, iMatrix GS, byte lattice, byte axisChoice, byte laue);
}

public interface IChartResults
{
    /// <summary>
    /// Adds a read-only list of int arrays for phase reflections to the inputs the 3D view takes.
    /// </summary>
    ResultsChartData[] GetResultsChartData(CarrierToCalcule carrierCalc, iMatrix G, iMatrix GS, byte lattice, byte axisChoice, byte laue, IReadOnlyList<int[]> phaseReflections);
}
