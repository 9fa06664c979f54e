namespace Pelrenia.Execution.Helpers
{
    using System;
    using BaseLibrary;

    /// <summary>
    /// Reports unhandled exceptions to Azure App Insights through the
    /// BaseLibrary exception services.
    /// </summary>
    public class PelreniaExceptionReporter
    {
        private readonly PelreniaExceptionServicesFactory factory;
        private IExceptionServices services;

        public PelreniaExceptionReporter()
            : this(new PelreniaExceptionServicesFactory())
        {
        }

        public PelreniaExceptionReporter(PelreniaExceptionServicesFactory factory)
        {
            this.factory = factory;
        }

        /// <summary>
        /// Sends the exception together with the optional extra content and
        /// the OS version resolved when the services were created.
        /// </summary>
        public virtual GOSResult Report(PelreniaExecutionContext context, Exception exception, string extraContent = null)
        {
            try
            {
                // The services are created once and reused. Creating them also fills
                // context.OsVersionStr, so it must happen before that value is read on the next
                // line.
                this.services ??= this.factory.Create(context);
                this.services.SendException(exception, false, extraContent, context.OsVersionStr);
                return new GOSResult(true);
            }
            catch (Exception ex)
            {
                // Reporting failures are returned, never thrown, so a failed report cannot mask
                // the original error.
                return new GOSResult(false, ex, "Failed to send exception report");
            }
        }
    }
}
