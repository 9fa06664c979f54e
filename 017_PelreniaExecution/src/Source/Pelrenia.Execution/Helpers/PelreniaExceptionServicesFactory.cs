/*
 * Creates the Azure-backed exception services used by PelreniaExceptionReporter. As a side effect
 * it stores a readable OS version string on the context, which the reporter then sends with each
 * report.
 */
namespace Pelrenia.Execution.Helpers
{
    using BaseLibrary;

    /// <summary>
    /// Builds the IExceptionServices for the Pelrenia runtime.
    /// </summary>
    public class PelreniaExceptionServicesFactory
    {
        private const string AzureTrackTraceKey = "InstrumentationKey=<instrumentation-key>;IngestionEndpoint=https://brazilsouth-1.in.applicationinsights.azure.com/;LiveEndpoint=https://brazilsouth.livediagnostics.monitor.azure.com/;ApplicationId=<application-id>";

        public virtual IExceptionServices Create(PelreniaExecutionContext context)
        {
            var httpServices = new HTTPServices();
            var _ = new MenssageAzureTrackTrace(AzureTrackTraceKey, null);
            var detailsServices = new ExceptionDetailsServices();
            IExceptionServices exceptionServices = new ExceptionServicesAzure(AzureTrackTraceKey, new[] { "Nimloth", "Interpret" }, detailsServices, httpServices);

            // OS detection failures are swallowed and leave OsVersionStr null, so creating the
            // services still succeeds.
            try
            {
                var os = SystemUtility.OSCheck().Item2;
                var windowsVersion = SystemUtility.WindowsVersionCheck();
                context.OsVersionStr = SystemUtility.SystemVersionToString(os, windowsVersion);
            }
            catch
            {
                context.OsVersionStr = null;
            }

            return exceptionServices;
        }
    }
}
