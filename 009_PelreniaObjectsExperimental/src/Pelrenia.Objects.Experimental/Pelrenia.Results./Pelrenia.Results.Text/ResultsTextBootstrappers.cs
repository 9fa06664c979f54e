/*
 * Registers lazy singletons for the number services, the results services and every results text
 * formatter in the shared constant container. The formatters' constructors fall back to this
 * container when they are given no arguments. Creating an instance runs the registrations. The
 * business and view-model steps register nothing.
 */
using BaseLibrary.DependencyInjection;
using BaseLibrary.Numbers;

namespace Pelrenia.Results.Text;

public class ResultsTextBootstrappers
{
    public ResultsTextBootstrappers()
    {
        ServiceLocator();
        BusinessLocator();
        ViewModelLocator();
    }

    private void ServiceLocator()
    {
        var container = Locator.ConstantContainer;

        // Each registration supplies a factory lambda, so a formatter is built only when resolved.
        // At that point its constructor resolves INumberServices and the general-objects formatter
        // from this same container.
        container.TryRegisterLazySingleton<IResultsServices>(() => new ResultsServices());
        container.TryRegisterLazySingleton<INumberServices>(() => new NumberServices());
        container.TryRegisterLazySingleton<IResultsVariableText>(() => new ResultsVariableText());
        container.TryRegisterLazySingleton<IResultsText<ResultsFunction>>(() => new ResultsFunctionText());
        container.TryRegisterLazySingleton<IResultsText<ResultsObjectsGeneral>>(() => new ResultsObjectsGeneralText());
        container.TryRegisterLazySingleton<IResultsText<ResultsAtom>>(() => new ResultsAtomText());
        container.TryRegisterLazySingleton<IResultsText<ResultsReflection>>(() => new ResultsReflectionText());
        container.TryRegisterLazySingleton<IResultsText<ResultsProfile>>(() => new ResultsProfileText());
        container.TryRegisterLazySingleton<IResultsText<ResultsRadiation>>(() => new ResultsRadiationText());
        container.TryRegisterLazySingleton<IResultsText<ResultsPhase>>(() => new ResultsPhaseText());
        container.TryRegisterLazySingleton<IResultsText<ResultsData>>(() => new ResultsDataText());
        container.TryRegisterLazySingleton<IResultsText<ResultsExperimental>>(() => new ResultsExperimentalText());
        container.TryRegisterLazySingleton<IResultsText<ResultsMain>>(() => new ResultsMainText());
    }

    private void BusinessLocator()
    {
    }

    private void ViewModelLocator()
    {
    }
}
