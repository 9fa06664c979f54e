using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Pelrenia.Math.Nodes;

namespace Pelrenia.Results
{
    public class ResultsMain : IResults
    {
        #region Fields

        private string _nimFile;

        private string _workName;

        /// <summary>
        /// _variables starts as an empty collection but _experimentals and _datas start null, which
        /// is why Reset and TotalPoints use null-conditional access.
        /// </summary>
        private ObservableCollection<ResultsVariable> _variables = new ObservableCollection<ResultsVariable>();

        private ObservableCollection<ResultsExperimental> _experimentals;

        private ObservableCollection<ResultsData> _datas;

        /// <summary>
        /// Value of the figures of merit
        /// </summary>
        private double chi2 = double.NaN, rwp = double.NaN, rp = double.NaN, _r2 = double.NaN, rExp = double.NaN;

        #endregion


        public string NimFile { get => _nimFile; set => _nimFile = value; }

        public string WorkName { get => _workName; set => _workName = value; }

        public ObservableCollection<ResultsVariable> Variables { get => _variables; set => _variables = value; }

        public ObservableCollection<ResultsExperimental> Experimentals { get => _experimentals; set => _experimentals = value; }

        public ObservableCollection<ResultsData> Datas { get => _datas; set => _datas = value; }

        /// <summary>
        /// The figures of merit stay NaN until set, so an unset value is not read as zero.
        /// </summary>
        public double Chi2 { get => chi2; set => chi2 = value; }

        public double Chi2Pattern { get; set; } = double.NaN;

        public double Rwp { get => rwp; set => rwp = value; }

        public double Rp { get => rp; set => rp = value; }

        public double r2 { get => _r2; set => _r2 = value; }

        public double RExp { get => rExp; set => rExp = value; }

        /// <summary>
        /// Recomputed on every read, and 0 when Experimentals is null. Example: experimentals of
        /// 1200 and 800 points give 2000. Enumerable.Sum on int throws OverflowException past
        /// int.MaxValue.
        /// </summary>
        public int TotalPoints => Experimentals?.Sum(c => c.Points) ?? 0;

        public string PelreniaText { get; set; }

        /// <summary>
        /// The correlation of the refined parameters; null if it has not been computed.
        /// </summary>
        public ResultsCorrelation? Correlation { get; set; }

        public double RestraintSum { get; set; } = double.NaN;

        public double RestraintWeight { get; set; } = double.NaN;
        public int RestraintCount { get; set; } = 0;

        /// <summary>
        /// Get-only, so Reset clears it in place and any other holder of this list sees it emptied.
        /// </summary>
        public List<ResultsRestraint> Restraints { get; } = new List<ResultsRestraint>();

        public bool HasRobustEsd { get; set; }

        /// <summary>
        /// The name of the robust method, e.g. 'HAC'.
        /// </summary>
        public string? RobustEsdMethod { get; set; }

        /// <summary>
        /// The bandwidth of the kernel; -1 if it is automatic.
        /// </summary>
        public int RobustEsdBandwidth { get; set; }

        /// <summary>
        /// The number of points of the residual.
        /// </summary>
        public int RobustEsdPoints { get; set; }

        /// <summary>
        /// The number of segments of the residual; 0 if it is not segmented.
        /// </summary>
        public int RobustEsdSegments { get; set; }

        /// <summary>
        /// A series of measurements of one refinement: the pattern temperature and the two
        /// decompositions, one per data3D. Empty if the data3D have not been decomposed.
        /// </summary>
        public List<ResultsMultiTemperatureAnalysis> MultiTemperature { get; }
            = new List<ResultsMultiTemperatureAnalysis>();

        /// <summary>
        /// The sentence introducing the notation of the esds; shown in a line apart, so that it is
        /// not confused with the labels of pairs of parameters of the report.
        /// </summary>
        public const string EsdNotationSentence =
            "Values are shown as value(esd)[corrected esd]: the first is the least-squares esd, "
            + "the second comes from the robust (Newey-West HAC) covariance, which accounts for the "
            + "serial correlation of the residual. Rounding follows the first.";

        #region Constructors

        public ResultsMain() { }

        #endregion //Constructors

        #region Public methods


        /// <summary>
        /// Leaves Datas, WorkName, the figures of merit, the restraint totals, Correlation and the
        /// robust-esd settings as they were; only the members below are cleared.
        /// </summary>
        public void Reset()
        {
            // Set to empty rather than null, so code reading NimFile after Reset still gets a
            // string.
            NimFile = string.Empty;
            Variables?.Clear();
            Experimentals?.Clear();
            this.Restraints.Clear();
            this.MultiTemperature.Clear();
        }

        /// <summary>
        /// A fixed text, not WorkName or NimFile.
        /// </summary>
        public override string ToString() => "General Results";

        #endregion //PublicMethods
    }
}
