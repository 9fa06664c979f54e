/*
 * Registers the interpreter's services with the Locator's constant container and runs the other
 * bootstrappers; the constructor does all the work, so creating an instance is the whole setup.
 */
using BaseLibrary.DependencyInjection;
using BaseLibrary.Numbers;
using Pelrenia.Analysis;
using Pelrenia.Citation;
using Pelrenia.Objects;
using Pelrenia.Objects.Atoms;
using Pelrenia.ProcessCodeBasic;
using Pelrenia.Results;
using Pelrenia.Results.Text;

namespace Pelrenia
{
    public class InterpretBootstrapper
    {
        /// <summary>
        /// Services are registered first, then the business bootstrappers, then the view-model
        /// step.
        /// </summary>
        public InterpretBootstrapper()
        {
            ServiceLocator();
            BusinessLocator();
            ViewModelLocator();
        }

        /// <summary>
        /// Registers services locator.
        /// </summary>
        private void ServiceLocator()
        {
            // Each registration passes a factory delegate, so the container creates the service
            // and not this method.
            Locator.ConstantContainer.TryRegisterLazySingleton<IWyckoffServices>(() => new WyckoffServices());

            // Only the constructor's effect is needed; the instance itself is discarded.
            _ = new global::FileBootstrappers();

            // Registers 'AtomServices':
            Locator.ConstantContainer.TryRegister<IAtomServices>(() => new AtomServices());

            Locator.ConstantContainer.TryRegisterSingleton<IProcessTextServices>(() => new ProcessTextServices());

            Locator.ConstantContainer.TryRegisterSingleton<IPelreniaTextServices>(() => new PelreniaTextServices());

            Locator.ConstantContainer.TryRegisterSingleton<INumberServices>(() => new NumberServices());

            Locator.ConstantContainer.TryRegisterSingleton<IDisplacementTensorService>(() => new DisplacementTensorService());

            Locator.ConstantContainer.TryRegisterSingleton<ISoftwareCitation>(() => new SoftwareCitation());
        }

        private void BusinessLocator()
        {
            // As above, these are constructed only for what their constructors do.
            _ = new ResultsTextBootstrappers();
            _ = new AnalysisBootstrappers();
        }

        /// <summary>
        /// Gives callers the path of the user bond-valence table without creating a bootstrapper.
        /// </summary>
        public static string UserBondValenceTablePath => BondValenceTable.DefaultUserPath;

        /// <summary>
        /// Has no body, so this step registers nothing.
        /// </summary>
        private void ViewModelLocator()
        {
        }
    }
}
