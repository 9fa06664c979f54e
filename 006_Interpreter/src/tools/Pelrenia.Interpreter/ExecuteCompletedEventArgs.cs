/*
 * Carries the outcome of an execution, fit statistics and flags, on top of the standard error,
 * cancellation and user state of AsyncCompletedEventArgs.
 */
using System;
using System.ComponentModel;

namespace Pelrenia
{
    public class ExecuteCompletedEventArgs : AsyncCompletedEventArgs
    {
        public double Chi2 { get; private set; }
        public double R2 { get; private set; }
        public bool XYEChanged { get; private set; }
        public bool IsResults { get; private set; }
        public bool IsOptimization { get; private set; }
        public bool IsError { get; private set; }

        public char Mode { get; private set; }
        public string PelreniaText { get; private set; }

        public ExecuteCompletedEventArgs(Exception error, string pelreniaText, bool cancelled, object userState, double chi2, double r2, bool xyeChanged, bool isGetResuls, bool isOptimization, bool isError, char mode)
            : base(error, cancelled, userState)
        {
            // When cancelled, the text is null and Chi2 and R2 are NaN; the flags stay false and
            // Mode stays '\0'.
            if (!cancelled)
            {
                PelreniaText = pelreniaText;
                Chi2 = chi2;
                R2 = r2;
                XYEChanged = xyeChanged;
                IsResults = isGetResuls;
                IsOptimization = isOptimization;
                IsError = isError;
                Mode = mode;
            }
            else
            {
                PelreniaText = null;
                Chi2 = double.NaN;
                R2 = double.NaN;
            }

            // Set again after the branch, so XYEChanged holds the given value even when cancelled.
            XYEChanged = xyeChanged;
        }
    }
}
