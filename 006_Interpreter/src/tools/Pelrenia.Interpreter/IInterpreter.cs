/*
 * Declares what a host needs to drive the interpreter: it sets folders and calculation modes,
 * starts or cancels execution, and reads back the terminal text, errors, alerts, statistics, chart
 * data and results.
 */
using Pelrenia.Analysis;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects;
using Pelrenia.ProcessCodeBasic;
using Pelrenia.Results;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Pelrenia
{
    public interface IInterpreter
    {
        /// <summary>
        /// IsRunning can be written by callers, while IsBusy can only be read.
        /// </summary>
        bool IsRunning { get; set; }
        bool IsBusy { get; }

        void SetProgressNotification(Progress<PelreniaProgressArgument> progressNotifier);

        void ExecuteCancel();

        /// <summary>
        /// Runs asynchronously with a one-character mode and the text to interpret.
        /// </summary>
        Task ExecuteTaskAsync(char mode, string pelreniaText);

        void SetWorkFolder(string folder, string name);
        void SetPelreniaFolder(string path);
        void SetIsNoSimulationCalcule(bool value);
        void SetIsOnlySimulationCalcule(bool value);

        string GetTerminal();

        IReadOnlyList<Error> GetErrors();
        IReadOnlyList<Error> GetAlerts();
        void ClearAlerts();

        string GetSinText();

        double GetChi2();
        double GetRwp();
        double GetSsr();

        PelreniaChartData GetChartData();
        PelreniaOptionalChartData GetOptionalChartData(bool phases, bool backgrounds, bool reflections, bool white = false);

        List<string> GetExperimentalLabels();

        bool IsExperimentalChanged();

        /// <summary>
        /// Exceptions come back as a queue; ClearExceptions empties it.
        /// </summary>
        Queue<Exception> GetExceptions();
        void ClearExceptions();

        bool LastCalculationCompleted();

        bool HasPostCalculationExceptionError();

        LastRunInfo GetLastRunInfo();

        double[][][] GetExperimentalErrors();

        /// <summary>
        /// A default interface member: an implementer that does not provide its own returns null
        /// here, so callers must allow for no weights.
        /// </summary>
        double[][][] GetExperimentalWeights()
        {
            return null;
        }

        Task<(ResultsProfile profile, ObservableCollection<ResultsProfile> index)> GetResultProfileXY(int[] index);

        ResultsMain GetResults();

        /// <summary>
        /// The refined parameters whose pairwise correlation is high.
        /// </summary>
        IReadOnlyList<HighCorrelationParameter> GetHighCorrelationParameters();

        void Initialize();
    }
}
