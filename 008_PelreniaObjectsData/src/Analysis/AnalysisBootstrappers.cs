using BaseLibrary.DependencyInjection;
using Pelrenia.Results;

namespace Pelrenia.Analysis
{
    /// <summary>
    /// Registers the analysis services of the results: thermal bond analysis, multi-temperature analysis and the
    /// robust esd applier.
    /// </summary>
    public class AnalysisBootstrappers
    {
        public AnalysisBootstrappers()
        {
            var container = Locator.ConstantContainer;

            container.TryRegisterLazySingleton<IThermalBondAnalyzer>(() => new ThermalBondAnalyzer(null));
            container.TryRegisterLazySingleton<IMultiTemperatureThermalAnalyzer>(() => new MultiTemperatureThermalAnalyzer());
            container.TryRegisterLazySingleton<IResultsRobustEsdApplier>(() => new ResultsRobustEsdApplier());
        }
    }
}
