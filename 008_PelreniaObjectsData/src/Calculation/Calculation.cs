/*
 * Runs a weighted nonlinear least-squares refinement of the fitted variables held in the shared
 * pools against one or more experimental patterns, then reports fit statistics and
 * covariance-based results. Calcule flattens every pattern into the y, w and yc arrays and
 * computes a first yc. Optimize then loops over cycles: each cycle builds the Jacobian J (full
 * finite-difference derivatives or an incremental correction), forms and solves the normal
 * equations A·dP = b, applies the shifts, repairs variables that break the calculation, and
 * compares ssr with the previous cycle to either relax lambda or stabilize. Every cycle's Chi2 and
 * variable values are stored so the run can fall back to the best cycle. J, A, b, AInv, dP, yc,
 * Chi2 and ssr are fields written by one step and read by the next, so the order of the calls
 * matters.
 */
using BaseLibrary.Collections;
using BaseLibrary.Math;
using BaseLibrary.Numbers;
using MathNet.Numerics.LinearAlgebra;
using Pelrenia.Basic;
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.Data;
using Pelrenia.ProcessCodeBasic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Pelrenia.Objects
{
    using Math = System.Math;

    /// <summary>
    /// Holds the calculation settings as indexed properties plus all working state of the
    /// refinement. The private accessors read Properties by fixed position, so the type, name,
    /// default and limit tables must keep the same index order.
    /// </summary>
    public class Calculation : ObjectBase
    {
        protected readonly bool[] Dependences = [true];
        protected override PropertyType[] PropertiesType
        {
            get { return _propertiesType; }
        }
        /// <summary>
        /// Gives the type of the property at the same index in _propertyNames. The accessors cast
        /// Properties[i] to PropertyInteger, PropertyBoolean, PropertyEnumerator or PropertyDecimal
        /// according to this order, so inserting an entry shifts every later index.
        /// </summary>
        protected PropertyType[] _propertiesType = [
            PropertyType.Integer,
            PropertyType.Boolean,
            PropertyType.Enumerator,
            PropertyType.Boolean,
            PropertyType.Boolean,
            PropertyType.Boolean,
            PropertyType.Boolean,
            PropertyType.Number,
            PropertyType.Number,
            PropertyType.Number,
            PropertyType.Boolean,
            PropertyType.Enumerator,
        ];
        protected override string[] PropertyNames
        {
            get { return _propertyNames; }
        }
        /// <summary>
        /// Index 0 is read by cycles, 1 to 6 by the boolean and enumerator accessors, 7 by
        /// nHighCorrelationLimit, 8 in PreCalculateNode and 9 by RestraintWeightValue.
        /// </summary>
        private static string[] _propertyNames = [
            "Cycles",
            "DerivationBothSide",
            "Stabilization",
            "RapidyRecalcule",
            "CalculeProfileInPeak",
            "DynamicLambda",
            "ManageHighCorrelation",
            "HighCorrelationLimit",
            "StructureFactorThreshold",
            "RestraintWeight",
            "FinalPolish",
            "CollinearityAnalysis",
        ];
        protected override (int, object)[] PropertyDefault
        {
            get { return _propertyDefault; }
        }
        /// <summary>
        /// Defaults by position. Positions 8, 10 and 11 have no default, which is why
        /// PreCalculateNode checks IsNull on position 8 before using it. RestraintWeight at
        /// position 9 defaults to 1.0.
        /// </summary>
        private static (int Position, object Value)[] _propertyDefault = [
            (0, 20),
            (1, true),
            (2, EnumeratorProperty.Marquardt),
            (3, false),
            (4, true),
            (5, true),
            (6, true),
            (7, 0.99),
            (9, 1.0),
        ];
        /// <summary>
        /// Allowed Stabilization values. Only Marquardt and Damping are tested by isMarquardt and
        /// isDamping; with None or BFGS, Stabilize returns true at once, so the first cycle that
        /// fails to lower ssr ends the iteration.
        /// </summary>
        private static EnumeratorProperty[] enumStabList = [EnumeratorProperty.Marquardt, EnumeratorProperty.Damping, EnumeratorProperty.None, EnumeratorProperty.BFGS];
        protected override (int, object)[] PropertyPossibilities
        {
            get { return _propertyPossibilities; }
        }
        /// <summary>
        /// Only positions 2 (Stabilization) and 11 (CollinearityAnalysis) have a closed list of
        /// choices.
        /// </summary>
        private static (int Position, object Value)[] _propertyPossibilities = [
            (2, enumStabList),
            (11, new[] { EnumeratorProperty.Off, EnumeratorProperty.Reactive, EnumeratorProperty.Preventive }),
        ];
        protected override (int, object, bool)[] PropertyMin
        {
            get { return _propertyMin; }
        }
        /// <summary>
        /// Lower bounds by position, with the flag marking an inclusive limit: Cycles may be 0 and
        /// HighCorrelationLimit at least 0.01.
        /// </summary>
        private static (int Position, object Value, bool Include)[] _propertyMin = [
            (0, 0, true),
            (7, 0.01, true),
        ];
        protected override (int, object, bool)[] PropertyMax
        {
            get { return _propertyMax; }
        }
        /// <summary>
        /// Upper bounds: at most 200 cycles, and a correlation limit just below 1.
        /// </summary>
        private static (int Position, object Value, bool Include)[] _propertyMax = [
            (0, 200, true),
            (7, 0.99999999, true),
        ];
        /// <summary>
        /// Cycle count for mode 'W' and for any mode character not listed in Calcule.
        /// </summary>
        private int cycles => ((PropertyInteger)Properties[0]).Value;
        /// <summary>
        /// Cycle count for mode 'M'; it does not read the Cycles property.
        /// </summary>
        private readonly int cyclesMax = 64;
        private bool isMarquardt => (Properties[2] as PropertyEnumerator).Value == EnumeratorProperty.Marquardt;
        private bool isDamping => (Properties[2] as PropertyEnumerator).Value == EnumeratorProperty.Damping;
        private bool isDualSideDerivate => (Properties[1] as PropertyBoolean).Value;
        private bool isRapidRecalcule => (Properties[3] as PropertyBoolean).Value;
        private bool isCalculeProfileInPeak => (Properties[4] as PropertyBoolean).Value;
        private bool isDynamicLambda => (Properties[5] as PropertyBoolean).Value;
        private bool isManageHighCorrelation => (Properties[6] as PropertyBoolean).Value;
        /// <summary>
        /// Read as a Node; its numeric value is copied into dHighCorrelationLimit by
        /// PreCalculateNode.
        /// </summary>
        private Node nHighCorrelationLimit => (Properties[7] as PropertyDecimal).Value;
        /// <summary>
        /// Iteration ends when the largest absolute normalized gradient component bMax falls below
        /// e1 (0.02).
        /// </summary>
        private readonly double e1 = 0.02;
        /// <summary>
        /// Iteration ends when the largest |Delta/ESD| shiftMax falls below e2. TextStatistics also
        /// derives its decimal count from it: |log10(1e-5)| + 2 = 7 places.
        /// </summary>
        private readonly double e2 = 0.00001;
        private readonly double e3 = 1E-9;
        private readonly double e4 = 1E-25;
        /// <summary>
        /// Base indentation level of terminal messages; nested steps write at TerminalLevel plus an
        /// offset.
        /// </summary>
        protected override int TerminalLevel => 1;
        /// <summary>
        /// Reset to 0 at the start of each ProcessOptimization and raised in
        /// CalculeConvergencyFactors.
        /// </summary>
        private double bMax = 0;
        /// <summary>
        /// y, w, yc and ycOld are flat arrays of numX points, ordered by experiment, then segment,
        /// then point, as built in VerifyFileChange; J rows use the same order.
        /// </summary>
        private double[] y;
        private double[] yc;
        private double[] ycOld;
        private double[] w;
        /// <summary>
        /// Total point count of all experiments; recomputed only when some experiment reports
        /// XYEChanged.
        /// </summary>
        private int numX = 0;
        public double Rexp;
        public double Rwp;
        /// <summary>
        /// NaN until a calculation succeeds; CalculateY treats a NaN Chi2 as failure.
        /// </summary>
        public double Chi2 = double.NaN;
        public double Chi2T = double.NaN;
        public double dChi2T = double.NaN;
        private double chi2Old = double.NaN;
        private double ssr = double.NaN;
        private double ssrT = double.NaN;
        /// <summary>
        /// Predicted change of ssr, the product dPᵀ·b, computed only with DynamicLambda;
        /// CalculeLambda compares it with the actual change.
        /// </summary>
        public double dssrt = double.NaN;
        private double ssrOld = double.NaN;
        public double r2;
        private double shiftMax;
        private double rDeltaMax;
        private double rEsdMax;
        /// <summary>
        /// Marquardt damping added to the diagonal of the normalized matrix, or, in Damping mode,
        /// the divisor of the shifts as 1 + lambda.
        /// </summary>
        private double lambda;
        /// <summary>
        /// lambda moves by the factor ni (10) between lambdaDefault (0.01) and lambdaLimit (1e10);
        /// reaching the limit ends the iteration.
        /// </summary>
        private readonly double lambdaDefault = 0.01;
        private readonly double lambdaLimit = 1E+10;
        private readonly double ni = 10;
        /// <summary>
        /// Per-variable damping divides a shift by baseDamping raised to the variable's Lambda;
        /// after DampingLimit steps the variable's shift is set to zero.
        /// </summary>
        private readonly double baseDamping = 10;
        private readonly int DampingLimit = 8;
        /// <summary>
        /// Numeric copy of HighCorrelationLimit used by VerifyCorrelation and the covariance and
        /// correlation reports.
        /// </summary>
        private double dHighCorrelationLimit = 0.99;
        /// <summary>
        /// Holds up to the last 10 signs (+1 or -1) of dssrt/sigma, used by dynamic lambda.
        /// </summary>
        private Queue<int> Qu = new Queue<int>();
        /// <summary>
        /// J[k][t] is the derivative of flat point t with respect to the k-th entry of varFit.
        /// </summary>
        private double[][] J;
        /// <summary>
        /// Column of shifts, one row per varFit entry; null after a failed inversion.
        /// </summary>
        private Matrix<double> dP;
        /// <summary>
        /// A holds JᵀWJ with only its upper triangle filled; b holds JᵀW(y − yc), stored divided by
        /// sqrt(A_ii) when normalization is on.
        /// </summary>
        private Matrix<double> A;
        /// <summary>
        /// AInv is the inverse of the undamped, unscaled A and feeds ESDs, correlations and
        /// covariance; AInvNor is the inverse of the matrix actually solved.
        /// </summary>
        private Matrix<double> AInv;
        private Matrix<double> AInvNor;
        private Matrix<double> b;
        /// <summary>
        /// When true, NonLinearLeastSquares scales A to a unit diagonal before damping and solving,
        /// and scales dP back afterwards.
        /// </summary>
        private bool isNormalizeA = true;
        /// <summary>
        /// Set at the end of Optimize; with RapidyRecalcule it makes Calcule rerun every experiment
        /// fully before the final statistics.
        /// </summary>
        private bool needRecalculeFully = false;
        /// <summary>
        /// Set by CalculeJ so NonLinearLeastSquares rebuilds A and b; while false, a re-solve with
        /// a new lambda reuses them.
        /// </summary>
        private bool hasJChanged = false;

        public Calculation(ObjectFields fields) : base(fields) { }
        /// <summary>
        /// Restraint objects are kept across parses and updated in place by ProcessChildren.
        /// </summary>
        private readonly List<Restraint> declaredRestraints = new List<Restraint>();
        private List<IRefinementCycleHook> cycleHooks = new List<IRefinementCycleHook>();
        /// <summary>
        /// Assigned the same list object as varFit, so variables that CalculeJ removes from varFit
        /// also leave this list, keeping it aligned with the rows of J and AInv.
        /// </summary>
        private List<int> lastVarFit = new List<int>();
        /// <summary>
        /// Length of every X segment across all experiments, in flattening order;
        /// GetRobustCovariance uses it so lag products never cross a segment boundary.
        /// </summary>
        private int[] segmentLengths = [];
        /// <summary>
        /// NaN until CalculeFactors runs.
        /// </summary>
        public double Rp = double.NaN;
        
        /// <summary>
        /// Resets only properties that are not at their default. Nothing happens when Properties is
        /// null.
        /// </summary>
        public void Reset()
        {
            for (int i = 0; Properties is not null && i < Properties.Length; i++)
            {
                if (!Properties[i].IsDefault) { Properties[i].Reset(); }
            }
        }
        /// <summary>
        /// A single child list, which holds the restraints.
        /// </summary>
        protected override int TotalChildrenList => 1;
        /// <summary>
        /// Accepts only children of class Restraint (case-insensitive) and returns false for any
        /// other class. The running count gives the child's position: a new Restraint is created
        /// only past the end of the kept list, otherwise the existing one is updated.
        /// </summary>
        protected override bool ProcessChildren(ObjectFields field)
        {
            if (!field.ObjectClass.Equals("Restraint", StringComparison.OrdinalIgnoreCase)) { return false; }
            CountChildrenList[0]++;
            if (declaredRestraints.Count < CountChildrenList[0]) { declaredRestraints.Add(new Restraint(field)); }
            else { declaredRestraints[CountChildrenList[0] - 1].Update(field); }
            return true;
        }
        protected override void AssignChildrenList()
        {
            // Drops restraints left over from a longer previous parse; for example, 3 kept and 2
            // now parsed removes the last one.
            if (declaredRestraints.Count > CountChildrenList[0]) { declaredRestraints.RemoveRange(CountChildrenList[0], declaredRestraints.Count - CountChildrenList[0]); }
            ChildrensList[0] = declaredRestraints.Cast<ObjectBase>().ToList();
        }

        /// <summary>
        /// Pushes settings into the shared pools. StructureFactorThreshold is written only when the
        /// property has a value, and the correlation limit is evaluated once here for the whole
        /// run.
        /// </summary>
        public override void PreCalculateNode()
        {
            base.PreCalculateNode();
            pools.IsCalculationProfileInPeak = isCalculeProfileInPeak;
            if (!Properties[8].IsNull) { pools.StructureFactorThreshold = Properties[8].ValueDecimal.GetValue(); }
            dHighCorrelationLimit = nHighCorrelationLimit.GetValue();
        }
        /// <summary>
        /// The overrides that take experiment carriers are blocked at compile time by the
        /// error-level Obsolete attribute; the parameterless PreCalcule below is the entry used
        /// instead.
        /// </summary>
        [Obsolete("Reason", true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef) { throw new NotSupportedException(); }
        [Obsolete("Reason", true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public override void CalculeYc(double[][] Yc, CarrierToCalcule carrierCalc, CarrierReflection carrierRef) { throw new NotSupportedException(); }
        /// <summary>
        /// Runs the base preparation and then each declared restraint's, both without carriers.
        /// </summary>
        public void PreCalcule()
        {
            base.PreCalcule(null, null);
            foreach (var restraint in declaredRestraints) { restraint.PreCalcule(null, null); }
        }
        
        /// <summary>
        /// Mode selects the cycle count: 'M' uses cyclesMax, 'W' the Cycles property, 'S' one
        /// cycle, 'I' and 'r' none (only yc and statistics are computed), and any other character
        /// keeps Cycles. Returns true at once if cancelled on entry, and false on later
        /// cancellation, failure of the first calculation or a NaN final Chi2.
        /// </summary>
        public bool Calcule(List<ICalculeYc> Experimentals, char mode)
        {
            // A pending optimization-cancel flag is acknowledged before starting so it does not
            // abort the first calculation.
            if (pools.IsCancel) { return true; }
            else if (pools.isCancelOptimiation) { pools.CancelOptimizationWrite(); }

            int cyclesMode = cycles;
            // Must come before any calculation, because it sizes yc and ycOld and rebuilds y and w
            // when the data changed.
            VerifyFileChange(Experimentals);
            if (pools.IsCancel) { return true; }
            switch (mode)
            {
                case 'M':
                    cyclesMode = cyclesMax;
                    break;
                case 'W':
                    cyclesMode = cycles;
                    break;
                case 'S':
                    cyclesMode = 1;
                    break;
                case 'I':
                    cyclesMode = 0;
                    break;
                case 'r':
                    cyclesMode = 0;
                    break;
                default:
                    break;
            }

            // Builds the list whose order fixes the row order of J, A, b and dP for this run.
            List<int> varFit = ProcessVariablesToFit();
            lastVarFit = varFit;
            // Cleared so a run that fails before optimizing reports zero cycles and a NaN Chi2.
            LastRun = new LastRunInfo(0, 0, double.NaN, false);
            // For example, two experiments with segments of 500 and 300 points and of 400 points
            // give [500, 300, 400].
            segmentLengths = Experimentals.SelectMany(e => e.X.Select(x => x.Length)).ToArray();

            //Primeiro calculo
            if (!CalculateY(Experimentals, varFit, [], true)) { return false; }

            //Optimization
            if (cyclesMode > 0 && !Optimize(Experimentals, cyclesMode, varFit)) { return false; }

            //Realiza um novo PreCalcule e CalculeYc com Database completo
            if (isRapidRecalcule && cyclesMode > 1 && needRecalculeFully)
            {
                // Reruns every experiment's node preparation, precalculation and yc, stopping with
                // false on cancellation between steps.
                for (int i = 0; i < Experimentals.Count; i++)
                {
                    Experimentals[i].PreCalculateNode();
                    if (pools.IsCancel) { return false; }
                    Experimentals[i].PreCalculate();
                    if (pools.IsCancel) { return false; }
                    Experimentals[i].CalculateYc();
                    if (pools.IsCancel) { return false; }
                }
            }

            // Computes Rp, Rwp, Rexp, r2 and Chi2 from the flat arrays.
            CalculeFactors(y, yc, w);
            // Covariance is published only when optimization ran and an inverse of A exists.
            if (cyclesMode > 0 && AInv is not null) { pools.ParameterCovarianceWrite(GetParameterCovariance()); }

            TerminalFactors(TerminalLevel);
            // A NaN Chi2 after the whole run counts as failure.
            if (pools.IsCancel || double.IsNaN(Chi2)) { return false; }
            return true;
        }
        #region Otimização
        /// <summary>
        /// Collects the pool index of each variable marked fit, in VariableKeys order. It also
        /// clears leftover JFullyRecalcule flags and per-variable damping Lambda, so repairs from
        /// an earlier run do not carry over.
        /// </summary>
        private List<int> ProcessVariablesToFit()
        {
            List<int> varFit = new List<int>();
            // A variable is taken only when its key exists, it is not null and it is flagged
            // IsFit.
            for (int i = 0; i < pools.VariableKeys.Length; i++)
            {
                //Faz uma verificação adicional na variável para ver se foi marcada como fit de alguma outra forma
                if (pools.VariablesContainsKey(pools.VariableKeys[i]) && !pools.VariablesIsNull(pools.VariableKeys[i]) && pools.VariablesReadNotThreadSafe(pools.VariableKeys[i]).IsFit)
                {
                    varFit.Add(pools.VariablesReadNotThreadSafe(pools.VariableKeys[i]).IndexPoolVar);
                    if (pools.VariablesReadNotThreadSafe(pools.VariableKeys[i]).JFullyRecalcule)
                        pools.VariablesReadNotThreadSafe(pools.VariableKeys[i]).JFullyRecalcule = false;
                    if(!double.IsNaN(pools.VariablesReadNotThreadSafe(pools.VariableKeys[i]).Lambda))
                        pools.VariablesReadNotThreadSafe(pools.VariableKeys[i]).Lambda = double.NaN;
                }
            }
            return varFit;
        }
        /// <summary>
        /// Runs up to cyclesMode cycles, saving each cycle's Chi2 and variable values in
        /// eachCycles, where cycle 0 holds the starting values. When the final result is NaN, has
        /// errors or is worse than the best cycle beyond a relative tolerance, it rolls the
        /// variables back to the best stored cycle. Returns false only on cancellation or NaN
        /// starting statistics.
        /// </summary>
        private bool Optimize(List<ICalculeYc> Experimentals, int cyclesMode, List<int> varFit)
        {
            //Carregando valores iniciais
            bool IterationConttinue = true;
            // lambda starts at 0, so the first Marquardt solve is undamped.
            lambda = 0;
            // Baseline ssr and Chi2 from the yc of the first calculation.
            CalculeChi2SSR(y, yc);
            chi2Old = Chi2;
            ssrOld = ssr;
            // The dynamic-lambda history starts empty for each run.
            Qu.Clear();
            bool isStarted = true;

            //Resultados da otimização
            double bestChi2 = double.PositiveInfinity;
            // The cycle with the lowest Chi2 seen so far; stays -1 only if even cycle 0 has a NaN
            // Chi2.
            int bestCycle = -1;
            int Cycle = 0;
            //Dicionário de ciclos onde chave é o cycle -> value de uma tupla: Item1 - Chi2, Item2 - dicionário cuja chave é a posição da variável (pool) e o valor é o valor do cálculo da timização
            Dictionary<int, (double Chi2, Dictionary<int, double> ValueVariable)> eachCycles = new Dictionary<int, (double Chi2, Dictionary<int, double> ValueVariable)>();

            //save initial result
            SaveResult(ref bestChi2, ref bestCycle, Cycle, varFit, eachCycles);
            // Cycle 0 is the saved starting point, so real cycles start at 1.
            Cycle = 1;

            //Primeiro ciclo deve ser recalculado as derivadas
            int lastNeedRecalcule = 1;

            // hasStabilize marks that the previous cycle needed stabilization; the next successful
            // cycle then records itself in lastNeedRecalcule.
            bool hasStabilize = false;
            // Remembers a repair reported by one cycle until a later cycle has forced a
            // recalculation.
            bool hasCanceledOptimization = false;
            bool hasHighCorrelation = false;
            pools.TerminalWrite(TerminalLevel, String.Format("Initial: Chi2 {0}; ssr {1}", Chi2.ToString("F3"), ssr.ToString("G6")));
            
            // Tells the pools an optimization is in progress; it is cleared again before Optimize
            // returns normally.
            pools.SetIsOptimize(true);
            // Returns false before any cycle when cancelled or when the starting Chi2 or ssr is
            // NaN.
            if (pools.IsCancel || NumbersMethods.IsNaN(Chi2) || NumbersMethods.IsNaN(ssr)) { return false; }
            //Optimization routine
            for (; Cycle <= cyclesMode && IterationConttinue; Cycle++)
            {
                //Save yc before the cycle: the base of the one side derivatives
                for (int i = 0; i < Experimentals.Count; i++)
                    Experimentals[i].SaveYcBeforeOptimization();
                // A synchronous cancel only leaves the loop, so the rollback below still runs; an
                // asynchronous cancel aborts with false.
                if (pools.IsCancel) {
                    if (pools.IsCancelAsync == false) { break; }
                    else { return false; }
                }

                pools.TerminalWrite(TerminalLevel, String.Format("Cycle {0}", Cycle));
                // Count, unlike Any, calls OnCycleStart on every hook; if any hook reports a
                // change, this cycle becomes a full recalculation.
                if (cycleHooks.Count(h => h.OnCycleStart()) > 0) { lastNeedRecalcule = Cycle; }

                TimeSpan t = PelreniaStatic.SW.Elapsed;

                (bool IsStop, bool IsCanceled, bool HasHighCorrelation, Queue<int> queueVarRemove) = ProcessOptimization(Experimentals, varFit, (lastNeedRecalcule == Cycle || !isRapidRecalcule), Cycle == 1);
                // Only the latest cycle's high-correlation state is kept for the final report.
                hasHighCorrelation = HasHighCorrelation;

                //remove items from dictionary in queueVarRemove
                while (queueVarRemove.Count > 0)
                {
                    // Variables dropped from J are removed from every stored cycle, so rollback
                    // moves only variables still refined. Indexing by 0 to Count − 1 works because
                    // the keys are consecutive cycle numbers from 0.
                    int varKey = queueVarRemove.Dequeue();
                    for (int i = 0; i < eachCycles.Count; i++)
                    {
                        eachCycles[i].ValueVariable.Remove(varKey);
                    }
                }

                //there is a problem during optimization. breaks iteration routine
                if (IsStop)
                {
                    // A failed step leaves the loop on a synchronous stop but aborts with false on
                    // an asynchronous cancel.
                    if (pools.IsCancelAsync == false) { break; }
                    else { return false; }
                }
                //CalculeJ and ssr was canceled
                if (IsCanceled)
                    hasCanceledOptimization = true;

                // Negative sigma means this cycle lowered ssr.
                double sigma = ssr - ssrOld;
                // After a full-recalculation cycle the next one is scheduled two cycles later; for
                // example, cycle 1 full gives 3, so with RapidyRecalcule cycle 2 uses the
                // incremental Jacobian.
                if (lastNeedRecalcule == Cycle)
                    lastNeedRecalcule += 2;
                #region ssr decreaze - SUCESS ATEMPT
                // A NaN sigma is treated like an increase and goes to stabilization.
                if (!double.IsNaN(sigma) && sigma < 0)
                {
                    //Has sucess atempt  (ssr)
                    pools.TerminalWrite(TerminalLevel + 1, TextStatistics(PelreniaStatic.SW.Elapsed - t));
                    // Successful cycle: lambda is relaxed before the baseline moves.
                    CalculeLambda(sigma);
                    if (!isStarted) { isStarted = true; }
                    // The accepted Chi2 and ssr become the reference for the next cycle.
                    chi2Old = Chi2;
                    ssrOld = ssr;
                    // The first success after stabilization records the current cycle in
                    // lastNeedRecalcule.
                    if (hasStabilize)
                    {
                        lastNeedRecalcule = Cycle;
                        hasStabilize = false;
                    }
                }
                #endregion
                #region ssr increase - BAD ATEMPT
                else
                {
                    //Has bad atempt  (ssr)

                    hasStabilize = true;
                    pools.TerminalWrite(TerminalLevel + 1, TextStatistics(PelreniaStatic.SW.Elapsed - t));

                    // IsCanceled is passed as recalculeJ, so a repaired cycle recomputes J inside
                    // Stabilize. The re-solve uses full recalculation when it is scheduled, when
                    // rapid recalculation is off, or when high correlations are being managed.
                    if (Stabilize(Experimentals, varFit, IsCanceled, (lastNeedRecalcule == Cycle || !isRapidRecalcule || (hasHighCorrelation && isManageHighCorrelation))))
                    {
                        // Stabilize returns true when lambda reached its limit or the mode has no
                        // stabilization; otherwise the stabilized ssr becomes the new baseline.
                        IterationConttinue = false;
                    }
                    //udpate ssrOld
                    else
                        ssrOld = ssr;
                }
                #endregion

                //Save result in each cycle to final verification
                SaveResult(ref bestChi2, ref bestCycle, Cycle, varFit, eachCycles);
                // Copies the flat yc back into each experiment's Yc arrays.
                UpDateYcToExperimental(Experimentals);
                // A repair forces the next schedule check to treat this cycle as a full
                // recalculation.
                if (IsCanceled || hasCanceledOptimization)
                {
                    isStarted = true;
                    lastNeedRecalcule = Cycle;
                    if (!IsCanceled && hasCanceledOptimization) { hasCanceledOptimization = false; }
                }
                // Stops on a small relative shift (shiftMax < 1e-5), a small normalized gradient
                // (bMax < 0.02) or saturated lambda.
                if (shiftMax < e2 || lambda >= lambdaLimit || bMax < e1) { IterationConttinue = false;}
            }
            // The for loop increments once past the last cycle run, so this restores the number of
            // the last executed cycle.
            Cycle--;
            if (pools.ErrorsCount() == 0)
            {
                // CONVERGED is reported only when the last cycle is also the best, is not the
                // starting point, and a shift or gradient criterion held.
                if (bestCycle == Cycle && bestCycle != 0 && (shiftMax < e2 || bMax < e1))
                {
                    pools.TerminalWrite(TerminalLevel, "CONVERGED");
                }
                else if (lambda >= lambdaLimit)
                {
                    // Lambda hit lambdaLimit without a convergence criterion.
                    pools.TerminalWrite(TerminalLevel, "LAMBDA OUT");
                }
                if(hasHighCorrelation)
                {
                    pools.TerminalWrite(TerminalLevel, "VARIABLES WITH HIGH CORRELATION");
                }
            }
            else
            {
                // Each pool error is listed with its line, code, message and object.
                pools.TerminalWrite(TerminalLevel, "PROBLEM FOUND");
                IReadOnlyList<Error> errors = pools.ErrorsRead();
                if (errors.Count > 0)
                {
                    foreach (var i in errors)
                    {
                        pools.TerminalWrite(TerminalLevel + 1, $"Line {i.Line} | {i.Code} | {i.MessageError} | {i.ObjectClass} | {i.MessageObject}");
                    }
                }
            }

            // Relative tolerance for rollback: best 2.0 and final 2.00003 give 1.5e-5, above 1e-5,
            // so the variables are rolled back.
            double minDelta = 0.00001;
            // Rollback also happens on a NaN final Chi2, on errors when the best cycle is not the
            // start, or when no cycle ever had a finite Chi2.
            if (double.IsNaN(Chi2) || (pools.ErrorsCount() > 0 && bestCycle != 0) || double.IsPositiveInfinity(bestChi2) || ((Chi2 - bestChi2) / bestChi2) > minDelta)
            {
                // cycleResult keeps the last run cycle so the message below can tell whether a
                // different cycle was restored.
                int cycleResult = Cycle;
                int startCycle = Cycle;
                bestCycle = Cycle;
                // Despite the name, these are the stored cycle numbers that can be restored.
                int[] varAvailableToBack = eachCycles.Keys.ToArray();
                // The variables restored are those of the cycle-0 entry, which already lost any
                // variables dropped during the run.
                List<int> varFitFromResult = eachCycles[0].ValueVariable.Keys.ToList();
                // Cycles already tried, so each retry picks the next-best untested cycle.
                List<int> varTested = new List<int>();
                do
                {
                    // Errors from the previous attempt are cleared so they do not count against
                    // this one.
                    if (pools.ErrorsCount() > 0) { pools.ErrorsClear(); }

                    // startCycle keeps the previous choice; it is compared below to detect a NaN
                    // result at the same cycle.
                    startCycle = bestCycle;
                    double bestDelta = double.MaxValue;
                    // Picks the untested cycle with the lowest stored Chi2.
                    for (int i = 0; i < varAvailableToBack.Length; i++)
                    {
                        if(eachCycles[varAvailableToBack[i]].Chi2 < bestDelta && !varTested.Contains(varAvailableToBack[i]))
                        {
                            bestCycle = varAvailableToBack[i];
                            bestDelta = eachCycles[varAvailableToBack[i]].Chi2;
                        }
                    }
                    // Once every cycle has been tried, the first key (cycle 0, the starting
                    // values) is forced.
                    if(varTested.Count == varAvailableToBack.Length)
                    {
                        bestCycle = varAvailableToBack[0];
                        bestDelta = eachCycles[varAvailableToBack[0]].Chi2;
                    }
                    else
                        varTested.Add(bestCycle);

                    // When the chosen cycle is unchanged and Chi2 is NaN, yc is recomputed before
                    // the values are moved.
                    if (bestCycle == startCycle && double.IsNaN(Chi2)) { CalculateY(Experimentals, varFit, [], true); }
                    
                    // Moves each variable to its stored value by applying the difference as a
                    // delta; for example, stored 1.25 and current 1.30 give a delta of -0.05.
                    for (int i = 0; i < varFitFromResult.Count; i++)
                    {
                        Variable v = pools.VariablesReadNotThreadSafe(varFitFromResult[i]);
                        double value = v.GetValue();
                        double lastValue = eachCycles[bestCycle].ValueVariable[varFitFromResult[i]];
                        v.UpdateDelta(lastValue - value);
                    }

                    // Full recalculation at the restored values gives the true Chi2 for that
                    // cycle.
                    CalculateY(Experimentals, varFit, [], true);
                    Cycle = bestCycle;
                    // Overwrites that cycle's record with the recomputed Chi2 and values.
                    SaveResult(ref bestChi2, ref bestCycle, Cycle, varFitFromResult, eachCycles);
                    // bestChi2 is lowered only when the recomputed value is smaller by more than
                    // 1e-12; the loop continues while the current Chi2 is above it and cycle 0 has
                    // not been reached.
                    if (bestChi2 > Chi2 && Math.Abs(bestChi2 - Chi2) > 1E-12) { bestChi2 = Chi2; }
                //if resultado <> melhor valor de chi2
                } while (Chi2 > bestChi2 && bestCycle != 0);

                //Fim do processo. Nenhum resultado foi localizado. Forçar o resultado para o valor inicial (cycle 0)
                //retorna os valores iniciais.
                if (bestCycle == 0)
                {
                    // Reaching cycle 0 means no refined cycle beat the starting point.
                    pools.TerminalWrite(TerminalLevel, "DIVERGED");
                    pools.TerminalWrite(TerminalLevel + 1, $"The refinable variables have been returned to the previous values.");
                }
                else if (bestCycle != cycleResult)
                {
                    pools.TerminalWrite(TerminalLevel + 1, $"The refinable variables have been returned to the best cycle results: Cycle {bestCycle} | Chi2 {bestChi2.ToString("F3")}");
                }
                // Publishes the yc of the restored state.
                UpDateYcToExperimental(Experimentals);
            }

            pools.SetIsOptimize(false);
            // Records cycles run, best cycle, best Chi2 and whether the final Chi2 is NaN.
            LastRun = new LastRunInfo(Cycle, bestCycle, bestChi2, double.IsNaN(Chi2));
            // Read by Calcule to decide whether experiments must be fully recalculated before the
            // final statistics.
            needRecalculeFully = lastNeedRecalcule == Cycle;
            return true;
        }
        /// <summary>
        /// One optimization step: builds J and solves for dP, applies the shifts (skipping highly
        /// correlated variables when they are managed), then refines those one at a time. Returns
        /// whether to stop, whether a repair happened (callers then recompute J), whether any high
        /// correlation was found, and the variables dropped from J.
        /// </summary>
        private (bool IsStop, bool IsCanceled, bool HasHighCorrelation, Queue<int> queueVarRemove) ProcessOptimization(List<ICalculeYc> Experimentals, List<int> varFit, bool isFullRecalcule, bool isFirstCycle, bool recalculeJ = true)
        {
            // The convergence maxima are per step, so they start at zero here.
            shiftMax = 0;
            rDeltaMax = 0;
            rEsdMax = 0;
            bMax = 0;

            (bool isStop, int[] varWithHighCorrelation, Queue<int> queueVarRemove) = OptimizationCalculeDeltaVariables(Experimentals, varFit, isFullRecalcule, isFirstCycle, recalculeJ);

            // A failure while building or solving stops the cycle before any variable changes.
            if (isStop)
                return (true, false, varWithHighCorrelation.Length != 0, queueVarRemove);
            // Cancellation is checked again before the shifts are applied.
            if (pools.IsCancel) { return (true, false, varWithHighCorrelation.Length != 0, queueVarRemove); }

            (isStop, bool Canceled) = OptimizationCalculeWithNewVariables(Experimentals, varFit, varWithHighCorrelation, isFullRecalcule, 0);

            // A failure while applying shifts stops the cycle and reports the repair state.
            if (isStop)
                return (true, Canceled, varWithHighCorrelation.Length != 0, queueVarRemove);
            if (pools.IsCancel) { return (true, Canceled, varWithHighCorrelation.Length != 0, queueVarRemove); }

            #region manage variables with high correlation
            // Correlated variables were skipped in the joint update; here each is solved on its
            // own.
            if (isManageHighCorrelation && varWithHighCorrelation.Length != 0)
            {
                pools.TerminalWrite(TerminalLevel + 2, "Managing variables with high correlation...");

                //Calcula um por um com as correlações altas
                (bool Contine, bool needBack) = OptimizationVariablesOneByOne(Experimentals, varFit, varWithHighCorrelation);

                // The first returned value is the stop flag; the second marks a repair and forces
                // a J recalculation in the caller.
                isStop = Contine;
                if (needBack && !Canceled) { Canceled = true; }
                if (isStop)
                    return (true, Canceled, varWithHighCorrelation.Length != 0, queueVarRemove);
                
                pools.TerminalWrite(TerminalLevel + 2, "Done");
            }
            #endregion
            // The step completed; the repair and correlation flags are still reported.
            return (false, Canceled, varWithHighCorrelation.Length != 0, queueVarRemove);
        }
        #region Calcula matriz Jacobiana
        /// <summary>
        /// Calcula a matriz delta para otimização
        /// </summary>
        /// <param name="Experimentals"></param>
        /// <param name="varFit"></param>
        /// <param name="isFullRecalcule"></param>
        /// <param name="isFirstCycle"></param>
        /// <param name="recalculeJ">Caso seja false, quer dizer que J foi recalculado durante o processo de otimização por linhas em alguma etapa</param>
        /// <returns></returns>
        private (bool IsStop, int[] varWithHighCorrelation, Queue<int> queueVarRemove) OptimizationCalculeDeltaVariables(List<ICalculeYc> Experimentals, List<int> varFit, bool isFullRecalcule, bool isFirstCycle, bool recalculeJ)
        {
            // Filled by CalculeJ with variables whose derivatives failed; the caller strips them
            // from stored cycles.
            Queue<int> queueVarRemove = new Queue<int>();
            #region calcule J
            // With recalculeJ false, J is kept and hasJChanged stays false, so
            // NonLinearLeastSquares reuses A and b and only the new lambda changes the solution.
            if(recalculeJ)
            {
                TimeSpan t = PelreniaStatic.SW.Elapsed;
                // CalculeJ returns false when no variable is left to fit or on cancellation.
                if (CalculeJ(Experimentals, varFit, queueVarRemove, isFullRecalcule, isFirstCycle) == false)
                {
                    return (true, [], queueVarRemove);
                }

                // Timing lines are written only with detailed terminal output.
                if (pools.TerminalDetail)
                    pools.TerminalWrite(TerminalLevel + 2, String.Format("Calculando a matriz Jacobiana [{0}ms]", (PelreniaStatic.SW.Elapsed - t).TotalMilliseconds.ToString("F0")));
                if (pools.IsCancel)
                {
                    return (true, [], queueVarRemove);
                }
            }
            #endregion
            TimeSpan t1 = PelreniaStatic.SW.Elapsed;
            // Sets dP, AInv and AInvNor from J, w, y, yc and lambda.
            NonLinearLeastSquares();
            if (pools.IsCancel)
            {
                return (true, [], queueVarRemove);
            }
            else if (pools.TerminalDetail)
                pools.TerminalWrite(TerminalLevel + 2, String.Format("Calculando a matriz delta da otimização [{0}ms]", (PelreniaStatic.SW.Elapsed - t1).TotalMilliseconds.ToString("F0")));

            // Returns the pool indices of every variable in a pair whose correlation exceeds the
            // limit.
            int[] varWithHighCorrelation = VerifyCorrelation(varFit);
            if (pools.IsCancel)
            {
                return (true, varWithHighCorrelation, queueVarRemove);
            }
            return (false, varWithHighCorrelation, queueVarRemove);
        }
        /// <summary>
        /// Applies dP, repairs variables that break the calculation (which also recomputes yc and
        /// ssr), sets ESDs and updates the convergence maxima. The second returned value is true
        /// when any variable had to be restored or damped.
        /// </summary>
        private (bool IsStop, bool Canceled) OptimizationCalculeWithNewVariables(List<ICalculeYc> Experimentals, List<int> varFit, int[] varToJump, bool isFullRecalcule, int localTerminalLevel)
        {
            #region Atualiza variáveis
            #region update delta variables
            // UpdateVariables fails only on asynchronous cancellation; the statistics are marked
            // NaN so the cycle cannot look successful.
            if (UpdateVariables(Experimentals, varFit, varToJump) == false)
            {
                Chi2 = double.NaN;
                Rwp = double.NaN;
                ssr = double.NaN;
                return (true, false);
            }
            #endregion
            #region Verify parameters
            (bool Contine, bool needBack, bool IsStop) verifyParams = VerifyVariablesWithProblems(Experimentals, varFit, varToJump, isFullRecalcule, localTerminalLevel);
            // The first tuple value reports that problem variables were found; it is passed up as
            // the repair flag.
            bool Contine = verifyParams.Contine;
            bool isStop = verifyParams.IsStop;
            
            // ESDs use the Chi2 of the yc recomputed during repair.
            CalculeESDVariablesFit(varFit, varToJump);
            // Asynchronous cancellation returns immediately, without setting the statistics to
            // NaN.
            if (pools.IsCancelAsync)
            {
                return (true, Contine);
            }
            else if (isStop)
            {
                Chi2 = double.NaN;
                Rwp = double.NaN;
                ssr = double.NaN;
                return (true, Contine);
            }
            else if (pools.IsCancel) { return (true, Contine); }
            #endregion

            //Yc was calculated with the new variables in VerifyVariablesWithProblems

            #region shift, rDelta, rESD and bMax
            CalculeConvergencyFactors(varFit, varToJump);
            // Convergence maxima are only updated after a complete, uncancelled application.
            if (pools.IsCancel) { return (true, Contine); }
            
            #endregion
            #endregion
            // The step succeeded; the second value still carries the repair flag.
            return (false, Contine);
        }
        /// <summary>
        /// Solves each listed variable alone as a 1×1 system, writes its row of J and its dP and b
        /// entries into the full-size matrices, and undoes a variable's shift when it raises ssr.
        /// Returns (stop, any repair).
        /// </summary>
        private (bool Contine, bool needEnter) OptimizationVariablesOneByOne(List<ICalculeYc> Experimentals, List<int> varFit, int[] varIndexToOptimize)
        {
            // An empty list reports stop; ProcessOptimization only calls this with a non-empty
            // list.
            if(varIndexToOptimize.Length == 0)
                return (true, false);

            // Keeps references to the full-size matrices. The single-variable solves assign new J,
            // A, b, dP and AInv objects, so these references preserve the full system for
            // restoring afterwards.
            double[][] jBackup = J;
            Matrix<double> dPBackup = dP;
            Matrix<double> ABackup = A;
            Matrix<double> AInvBackup = AInv;
            Matrix<double> AInvNorBackup = AInvNor;
            Matrix<double> bBackup = b;
            // The ssr after the joint update is the reference each single-variable result must not
            // exceed.
            double bestSsr = ssr;
            
            bool needEnter = false;
            bool isChanged = false;

            // Each variable is solved with a full recalculation and a freshly computed derivative.
            for (int i = 0; i < varIndexToOptimize.Length; i++)
            {
                bool Contine;
                bool Canceled;

                (Contine, _, _) = OptimizationCalculeDeltaVariables(Experimentals, [varIndexToOptimize[i]], true, false, true);
                // The first value is the stop flag from the single-variable solve.
                if (Contine) { return (true, false); }
                if (pools.IsCancel) { return (true, false); }

                // Row of this variable in the full system.
                int index = varFit.IndexOf(varIndexToOptimize[i]);
                // Copies the fresh single-variable derivative row into the full Jacobian.
                for (int lin = 0; lin < jBackup[index].Length; lin++)
                    jBackup[index][lin] = J[0][lin];
                // The single-variable shift and gradient replace the joint ones for this row.
                dPBackup[index, 0] = dP[0, 0];
                bBackup[index, 0] = b[0, 0];

                (Contine, Canceled) = OptimizationCalculeWithNewVariables(Experimentals, [varIndexToOptimize[i]], [], true, 1);
                // If the solve did not stop but ssr rose above the joint result, the variable is
                // restored and its shift and gradient are zeroed in both the 1×1 and full
                // matrices. Rerunning with a zero shift then recomputes yc at the restored value.
                if(!Contine && ssr > bestSsr)
                {
                    // The restored variable is the one being solved in this pass.
                    Variable v = pools.VariablesReadNotThreadSafe(varIndexToOptimize[i]);
                    v.RestoreOldValue();
                    // Zeroing in both copies keeps the full system consistent with the undone
                    // shift.
                    dP[0, 0] = 0;
                    dPBackup[index, 0] = 0;
                    AInv[0, 0] = 0;
                    b[0, 0] = 0;
                    bBackup[index, 0] = 0;
                    (Contine, _) = OptimizationCalculeWithNewVariables(Experimentals, [varIndexToOptimize[i]], [], true, 1);
                    // Reports which variable was returned to its previous value.
                    pools.TerminalWrite(TerminalLevel + 3, $"{v.ToStringWithValueLine()} restored to previous value due to increase of ssr after individual optimization");
                }
                if(Contine && !needEnter) { needEnter = true; }
                // Any repair is reported so the caller recomputes J next time.
                if (Canceled && !isChanged) { isChanged = true; }
                if (pools.IsCancel) { return (true, isChanged); }
            }

            // Restores the full-size system saved at the start.
            J = jBackup;
            A = ABackup;
            AInv = AInvBackup;
            AInvNor = AInvNorBackup;
            b = bBackup;
            dP = dPBackup;

            // The maxima are not reset here, so values reached during the single-variable passes
            // also stay included.
            CalculeConvergencyFactors(varFit, []);

            // Completed without stopping; returns the repair flag.
            return (false, isChanged);
        }

        /// <summary>
        /// Correlation is r_ij = AInv_ij / (sqrt(AInv_ii)·sqrt(AInv_jj)), computed on the upper
        /// triangle. For example, AInv_00 = 4, AInv_11 = 1 and AInv_01 = 1.99 give 0.995, above the
        /// default 0.99, so the pair is flagged.
        /// </summary>
        private int[] VerifyCorrelation(List<int> varFit)
        {
            TimeSpan tStart = PelreniaStatic.SW.Elapsed;
            // Only the upper triangle of r is filled.
            Matrix<double> r = Matrix<double>.Build.Dense(varFit.Count, varFit.Count);
            List<(int Row, int Col)> varWithCorrelation = new List<(int Row, int Col)>();
            // Rows and columns follow varFit order, the same order as AInv.
            for (int row = 0; row < AInv.RowCount; row++)
            {
                Variable varRow = pools.VariablesReadNotThreadSafe(varFit[row]);
                for (int col = row; col < AInv.ColumnCount; col++)
                {
                    Variable varCol = pools.VariablesReadNotThreadSafe(varFit[col]);
                    r[row,col] = AInv[row, col] / (Math.Sqrt(AInv[row, row]) * Math.Sqrt(AInv[col, col]));
                    // The diagonal is always 1 and is skipped; the comparison is strict, so a
                    // value equal to the limit is not flagged.
                    if (col != row && Math.Abs(r[row, col]) > dHighCorrelationLimit)
                    {
                        bool index = false;
                        for (int j = 0; j < varWithCorrelation.Count; j++)
                        {
                            if ((varWithCorrelation[j].Row == row && varWithCorrelation[j].Row == col) ||
                                (varWithCorrelation[j].Row == col && varWithCorrelation[j].Row == row))
                            {
                                index = true;
                                break;
                            }

                        }
                        if (!index)
                        {
                            // The pair is recorded and announced with both variables' values and
                            // lines.
                            varWithCorrelation.Add((row, col));
                            string varRowIdentifier;
                            // Implicit variables have no identifier to print.
                            if (varRow.IsImplicit) { varRowIdentifier = "implicit"; }
                            else { varRowIdentifier = varRow.Identifier; }

                            string varColIdentifier;
                            if (varCol.IsImplicit) { varColIdentifier = "implicit"; }
                            else { varColIdentifier = varCol.Identifier; }
                            pools.TerminalWrite(TerminalLevel + 1, String.Format("HIGH CORRELATION ({6}): \"{0}\" (={1} | line {2}) and \"{3}\" (={4} | line {5})", varRowIdentifier, varRow.GetValue().ToString("G5"), varRow.Line, varColIdentifier, varCol.GetValue().ToString("G5"), varCol.Line, r[row, col].ToString("F5")));
                        }
                    }
                }
            }
            if (pools.TerminalDetail)
                pools.TerminalWrite(TerminalLevel + 2, String.Format("Calculando a matriz de covariâncias [{0}ms]", ((PelreniaStatic.SW.Elapsed - tStart).TotalMilliseconds.ToString("F0"))));

            // Turns row/column pairs into distinct pool indices, in order of first appearance.
            List<int> varHighCovariance = new List<int>();
            for (int i = 0; i < varWithCorrelation.Count; i++)
            {
                if (!varHighCovariance.Contains(varFit[varWithCorrelation[i].Row]))
                    varHighCovariance.Add(varFit[varWithCorrelation[i].Row]);
                if (!varHighCovariance.Contains(varFit[varWithCorrelation[i].Col]))
                    varHighCovariance.Add(varFit[varWithCorrelation[i].Col]);
            }
            return varHighCovariance.ToArray();
        }
        /// <summary>
        /// Adds dP[i] to the i-th fit variable, skipping variables in varToJump only while high
        /// correlation is managed. Dependent variables are recomputed once at the end.
        /// </summary>
        private bool UpdateVariables(List<ICalculeYc> Experimentals, List<int> varFit, int[] varToJump)
        {
            TimeSpan t = PelreniaStatic.SW.Elapsed;
            for (int i = 0; i < varFit.Count; i++)
            {
                if (pools.IsCancelAsync) { return false; }
                // The dP row index matches varFit, so the skip test must not change i.
                if (!isManageHighCorrelation || !varToJump.Contains(varFit[i]))
                {
                    double newValue = 0;
                    newValue = dP[i, 0];
                    // A fresh shift replaces any per-variable damping left from the previous
                    // repair.
                    if (NumbersMethods.IsNotNaN(pools.VariablesReadNotThreadSafe(varFit[i]).Lambda))
                        pools.VariablesReadNotThreadSafe(varFit[i]).Lambda = double.NaN;
                    pools.VariablesReadNotThreadSafe(varFit[i]).UpdateDelta(newValue);
                }
            }
            // Every dependent value is refreshed after all deltas are applied.
            pools.CalculeAllVariables();
            if (pools.TerminalDetail)
                pools.TerminalWrite(TerminalLevel + 2, String.Format("Atualizando as variáveis após otimização [{0}ms]", (PelreniaStatic.SW.Elapsed - t).TotalMilliseconds.ToString("F0")));
            return true;
        }
        /// <summary>
        /// Works in three stages. First it restores variables flagged by FindVariablesProblem. Then
        /// it recomputes yc, retrying while newly restored problem variables change the outcome.
        /// Last, a damping loop retries each problem variable's shift divided by baseDamping^Lambda
        /// and keeps the ones that lower ssr. Returns (problems found, last-pass problem state,
        /// false); callers treat the first value as a repair.
        /// </summary>
        private (bool Contine, bool needEnter, bool IsStop) VerifyVariablesWithProblems(List<ICalculeYc> Experimentals, List<int> varFit, int[] varToJump, bool isFullRecalcule, int localTerminalLevel)
        {
            TimeSpan t = PelreniaStatic.SW.Elapsed;
            bool Contine = false;
            bool needEnter = false;
            // Restores out-of-limit, problem and NaN variables before any recomputation.
            IList<int> varErrorsKey = FindVariablesProblem(Experimentals);
            //variáveis que tiveram erro durante a atualização ou recalculo das variáveis
            foreach (int key in varErrorsKey)
            {
                // A null pool entry is skipped.
                Variable? v = pools.VariablesReadNotThreadSafe(key);
                v?.RestoreOldValue();
            }
                
            //variáveis que tiveram erro durante a atualização do database
            List<int> varErrorsBackFromNaN = new List<int>();
            // Allows a retry only while each failed attempt finds a different set of unrestorable
            // problem variables, which prevents an endless loop.
            bool firtRun = true;
            // Dependent values must reflect the restored variables before yc is recomputed.
            pools.CalculeAllVariables();
            // A first success ends the loop at once; afterwards the loop continues only while
            // firtRun was set true again.
            while (!(CalculateY(Experimentals, varFit, varToJump, isFullRecalcule)) && firtRun)
            {
                firtRun = false;
                if (pools.IsCancelAsync) { return (false, true, false); }
                //Problema no recalculo das variáveis. Já deve ter sido verificado no FindVariablesProblem, então eleas não existem mais no pools.VariablesProblemRead()
                if (pools.VariablesProblemCount() > 0)
                {
                    var varsError = pools.VariablesProblemRead();
                    // firtRun becomes true only if the problem set differs from the variables that
                    // could not be restored last time.
                    firtRun = !varsError.Select(x => x.IndexPoolVar).IsAllEqual(varErrorsBackFromNaN);
                    varErrorsBackFromNaN.Clear();
                    for (int i = 0; i < varsError.Count; i++)
                    {
                        Variable v = pools.VariablesReadNotThreadSafe(varsError[i].IndexPoolVar);
                        if (!varErrorsKey.Contains(v.IndexPoolVar))
                            varErrorsKey.Add(v.IndexPoolVar);
                        // Variables without a stored old value are kept for comparison on the next
                        // attempt.
                        if (v.CanRstoreOldValue)
                            v.RestoreOldValue();
                        else
                            varErrorsBackFromNaN.Add(v.IndexPoolVar);
                    }
                    // Recomputes dependents after the restores and clears the pending problem
                    // state.
                    pools.CalculeAllVariables();
                    if (pools.isCancelOptimiation)
                        pools.CancelOptimizationWrite();
                    pools.VariablesProblemClear();
                }
                else
                {
                    // A failure with no problem variable to blame ends the whole check.
                    return (false, true, false);
                }
            }

            // Errors raised by nodes that no variable is linked to can only be reported, not
            // repaired.
            IReadOnlyList<(IEnumerable<Node> nodes, string message, byte code)>? errorsWithoutVariables = pools.NodesProblemWithoutVariablesRead();
            if (errorsWithoutVariables is not null && errorsWithoutVariables.Count > 0)
            {
                foreach (var error in errorsWithoutVariables)
                {
                    string errString = string.Empty;
                    foreach (Node err in error.nodes)
                    {
                        // Each node line gets the terminal indentation, the variable's description
                        // or the node's line and value, and the message; the last line has no
                        // trailing newline.
                        errString += $"{new String('\t', TerminalLevel + 2 + localTerminalLevel)}{(err is Variable v ? v.ToStringWithValueLine() : $"line {err.Line} value {err.GetValue():G3}")}: {error.message}{(err == error.nodes.Last() ? String.Empty : Environment.NewLine)}";
                    }
                    pools.TerminalWrite(TerminalLevel + 1 + localTerminalLevel, $"INDIRECT ERROR. The following decimal parameters may be indirectly associated with problems. Consider changing them manually: ");
                    pools.TerminalWrite(0, errString);
                }
            }
            // Cleared so the same indirect errors are not reported again.
            pools.NodesProblemWithoutVariablesClear();

            //Verifica se existe variáveis com lamda, ou seja que está causando efeito inverso (aumentando o ssr) e reduz o valor em detalhes decrescente

            double ssrLocal = ssr;
            // keepDamping keeps the loop going while problem variables remain and a pass still
            // changes some value.
            bool keepDamping = true;
            bool isFirstPass = true;
            List<string>? errorsMessages = null;
            bool hasDamping = false;
            // Each entry holds a variable, the ssr seen with its damped shift alone, and that
            // shift.
            List<(int varIndex, double localSsr, double delta)> varsToDampingList = new List<(int varIndex, double localSsr, double delta)>();
            int count = 0;
            double dampingLambda = 0;
            // Each pass first applies the pending damped trials, then damps the remaining problem
            // variables one step further.
            while (keepDamping)
            {
                if (pools.IsCancelAsync) { return (false, false, true); }
                Contine = false;
                keepDamping = false;
                // After the first pass the problem set is rebuilt from the current state.
                if (!isFirstPass) { varErrorsKey = FindVariablesProblem(Experimentals); }

                if (varsToDampingList.Count > 0)
                {
                    for (int j = 0; j < varsToDampingList.Count; j++)
                    {
                        (int varIndex, double localSsr, double delta) = varsToDampingList[j];
                        // Trials whose own ssr exceeded the baseline go back to the problem list
                        // for stronger damping.
                        if (localSsr != 0 && localSsr > ssrLocal)
                        {
                            if (!varErrorsKey.Contains(varIndex)) { varErrorsKey.Add(varIndex); }
                            varsToDampingList.RemoveAt(j);
                            j--;
                        }
                    }
                    // Trials are applied in order of lowest trial ssr. Each accepted one lowers
                    // ssrLocal, so later trials must beat a tighter baseline.
                    List<(int varIndex, double localSsr, double delta)> sortList = varsToDampingList.OrderBy(x => x.localSsr).ToList();
                    for (int startVar = 0; startVar < sortList.Count; startVar++)
                    {
                        (int varIndex, double _, double delta) = sortList[startVar];
                        Variable v = pools.VariablesReadNotThreadSafe(varIndex);
                        // Applies the stored damped shift.
                        v.UpdateDelta(delta);
                        // A failed calculation undoes the shift and sends the variable back for
                        // more damping.
                        if (!CalculateY(Experimentals, varFit, varToJump, isFullRecalcule))
                        {
                            if (pools.isCancelOptimiation) { pools.CancelOptimizationWrite(); }
                            pools.VariablesProblemClear();
                            v.RestoreOldValue();
                            pools.CalculeAllVariablesThatDependOf(v.IndexPoolVar);
                            if (!varErrorsKey.Contains(varIndex))
                                varErrorsKey.Add(varIndex);
                        }
                        else
                        {
                            // Accepted only if ssr did not rise above the current baseline.
                            if (ssr > ssrLocal)
                            {
                                if (!varErrorsKey.Contains(varIndex))
                                    varErrorsKey.Add(varIndex);
                            }
                            else
                            {
                                // Accepted trials leave the list and become the new baseline.
                                varsToDampingList.RemoveAt(varsToDampingList.FindIndex(x => x.varIndex == varIndex));
                                ssrLocal = ssr;
                            }
                        }
                    }
                }
                // needRestoreLockConfirmation stays true only if no variable value changed by more
                // than 1e-12 in this pass.
                bool needRestoreLockConfirmation = true;
                // needIncreaseDamping stays true only if every variable's damping reached
                // infinity. Either flag ends the loop and raises the global lambda instead.
                bool needIncreaseDamping = true;

                // Some variables still cause problems, so another damping pass is needed.
                if (varErrorsKey.Count > 0)
                {
                    keepDamping = true;

                    if (!Contine) { Contine = true; }
                    if (!needEnter) { needEnter = true; }
                    t = PelreniaStatic.SW.Elapsed;
                    if (isFirstPass)
                    {
                        pools.TerminalWrite(TerminalLevel + 1 + localTerminalLevel, "There were problems updating the variables:");
                    }

                    // count keeps the first-pass number of problem variables for the final
                    // message.
                    if (isFirstPass)
                        count = varErrorsKey.Count;

                    for (int i = 0; i < varErrorsKey.Count; i++)
                    {
                        if (pools.IsCancelAsync) { return (false, false, true); }
                        Variable v = pools.VariablesReadNotThreadSafe(varErrorsKey[i]);

                        // Only fitted variables outside the managed-correlation skip set are
                        // damped.
                        if (!isManageHighCorrelation || !varToJump.Contains(v.IndexPoolVar))
                        {
                            if (v.IsFit)
                            {
                                if (isFirstPass)
                                {
                                    // Error messages are printed once per distinct text, and only
                                    // on the first pass.
                                    string? messageError = v.GetErrorOptimizing()?.ErrorToString();
                                    if (!string.IsNullOrWhiteSpace(messageError))
                                    {
                                        bool existsEqualError = false;
                                        // The list of printed messages is created on first use.
                                        errorsMessages ??= new List<string>();
                                        for (int j = 0; j < errorsMessages.Count; j++)
                                        {
                                            if (errorsMessages[j] == messageError)
                                                existsEqualError = true;
                                        }
                                        if (!existsEqualError)
                                        {
                                            errorsMessages.Add(messageError);
                                            pools.TerminalWrite(TerminalLevel + 2 + localTerminalLevel, messageError);
                                        }
                                    }
                                    else
                                    {
                                        pools.TerminalWrite(TerminalLevel + 2 + localTerminalLevel, $"The {v.ToStringWithValueLine()} caused an error during calculation.");
                                    }
                                    v.ClearErrorMessageOptimize();
                                }

                                // Damping ladder: NaN or 0 becomes 1, then it grows by one each
                                // pass up to DampingLimit (8), then becomes infinite, which zeros
                                // the shift. For example, dP = 0.5 with Lambda 2 gives 0.5/10² =
                                // 0.005.
                                if (double.IsNaN(v.Lambda) || v.Lambda == 0)
                                {
                                    v.Lambda = 1;
                                }
                                //aumenta a lambda apenas caso a variável não seja confirmada que deva ser "bloqueada" na otimização
                                else if (v.Lambda < DampingLimit)
                                {
                                    v.Lambda++;
                                }
                                else
                                {
                                    v.Lambda = double.PositiveInfinity;
                                }

                                if (v.Lambda > dampingLambda)
                                {
                                    dampingLambda = NumbersMethods.IsPositiveInfinity(v.Lambda) ? DampingLimit : v.Lambda;
                                }

                                // Flags this variable's derivative to be recomputed fully, even by
                                // the incremental Jacobian.
                                if (!v.JFullyRecalcule) { v.JFullyRecalcule = true; }

                                #region capture old value to return if this variable does not solve de problem
                                // Skips variables outside the current system, such as during
                                // single-variable solves where dP has one row.
                                int lm = varFit.IndexOf(v.IndexPoolVar);
                                if (lm >= 0 && lm < dP.RowCount)
                                {
                                    //foi feito assim para que delta não tenha valor NaN ou Inf, pois ao dividir dP[lm, 0] / Math.Pow(Damping, v.Lambda)
                                    double localValue = v.GetValue();
                                    // An infinite Lambda uses a zero shift rather than dividing by
                                    // an infinite power.
                                    if (v.Lambda == double.PositiveInfinity)
                                        v.UpdateDelta(0);
                                    else
                                        v.UpdateDelta(dP[lm, 0] / Math.Pow(baseDamping, v.Lambda));

                                    // Dependents must follow the trial value before yc is
                                    // recomputed.
                                    pools.CalculeAllVariablesThatDependOf(v.IndexPoolVar);
                                    if (needIncreaseDamping && v.Lambda != double.PositiveInfinity) { needIncreaseDamping = false; }
                                    double valueChanged = v.GetValue();
                                    // Any real change of value means the pass still had an effect.
                                    if (needRestoreLockConfirmation && Math.Abs(localValue - valueChanged) > 1E-12) { needRestoreLockConfirmation = false; }
                                    // A zero shift keeps the current yc, so no recalculation is
                                    // needed.
                                    if (v.Delta != 0)
                                    {
                                        // On failure the trial is undone and not recorded, so the
                                        // variable stays in the problem set.
                                        if (CalculateY(Experimentals, varFit, varToJump, isFullRecalcule) == false || pools.VariablesProblemCount() > 0)
                                        {
                                            if (pools.isCancelOptimiation) { pools.CancelOptimizationWrite(); }
                                            pools.VariablesProblemClear();
                                            v.RestoreOldValue();
                                            pools.CalculeAllVariablesThatDependOf(v.IndexPoolVar);
                                            continue;
                                        }
                                    }
                                    // The trial's ssr and shift are recorded, then the variable is
                                    // restored. Each trial starts from the same values and they
                                    // are combined later in sorted order.
                                    varsToDampingList.Add((v.IndexPoolVar, ssr, v.Delta));
                                    v.RestoreOldValue();
                                    pools.CalculeAllVariablesThatDependOf(v.IndexPoolVar);
                                }
                                #endregion
                            }
                        }
                    }
                    // Global lambda rises: below 0.1 it jumps to 0.1, otherwise it is multiplied
                    // by 10 up to 1e10; for example, 0.5 becomes 5.
                    if (needIncreaseDamping || needRestoreLockConfirmation)
                    {
                        // lambdaDefault·ni is 0.1.
                        if (lambda < lambdaDefault * ni)
                        {
                            lambda = lambdaDefault * ni;
                        }
                        else
                        {
                            // Capped so the convergence test can detect saturation.
                            lambda *= ni;
                            if (lambda > lambdaLimit)
                            {
                                lambda = lambdaLimit;
                            }
                        }
                        hasDamping = true;
                        // Damping ends, and the remaining variables are listed as restored.
                        keepDamping = false;
                        if (varErrorsKey.Count > 0)
                        {
                            pools.TerminalWrite(TerminalLevel + 2 + localTerminalLevel, "The variables below couldn't be damped. Its value was returned to its previous value");
                            for (int i = 0; i < varErrorsKey.Count; i++)
                            {
                                pools.TerminalWrite(TerminalLevel + 3 + localTerminalLevel, pools.VariablesRead(varErrorsKey[i]).ToStringWithValueLine());
                            }
                        }
                    }
                    // The problem state is cleared for the next pass.
                    pools.VariablesProblemClear();
                    if (pools.isCancelOptimiation) { pools.CancelOptimizationWrite(); }
                }
                else if (pools.isCancelOptimiation && !pools.IsCancelAsync)
                {
                    
                    // The optimization was cancelled but no variable was to blame, so every fitted
                    // variable is restored.
                    pools.TerminalWrite(TerminalLevel + 2 + localTerminalLevel, $"An error was encountered while updating the fitted variables. However, no variable was directly associated with the error. All variables returned to their previous values");
                    //Retorna todos os valores ao estado anterior já que não foi localizada uma variável com problema
                    for (int i = 0; i < varFit.Count; i++)
                    {
                        // Restores all fitted variables, not only the skipped ones.
                        pools.VariablesReadNotThreadSafe(varFit[i]).RestoreOldValue();
                    }
                    pools.CalculeAllVariables();
                    pools.CancelOptimizationWrite();
                    Contine = true;
                }
                // Later passes rebuild the problem set and stop printing first-pass messages.
                isFirstPass = false;
            }
            // Final scan of the state the damping left behind.
            varErrorsKey = FindVariablesProblem(Experimentals);


            // Trials whose recorded ssr is above the final ssr are reported as not damped.
            List<(int varIndex, double localSsr, double delta)> varToKeep = varsToDampingList.Where(x => x.localSsr > ssr).ToList();
            if(varToKeep.Count > 0)
            {
                // The count comparison tells whether some other problem variables were damped
                // successfully.
                bool needShowStabilizing = count > varToKeep.Count;
                pools.TerminalWrite(TerminalLevel + 2 + localTerminalLevel, "The variables below cound not be damped and were restored to their previous value(s)." + (needShowStabilizing ? " The other variable(s) was(were) successfully damped." : string.Empty) +  $" [{TimeSpan.FromTicks((PelreniaStatic.SW.Elapsed - t).Ticks).TotalMilliseconds:F0}ms]");
                for (int i = 0; i < varToKeep.Count; i++)
                {
                    int varIndex = varToKeep[i].varIndex;
                    Variable v = pools.VariablesReadNotThreadSafe(varIndex);
                    pools.TerminalWrite(TerminalLevel + 3 + localTerminalLevel, v.ToStringWithValueLine());
                }
            }
            else if (varErrorsKey.Count == 0 & needEnter && !hasDamping)
            {
                // Reported only when problems were found, none remain and the global lambda did
                // not have to rise.
                pools.TerminalWrite(TerminalLevel + 2 + localTerminalLevel, $"The problematic variables were successfully damped. [{TimeSpan.FromTicks((PelreniaStatic.SW.Elapsed - t).Ticks).TotalMilliseconds:F0}ms]");
            }
            // The first value tells callers a repair happened.
            return (needEnter, Contine, false);
        }
        /// <summary>
        /// Encontra as variáveis que aparentemente estão causando avisos ou erros no cálculo
        /// </summary>
        /// <returns>Retorna o indice na lista de "pools.Variables" da variável que está causando o problema</returns>
        private IList<int> FindVariablesProblem(List<ICalculeYc> Experimentals)
        {
            // Returns pool indices of fitted variables to blame and restores them. Out-of-limit
            // variables are handled first: a fit variable restores itself, otherwise the fit
            // variables it depends on are restored. Variables already in the pool's problem list
            // come next. Last, nodes and experiments are re-evaluated to detect NaN variables. The
            // problem list is empty on return.
            List<int> varErrorsKey = new List<int>();

            // Clears any pending optimization-cancel state before the scan.
            if (pools.isCancelOptimiation) { pools.CancelOptimizationWrite(); }

            for (int i = 0; i < pools.VariablesCount(); i++)
            {
                if (pools.IsCancelAsync) { return varErrorsKey; }
                Variable? v = pools.VariablesRead(pools.VariableKeys[i]);
                if (v is not null && v.IsOutOfLimits)
                {
                    // A fit variable out of its limits is restored directly.
                    if (v.IsFit)
                    {
                        if (!varErrorsKey.Contains(v.IndexPoolVar))
                            varErrorsKey.Add(v.IndexPoolVar);

                        v.RestoreOldValue();
                        pools.CalculeAllVariablesThatDependOf(v.IndexPoolVar);
                    }
                    else
                    {
                        // A derived variable cannot be restored itself, so the fit variables it
                        // depends on are restored instead.
                        IReadOnlyList<Variable> variablesToReset = v.GetVariablesFitDependence();
                        foreach (Variable? variable in variablesToReset)
                        {
                            if (!varErrorsKey.Contains(variable.IndexPoolVar))
                                varErrorsKey.Add(variable.IndexPoolVar);
                            variable.RestoreOldValue();
                        }
                        foreach (Variable? variable in variablesToReset)
                        {
                            pools.CalculeAllVariablesThatDependOf(variable.IndexPoolVar);
                        }
                    }
                    // Handled here, so removed from the problem list to avoid restoring it twice.
                    if (pools.VariablesProblemContain(v.IndexPoolVar))
                        pools.VariablesProblemRemove(v);
                }
            }

            // Restores every listed problem variable first.
            for (int i = 0; i < pools.VariablesProblemCount(); i++)
            {
                if (pools.IsCancelAsync) { return varErrorsKey; }
                Variable? v = pools.VariablesRead(pools.VariablesProblemRead(i).IndexPoolVar);
                if (v is not null)
                {
                    if (!varErrorsKey.Contains(v.IndexPoolVar))
                        varErrorsKey.Add(v.IndexPoolVar);
                    v.RestoreOldValue();
                }
            }

            // Dependents are recomputed in a separate pass, so each recomputation sees all
            // restored values.
            for (int i = 0; i < pools.VariablesProblemCount(); i++)
            {
                if (pools.IsCancelAsync) { return varErrorsKey; }
                pools.CalculeAllVariablesThatDependOf(pools.VariablesProblemRead(i).IndexPoolVar);
            }

            if (pools.isCancelOptimiation) { pools.CancelOptimizationWrite(); }
            // Cleared before the re-evaluation below, so only new problems are collected.
            pools.VariablesProblemClear();

            //Terminar de calcular o que falta para identificar know problems
            for (int i = 0; i < pools.VariablesCount(); i++)
            {
                if (pools.IsCancelAsync) { return varErrorsKey; }
                Variable? v = pools.VariablesRead(pools.VariableKeys[i]);
                // Only non-fit variables are re-evaluated.
                if (v is not null && !v.IsFit) { v.PreCalculeNode(); }
            }

            //Verifica se existem variáveis NaN
            int errorsBeforeCalculeVariables = pools.ErrorsCount();
            // Experiments are re-prepared in a node-only mode so NaN values surface without
            // computing full patterns.
            pools.OnlyCalculeNode = true;
            for (int i = 0; i < Experimentals.Count; i++)
            {
                Experimentals[i].PreCalculateNode();
                Experimentals[i].PreCalculate();
            }
            pools.OnlyCalculeNode = false;
            int errorsAfterCalculeVariables = pools.ErrorsCount();

            TimeSpan t = PelreniaStatic.SW.Elapsed;
            // The loops below index VariableKeys by VariablesCount, so the two must agree.
            if (pools.VariablesCount() != pools.VariableKeys.Length) { throw new Exception("VariablesCount != Keys.Length"); }
            for (int i = 0; i < pools.VariablesCount(); i++)
            {
                if (pools.IsCancelAsync) { return varErrorsKey; }
                // Null entries are skipped; an access failure is rethrown with the index and key.
                try { if (pools.VariablesIsNull(pools.VariableKeys[i])) { continue; } }
                catch (Exception e) { throw new Exception($"Erro ao acessar VariablesIsNull i={i} key={pools.VariableKeys[i]}: {e.Message}"); }
                Variable? v = pools.VariablesRead(pools.VariableKeys[i]);
                // Reports each NaN variable that is not internally dependent and not already
                // listed, once.
                if (v is not null && !v.IsInternalDependent && double.IsNaN(v.GetValue()) && !pools.VariablesProblemContain(v))
                {
                    pools.AddErrorNode(TerminalLevel + 1, v.Line, 3210, "Variables", string.Empty, v);
                }
            }
            // Everything the pool now lists as a problem joins the blamed set.
            IReadOnlyList<Variable> varsProblem = pools.VariablesProblemRead();
            for (int i = 0; i < varsProblem.Count; i++)
            {
                if (pools.IsCancelAsync) { return varErrorsKey; }
                if (!varErrorsKey.Contains(varsProblem[i].IndexPoolVar)) { varErrorsKey.Add(varsProblem[i].IndexPoolVar); }
            }
            if (pools.TerminalDetail)
                pools.TerminalWrite(TerminalLevel + 2, String.Format("Verificação das variáveis NaN [{0}ms]", (PelreniaStatic.SW.Elapsed - t).TotalMilliseconds.ToString("F0")));

            if (pools.isCancelOptimiation) { pools.CancelOptimizationWrite(); }
            // Leaves the problem list empty for the caller.
            pools.VariablesProblemClear();
            return varErrorsKey;
        }
        #endregion
        /// <summary>
        /// Recomputes yc, fully or from the Jacobian, then ssr and Chi2. Returns false on
        /// cancellation or a NaN Chi2.
        /// </summary>
        private bool CalculateY(List<ICalculeYc> Experimentals, List<int> varFit, int[] varToJump, bool isFullyRecalcule)
        {
            if (pools.IsCancel) { return false; }
            UpDateYToOptimize(Experimentals, varFit, varToJump, isFullyRecalcule);
            if (pools.IsCancel) { return false; }
            CalculeChi2SSR(y, yc);
            if (pools.IsCancel || double.IsNaN(Chi2)) { return false; }
            return true;
        }
        /// <summary>
        /// ESD is sqrt(AInv_ii·Chi2); for example, 0.0004 and 2.25 give 0.03. Skipped variables
        /// keep their previous ESD.
        /// </summary>
        private void CalculeESDVariablesFit(List<int> varFit, int[] varHighCov)
        {
            // Rows follow varFit, the same order as AInv.
            for (int i = 0; i < varFit.Count; i++)
            {
                if (!isManageHighCorrelation || !varHighCov.Contains(varFit[i]))
                    pools.VariablesReadNotThreadSafe(varFit[i]).SetESD(Math.Sqrt(AInv[i, i] * Chi2));
            }
        }
        /// <summary>
        /// Raises the maxima of |Delta/ESD|, |Delta/value|, |ESD/value| and |b|. An ESD of 0 counts
        /// as 1; for example, Delta 0.003 and ESD 0.03 give a shift of 0.1.
        /// </summary>
        private void CalculeConvergencyFactors(List<int> varFit, int[] varHighCov)
        {
            TimeSpan t = PelreniaStatic.SW.Elapsed;
            for (int i = 0; i < varFit.Count; i++)
            {
                if (!isManageHighCorrelation || !varHighCov.Contains(varFit[i]))
                {
                    Variable v = pools.VariablesReadNotThreadSafe(varFit[i]);
                    // shiftMax is compared with e2 in the convergence test.
                    double s = Math.Abs(v.Delta / (v.ESD != 0 ? v.ESD : 1));
                    if (s > shiftMax)
                    {
                        shiftMax = s;
                    }

                    // rDelta and rEsd are only reported, not tested.
                    double rDelta = Math.Abs(v.Delta / v.GetValue());
                    if (rDelta > rDeltaMax)
                    {
                        rDeltaMax = rDelta;
                    }

                    double rEsd = Math.Abs(v.ESD / v.GetValue());
                    if (rEsd > rEsdMax)
                    {
                        rEsdMax = rEsd;
                    }

                    // b is read in its normalized form.
                    if (Math.Abs(b[i, 0]) > bMax)
                    {
                        bMax = Math.Abs(b[i, 0]);
                    }
                }
            }
            if(pools.TerminalDetail)
                pools.TerminalWrite(TerminalLevel + 2, String.Format("Verificando os fatores de convergência [{0}ms]", (PelreniaStatic.SW.Elapsed - t).TotalMilliseconds.ToString("F0")));
        }
        /// <summary>
        /// Negative sigma (success) relaxes lambda and positive sigma raises it; only Marquardt and
        /// Damping change it.
        /// </summary>
        private void CalculeLambda(double sigma)
        {
            // sigma is ssr minus the previous ssr, so negative means improvement.
            if (sigma < 0)
            {
                if (isMarquardt || isDamping)
                {
                    // Dynamic mode compares the predicted change dssrt with the actual change
                    // sigma.
                    if (isMarquardt && isDynamicLambda && !double.IsNaN(dssrt))
                    {
                        // The ratio is predicted over actual change.
                        double dVar1 = dssrt / sigma;
                        // The ratio is kept between 0.4 and 10.
                        double limit = Math.Clamp(dVar1, 0.4, 10);

                        // The history holds at most the last 10 signs.
                        if (Qu.Count >= 10)
                            Qu.Dequeue();
                        Qu.Enqueue(dVar1 > 1 ? 1 : -1);

                        // A lambda of 0 stays 0 in dynamic mode.
                        if (lambda != 0)
                        {
                            // When the sign sum exceeds 5 (for example 8 of 10 positive gives 6),
                            // lambda is divided by 10.
                            if (Qu.Sum() > 5) { lambda /= ni; }
                            else
                            {
                                // A small ratio scales lambda down; for example, limit 0.6
                                // multiplies it by 0.3.
                                if (limit <= 1)
                                {
                                    lambda *= 0.5 * limit;
                                }
                                else
                                {
                                    // A large ratio scales it up; for example, lambda 0.1 and
                                    // limit 2 give 2·0.6 − 0.5 = 0.7.
                                    lambda = (limit * (lambda + 0.5)) - 0.5;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without dynamic mode, a nonzero lambda is reset to 0.001 after a
                        // success.
                        if (lambda != 0)
                        {
                            lambda = lambdaDefault / ni;
                        }
                        else if (lambda > 1 / lambdaLimit) { lambda /= ni; }
                    }
                }
            }
            else if (isMarquardt || isDamping)
            {
                // Raises lambda: below 0.01 it becomes 0.01, otherwise it is multiplied by 10; for
                // example, 0.001 becomes 0.01 and 0.01 becomes 0.1.
                if (lambda < lambdaDefault)
                {
                    lambda = lambdaDefault;
                }
                else
                {
                    lambda *= ni;
                }

                // Failures also record a sign in the dynamic history.
                if (isDynamicLambda && !NumbersMethods.IsNaN(dssrt))
                {
                    double dVar1 = dssrt / sigma;
                    if (Qu.Count >= 10)
                        Qu.Dequeue();
                    Qu.Enqueue(dVar1 > 1 ? 1 : -1);
                }
            }
        }
        /// <summary>
        /// Restores all fitted variables, raises lambda and solves again until ssr is no longer
        /// above ssrOld or lambda reaches lambdaLimit. Returns true when iteration must stop.
        /// </summary>
        private bool Stabilize(List<ICalculeYc> Experimentals, List<int> varFit, bool recalculeJ, bool isFullyRecalcule)
        {
            // Modes without stabilization stop the iteration after the first bad cycle.
            if (!(isMarquardt || isDamping)) { return true; }

            bool stabilize_flag = false;
            // sigma is recomputed after each retry.
            double sigma = ssr - ssrOld;
            // Each retry starts from the values of the last accepted cycle.
            while (!stabilize_flag && sigma > 0)
            {
                TimeSpan t = PelreniaStatic.SW.Elapsed;
                for (int i = 0; i < varFit.Count; i++)
                {
                    // Undoes the rejected shifts.
                    pools.VariablesRead(varFit[i]).RestoreOldValue();
                }

                // Raises lambda, since sigma is positive here.
                CalculeLambda(sigma);

                //to resolve problems with high correlation when the calcule must be repeate
                if (isMarquardt)
                {
                    (bool IsStop, bool IsCanceled, bool HasHighCorrelation, Queue<int> queueVarRemove) = ProcessOptimization(Experimentals, varFit, isFullyRecalcule, false, recalculeJ);
                    // After a repair J must be rebuilt; otherwise J is computed once and reused
                    // with each larger lambda.
                    if (IsCanceled) { recalculeJ = true; }
                    else if (recalculeJ) { recalculeJ = false; }
                }
                else if (isDamping)
                {
                    // Damping mode reuses the last dP rather than solving again.
                    for (int i = 0; i < varFit.Count; i++)
                    {
                        double DeltaX = 0;
                        double dump = 0;
                        // log10 followed by 10^x returns lambda, so the shift is dP/(1 + lambda);
                        // lambda 0 gives log10 = -∞, 10^-∞ = 0 and no damping. For example, lambda
                        // 0.1 divides by 1.1.
                        if (!double.IsNaN(lambda)) { dump = System.Math.Log10(lambda); }
                        // DeltaX is the damped shift for this variable.
                        DeltaX = dP[i, 0] / (1 + Math.Pow(baseDamping, dump));
                        pools.VariablesReadNotThreadSafe(varFit[i]).UpdateDelta(DeltaX);
                    }
                    // Damped shifts still go through the repair and yc recalculation.
                    VerifyVariablesWithProblems(Experimentals, varFit, [], isFullyRecalcule, 0);
                }

                pools.TerminalWrite(TerminalLevel + 1, $"{(isMarquardt ? "Marquardt " : (isDamping ? "Damping " : ""))}" + TextStatistics(PelreniaStatic.SW.Elapsed - t));
                // Reaching the limit ends both this loop and the optimization.
                stabilize_flag = lambda >= lambdaLimit;
                // A non-positive value ends the loop with the cycle accepted.
                sigma = ssr - ssrOld;
            }

            //Recalcula J caso o while seja saltado, ou seja, o cálculo foi OK, porém se for forçado o recalculo para J e y, esta parte deve ser recalculada
            if (recalculeJ && CalculeJ(Experimentals, varFit, null, true, false) == false)
            {
                // A failed final J leaves the statistics NaN so the next cycle does not accept
                // them.
                Chi2 = double.NaN;
                ssr = double.NaN;
                return stabilize_flag;
            }

            // Returns whether lambda reached its limit.
            return stabilize_flag;
        }
        /// <summary>
        /// One status line per cycle; shiftMax is printed with 7 decimals, derived from e2.
        /// </summary>
        private string TextStatistics(TimeSpan t) => String.Format("[{0}ms]: Chi2 {1} | shiftMax {2} | rDeltaMax {3} | rESDMax {4} | bMax {5} | ssr {6} | lambda {7}", t.TotalMilliseconds.ToString("F0"), Chi2.ToString("F3"), shiftMax.ToString("F" + ((int)Math.Abs(Math.Log10(e2)) + 2).ToString()), rDeltaMax.ToString("F5"), rEsdMax.ToString("F5"), bMax.ToString("F5"), ssr.ToString("G6"), lambda.ToString("G5"));
        /// <summary>
        /// Stores the Chi2 and values of the fitted variables for a cycle. The variable set comes
        /// from cycle 0's entry once it exists, so removals stay consistent. Storing a cycle number
        /// again overwrites it, and the best is updated only when Chi2 is strictly lower, which a
        /// NaN never is.
        /// </summary>
        protected void SaveResult(ref double bestChi2, ref int bestCycle, int countCycle, List<int> varFit, Dictionary<int, (double Chi2, Dictionary<int, double> ValueVariable)> eachCycles)
        {
            Dictionary<int, double> fitVarResult = new Dictionary<int, double>();
            // Cycle 0 falls back to varFit.
            int[] varReleased = eachCycles.Count > 0 ? eachCycles[0].ValueVariable.Keys.ToArray() : varFit.ToArray();
            for (int j = 0; j < varReleased.Length; j++)
            {
                Variable v = pools.VariablesReadNotThreadSafe(varReleased[j]);
                fitVarResult.Add(v.IndexPoolVar, v.GetValue());
            }
            // Overwrites the entry when the cycle was already stored, as during rollback.
            if (!eachCycles.TryAdd(countCycle, (Chi2, fitVarResult)))
            {
                eachCycles[countCycle] = (Chi2, fitVarResult);
            }
            // A NaN Chi2 never replaces the best.
            if (Chi2 < bestChi2)
            {
                bestChi2 = Chi2;
                bestCycle = countCycle;
            }
        }
        #endregion
        #region Calculos Aritiméticos        
        /// <summary>
        /// Calcula a matriz Jacobiana
        /// </summary>
        /// <param name="Experimentals"></param>
        /// <param name="varFit"></param>
        /// <param name="varGoofKey">Variáveis cuja derivada não pode ser calculada vai para esta fila para ser removida de J e consequente não calculada</param>
        /// <param name="isFullRecalcule">Recalcula todos os pontos do padrão</param>
        /// <param name="isFirstCycle"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private bool CalculeJ(List<ICalculeYc> Experimentals, List<int> varFit, Queue<int> varGoofKey, bool isFullRecalcule, bool isFirstCycle)
        {
            // Cancellation returns false before anything changes.
            if (pools.IsCancel) { return false; }

            // Forces NonLinearLeastSquares to rebuild A and b from this J.
            hasJChanged = true;
            
            // Full mode computes finite-difference derivatives per variable into
            // DerivY[experiment][segment][point] and flattens them; the incremental mode corrects
            // the existing J from the last yc change.
            if (isFullRecalcule)
            {
                if (pools.TerminalDetail)
                    pools.TerminalWrite(TerminalLevel + 1, String.Format("Cálculo COMPLETO da matriz Jacobiana"));

                bool hasGoofVariable = false;
                //Cálculo baseado em Derivada, ou seja reidual basead em função
                for (int i = 0; i < varFit.Count; i++)
                {
                    // DerivY is reallocated when missing or when the variable's Length differs
                    // from the number of experiments.
                    if (pools.VariablesReadNotThreadSafe(varFit[i]).DerivY == null || pools.VariablesReadNotThreadSafe(varFit[i]).Length != Experimentals.Count)
                        pools.VariablesReadNotThreadSafe(varFit[i]).DerivY = new double[Experimentals.Count][][];

                    // status is false if any experiment's derivative call returned false.
                    bool status = CalculeJSpecificVariable(Experimentals, varFit, i);
                    // A derivative that raised errors or cancelled the optimization drops the
                    // variable; an asynchronous cancel aborts instead.
                    if (pools.IsCancel)
                    {
                        //error message 
                        if(pools.ErrorsCount() > 0 || pools.isCancelOptimiation)
                        {
                            Variable v = pools.VariablesReadNotThreadSafe(varFit[i]);
                            pools.TerminalWrite(TerminalLevel + 1, $"Error in the calculation of the Jacobian matrix for variable {v.IdentifierToTerminal()} (value {v.GetValue()} | line {v.Line})");
                            
                            IReadOnlyList<Error> errors = pools.ErrorsRead(); 
                            if (pools.ErrorsCount() > 0)
                                pools.TerminalWrite(TerminalLevel + 2, errors[0].ErrorToString());

                            pools.TerminalWrite(TerminalLevel + 2,"This variable was removed from the optimization routine");
                            
                            hasGoofVariable = true;
                        }
                        else if (pools.IsCancelAsync)
                            return false;
                    }
                    // Removes the variable from varFit, which is the list shared with lastVarFit
                    // and the caller, and clears the errors so the next variable starts clean.
                    if (hasGoofVariable)
                    {
                        //Caso foi removida antes, apenas remove da lista de ajuste
                        if(!double.IsNaN(pools.VariablesReadNotThreadSafe(varFit[i]).ESD) && pools.VariablesReadNotThreadSafe(varFit[i]).ESD != 0)
                            pools.VariablesReadNotThreadSafe(varFit[i]).SetESD(0);
                        varGoofKey?.Enqueue(varFit[i]);
                        // Removing shifts the later variables down by one.
                        varFit.RemoveAt(i);
                        // The index is decremented so the variable that moved into this slot is
                        // processed next.
                        i--;
                        hasGoofVariable = false;
                        if (pools.ErrorsCount() > 0)
                            pools.ErrorsClear();
                        if (pools.isCancelOptimiation)
                            pools.CancelOptimizationWrite();
                    }
                    else if (status && isFirstCycle)
                    {
                        // First-cycle pass: sets the derivative step of the variable, then the
                        // shared i-- below revisits it.
                        Variable v = pools.VariablesReadNotThreadSafe(varFit[i]);
                        // A zero value with no bounds and an unchanged step gets an absolute step
                        // of 1e-4.
                        if (v.IsDoubleValueZero && !v.IsDeltaDerivChanged && v.Min == null && v.Max == null)
                        {
                            pools.VariablesReadNotThreadSafe(varFit[i]).SetDeltaDerive(0.0001);
                        }
                        else if (!v.IsDeltaDerivChanged)
                        {
                            // Otherwise the step is 1% of the value, or 1e-4 at zero; for example,
                            // 2.5 gives 0.025.
                            double value = v.GetValue();
                            if (!double.IsNaN(value))
                            {
                                if (value == 0) { pools.VariablesReadNotThreadSafe(varFit[i]).SetDeltaDerive(0.0001); }
                                else { pools.VariablesReadNotThreadSafe(varFit[i]).SetDeltaDerive(0.01 * value); }
                            }
                        }
                        else
                        {
                            // When the step was already changed, the step is restored and the
                            // variable is reported and dropped.
                            if (v.IsDeltaDerivChanged)
                            {
                                v.RestoreDeltaDeriv();
                            }
                            pools.TerminalWrite(TerminalLevel, $"Goof variable \"{v.Identifier}\", line {v.Line}, value {v.GetValue()}");
                            if (!double.IsNaN(v.ESD) && v.ESD != 0)
                            {
                                pools.VariablesReadNotThreadSafe(varFit[i]).SetESD(0);
                            }
                            varGoofKey?.Enqueue(varFit[i]);
                            varFit.RemoveAt(i);
                        }
                        // Applies to every branch of the first-cycle case, so the same index is
                        // processed again.
                        i--;
                    }
                    else if (pools.VariablesReadNotThreadSafe(varFit[i]).JFullyRecalcule)
                        pools.VariablesReadNotThreadSafe(varFit[i]).JFullyRecalcule = false;
                }
                // With no variable left there is nothing to solve.
                if (varFit.Count == 0)
                {
                    pools.TerminalWrite(TerminalLevel, "No variables to fit");
                    return false;
                }
                else if (pools.IsCancelAsync)
                {
                    return false;
                }

                // Flattens each variable's derivatives in experiment, segment, point order so
                // J[i][t] matches y[t].
                J = new double[varFit.Count][];
                for (int i = 0; i < varFit.Count; i++)
                {
                    double[][][] localDeriv = pools.VariablesReadNotThreadSafe(varFit[i]).DerivY;
                    if (pools.IsCancel) { return false; }
                    J[i] = new double[numX];
                    int k = 0;
                    // Null experiment or segment entries contribute no points.
                    for (int j = 0; j < localDeriv?.Length; j++)
                    {
                        if (pools.IsCancel) { return false; }
                        for (int j2 = 0; j2 < localDeriv[j]?.Length; j2++)
                        {
                            if (pools.IsCancel) { return false; }
                            for (int j3 = 0; j3 < localDeriv[j][j2].Length; j3++)
                            {
                                J[i][k] = localDeriv[j][j2][j3];
                                k++;
                            }
                        }
                    }
                }
            }
            else
            {
                if (pools.TerminalDetail)
                    pools.TerminalWrite(TerminalLevel + 1, String.Format("Cálculo SIMPLIFICADO da matriz Jacobiana"));


                // Incremental update: J[j][i] += (Δyc_i − Σ J·Δp)·Δp_j / Σ Δp². For example, one
                // variable with J 2 and Δp 0.1 predicts 0.2; an observed Δyc of 0.25 leaves 0.05,
                // and J grows by 0.05·0.1/0.01 = 0.5 to 2.5.
                double sumX = 0;
                // newValues[i] holds the change predicted by the current J.
                double[] newValues = new double[numX];
                double[] correctionDeltaY = new double[numX];
                // J2 rows exist only for variables without a full recalculation.
                double[][] J2 = new double[dP.RowCount][];

                //Calcula variáveis que não foram calculadas por completo
                for (int i = 0; i < dP.RowCount; i++)
                {
                    if (pools.IsCancel) { return false; }
                    // Variables flagged by damping get real derivatives instead of the correction.
                    if (pools.VariablesReadNotThreadSafe(varFit[i]).JFullyRecalcule)
                    {
                        _ = CalculeJSpecificVariable(Experimentals, varFit, i);
                    }
                    else
                        J2[i] = new double[numX];
                }

                //calcula a partir apenas do delta (variações entre um cálculo e o outro)
                int expNum = 0;
                int pointNum = 0;
                int pointExpNum = 0;
                // Each point gets the prediction, the residual correction and the update.
                for (int i = 0; i < numX; i++)
                {
                    for (int j = 0; j < dP.RowCount; j++)
                    {
                        Variable v = pools.VariablesReadNotThreadSafe(varFit[j]);
                        // Flagged variables copy their fresh derivative values.
                        if (v.JFullyRecalcule)
                        {
                            J[j][i] = v.DerivY[expNum][pointNum][pointExpNum];
                            if (pointExpNum < Experimentals[expNum].X[pointNum].Length - 1) { pointExpNum++; }
                            else if (pointNum < Experimentals[expNum].X.Length - 1) { pointNum++; pointExpNum = 0; }
                            else if (expNum < Experimentals.Count - 1) { expNum++; pointNum = 0; pointExpNum = 0; }
                        }
                        else
                        {
                            // The sum of squared shifts is accumulated once, on the first point.
                            if (i == 0) { sumX += Math.Pow(v.Delta, 2); }
                            newValues[i] += J[j][i] * v.Delta;

                        }
                    }

                    // The part of the observed yc change that the current J does not explain.
                    correctionDeltaY[i] = yc[i] - ycOld[i] - newValues[i];

                    for (int j = 0; j < dP.RowCount; j++)
                    {
                        Variable v = pools.VariablesReadNotThreadSafe(varFit[j]);
                        if (!v.JFullyRecalcule)
                        {
                            // Spreads the unexplained change over the variables in proportion to
                            // their shifts.
                            J2[j][i] = J2[j][i] + (correctionDeltaY[i] * v.Delta);
                            J[j][i] = J[j][i] + (J2[j][i] / sumX);
                        }
                    }

                }

                // Clears the flags so the next incremental update uses the correction again.
                for (int i = 0; i < varFit.Count; i++)
                {
                    if (pools.VariablesReadNotThreadSafe(varFit[i]).JFullyRecalcule)
                        pools.VariablesReadNotThreadSafe(varFit[i]).JFullyRecalcule = false;
                }

            }
            return true;
        }    
        /// <summary>
        /// Asks every experiment for the derivative of its yc with respect to the n-th fitted
        /// variable, using one- or two-sided differences. The pools are in derivative mode during
        /// the calls, and the method returns at once on cancellation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private bool CalculeJSpecificVariable(List<ICalculeYc> Experimentals, List<int> varFit, int n)
        {
            // Stays true only if every experiment succeeded.
            bool status = true;
            // Derivative mode is switched on for the duration of the calls.
            pools.SetIsDerivCalcule(true);
            for (int i = 0; i < Experimentals.Count; i++)
            {
                // Passes the experiment's index and the derivative side setting.
                bool newStatus = Experimentals[i].CalculeYDeriv(varFit[n], i, isDualSideDerivate, 0);
                if (status && !newStatus) { status = false; }
                if (pools.IsCancel) { return status; }
            }
            pools.SetIsDerivCalcule(false);
            return status;
        }
        /// <summary>
        /// Solves the damped, normalized normal equations for dP. For example, A with diagonal 4
        /// and 9 and off-diagonal 3 normalizes to 1, 1 and 3/(2·3) = 0.5. Lambda is added to that
        /// unit diagonal, the system is inverted, and each dP_i is divided by sqrt(A_ii).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void NonLinearLeastSquares()
        {
            // Cancellation leaves dP and the matrices unchanged.
            if (pools.IsCancel) { return; }

            Matrix<double> LocalA;
            // A and b are rebuilt only after J changed; otherwise a new lambda reuses them.
            bool isABuilt = A == null || hasJChanged;

            // A new J requires new A and b.
            if (isABuilt)
            {
                A = Matrix<double>.Build.Dense(J.Length, J.Length);
                b = Matrix<double>.Build.Dense(J.Length, 1);

                // Only the upper triangle of A is summed, weighted by w.
                for (int i = 0; i < J.Length; i++)
                {
                    for (int j2 = i; j2 < J.Length; j2++)
                    {
                        A[i, j2] = 0;
                        // J rows have numX entries, equal to y.Length.
                        for (int j = 0; j < y.Length; j++)
                        {
                            A[i, j2] += (w[j] * J[i][j] * J[j2][j]);
                        }
                    }
                }

                // b_i = Σ J_i·w·(y − yc).
                for (int i = 0; i < J.Length; i++)
                {
                    b[i, 0] = 0;
                    for (int j = 0; j < y.Length; j++)
                    {
                        b[i, 0] += J[i][j] * w[j] * (y[j] - yc[j]);
                    }
                }
            }
            // LocalA is the matrix actually inverted.
            LocalA = Matrix<double>.Build.Dense(J.Length, J.Length);
            // The normalized form is used when isNormalizeA is set.
            if (isNormalizeA)
            {
                for (int i = 0; i < A.RowCount; i++)
                {
                    // b is scaled only when rebuilt, so it stays scaled across re-solves;
                    // CalculeConvergencyFactors and CalculeChi2SSR read this scaled b.
                    if (isABuilt) { b[i, 0] = b[i, 0] / Math.Sqrt(A[i, i]); }
                    for (int j = i; j < A.ColumnCount; j++)
                    {
                        // The symmetric entry is mirrored below the diagonal.
                        LocalA[i, j] = A[i, j] / (Math.Sqrt(A[i, i]) * Math.Sqrt(A[j, j]));
                        if (j != i)
                        {
                            LocalA[j, i] = LocalA[i, j];
                        }
                    }
                }
            }
            else if (isMarquardt)
            {
                // Without normalization, Marquardt copies A into a symmetric LocalA so the
                // diagonal can be damped without changing A.
                for (int i = 0; i < A.RowCount; i++)
                {
                    for (int j = i; j < A.ColumnCount; j++)
                    {
                        LocalA[j, i] = A[i, j];
                        if (j != i)
                        {
                            LocalA[i, j] = LocalA[j, i];
                        }
                    }
                }
            }
            else
            {
                // Without Marquardt, A itself is symmetrized and solved.
                for (int i = 0; i < A.RowCount; i++)
                {
                    for (int j = i + 1; j < A.ColumnCount; j++)
                    {
                        A[j, i] = A[i, j];
                    }
                }
                LocalA = A;
            }

            if (isMarquardt)
            {
                // A NaN lambda counts as 0.
                double localLambda = double.IsNaN(lambda) ? 0 : lambda;

                // With a unit diagonal, lambda 0.01 makes each diagonal entry 1.01.
                if (localLambda != 0)
                {
                    for (int i = 0; i < A.RowCount; i++)
                    {
                        LocalA[i, i] = LocalA[i, i] + localLambda;
                    }
                }
            }
            // The determinant of the damped matrix decides whether inversion is attempted.
            double det = LocalA.Determinant();
            // dP stays null when inversion fails or gives NaN.
            dP = null;
            if (!double.IsNaN(det) && det != 0)
            {
                // Upper triangle plus transposed strict upper triangle rebuilds the full symmetric
                // A, without lambda or scaling.
                AInv = (A.UpperTriangle() + A.StrictlyUpperTriangle().Transpose()).Inverse();

                // The solved matrix differs from A whenever it was normalized or damped.
                if (isNormalizeA || isMarquardt)
                {
                    AInvNor = LocalA.Inverse();
                }
                else
                {
                    AInvNor = AInv;
                }
                bool AInv_NaN = false;
                // Any NaN in the inverse blocks the solution.
                for (int i = 0; i < AInvNor.RowCount && !AInv_NaN; i++)
                {
                    for (int j = 0; j < AInvNor.ColumnCount; j++)
                    {
                        if (double.IsNaN(AInvNor[j, i]))
                        {
                            AInv_NaN = true;
                            break;
                        }
                    }
                }
                // A NaN inverse is reported and no dP is produced.
                if (AInv_NaN)
                {
                    pools.ErrorsWrite(Line, 4310, ObjectClass, $"The inversiont of Matrix A result NaN values");
                }
                else
                {
                    dP = AInvNor * b;
                }
            }
            else
            {
                pools.ErrorsWrite(Line, 4310, ObjectClass, $"The determinant of Matrix A is {det:G5}, therefore inversion is not possible. Try to slightly change some of the refinable variables");
            }
            // The solution is scaled back to variable units.
            if (dP != null && isNormalizeA)
            {
                for (int i = 0; i < A.RowCount; i++)
                {
                    // For example, A_ii = 4 divides the shift by 2.
                    dP[i, 0] = dP[i, 0] / Math.Sqrt(A[i, i]);
                }
            }
            // The flag is cleared so later solves reuse A and b.
            if(hasJChanged) 
            {
                hasJChanged = false;
            }
        }
        #endregion
        /// <summary>
        /// Checks that every experiment has non-empty X, Y and W. numX is recomputed only when some
        /// experiment changed, yc and ycOld are reallocated as zeros on every call, and y and w are
        /// rebuilt only on change.
        /// </summary>
        private void VerifyFileChange(List<ICalculeYc> Experimentals)
        {
            // Nothing is done on cancellation or a null list.
            if (pools.IsCancel) { return; }
            else if (Experimentals == null) { return; }
            else if (Experimentals.Any(ex => ex is null || ex.X.IsNullOrEmpty() || ex.Y.IsNullOrEmpty() || ex.W.IsNullOrEmpty() || ex.X.Any(x => x.IsNullOrEmpty()) || ex.Y.Any(x => x.IsNullOrEmpty()) || ex.W.Any(x => x.IsNullOrEmpty())))
            {
                pools.ErrorsWrite(Line, 4320, ObjectClass, "Some experimental data is not properly loaded");
                return;
            }
            // One changed experiment is enough to rebuild.
            bool expChanged = false;
            for (int i = 0; i < Experimentals.Count; i++)
            {
                if (Experimentals[i].XYEChanged) { expChanged = true; break; }
            }
            // numX is the sum of all experiments' point counts.
            if (expChanged)
            {
                numX = 0;
                for (int i = 0; i < Experimentals.Count; i++)
                    numX += Experimentals[i].NPoints;
            }
            // yc and ycOld are reset for each run.
            yc = new double[numX];
            ycOld = new double[numX];
            // Unchanged data keeps the previous y and w.
            if (!expChanged)
                return;
            // y and w are resized to the new numX.
            y = new double[numX];
            w = new double[numX];

            int count = 0;
            // Flattening order matches UpDateYcToExperimental and the J layout.
            for (int i = 0; i < Experimentals.Count; i++)
            {
                for (int j = 0; j < Experimentals[i].X.Length; j++)
                {
                    for (int k = 0; k < Experimentals[i].X[j].Length; k++)
                    {
                        y[count] = Experimentals[i].Y[j][k];
                        w[count] = Experimentals[i].W[j][k];
                        count++;
                    }
                }
            }
        }
        /// <summary>
        /// Inverse of the flattening: copies the flat yc back into each experiment's Yc.
        /// </summary>
        private void UpDateYcToExperimental(List<ICalculeYc> Experimentals)
        {
            // Does nothing before the first flattening.
            if (y is null || yc is null) { return; }
            int count = 0;
            for (int i = 0; i < Experimentals.Count; i++)
            {
                for (int j = 0; j < Experimentals[i].X.Length; j++)
                {
                    for (int k = 0; k < Experimentals[i].X[j].Length; k++)
                    {
                        Experimentals[i].Yc[j][k] = yc[count];
                        count++;
                    }
                }
            }
        }
        /// <summary>
        /// Full mode reruns each experiment and copies its Yc into the flat yc, keeping the
        /// previous values in ycOld. Otherwise it predicts yc linearly as ycOld + Σ J·Delta; for
        /// example, J 2 and Delta 0.1 add 0.2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void UpDateYToOptimize(List<ICalculeYc> Experimentals, List<int> varFit, int[] varToJump, bool isFullyRecalcule)
        {
            // Clears any pending optimization-cancel state before recomputing.
            if(pools.isCancelOptimiation) { pools.CancelOptimizationWrite(); }
            List<int> wrongCalc = new List<int>();
            // Full mode recomputes every experiment.
            if (isFullyRecalcule)
            {
                int count = 0;
                for (int i = 0; i < Experimentals.Count; i++)
                {
                    Experimentals[i].PreCalculateNode();
                    if (pools.IsCancel) { return; }
                    Experimentals[i].PreCalculate();
                    if (pools.IsCancel) { return; }
                    Experimentals[i].CalculateYc();
                    if (pools.IsCancel) { return; }

                    if (pools.ErrorsCount() > 0)
                        //é feito uma captura dos erros para impedir um atraso na execução posterior
                        //como existe um sistema de apenas manter uma quantidade de erros mesmo que mais ocorram no processo. Desta forma
                        //os erros não alteram os resultados como não alteram o buffer
                        pools.ErrorsRead();

                    for (int j = 0; j < Experimentals[i].X.Length; j++)
                    {
                        for (int k = 0; k < Experimentals[i].X[j].Length; k++)
                        {
                            // ycOld keeps the previous yc for the incremental Jacobian update.
                            ycOld[count] = yc[count];
                            yc[count] = Experimentals[i].Yc[j][k];
                            // NaN points are only counted; the NaN Chi2 they produce makes
                            // CalculateY fail.
                            if (double.IsNaN(yc[count]))
                            {
                                wrongCalc.Add(count);
                            }
                            count++;
                        }
                    }
                }
                // One error reports the NaN count and the first NaN index.
                if(wrongCalc.Count > 0)
                {
                    pools.ErrorsWrite(Line, 4210, ObjectClass, $"Point(s) in Yc is NaN in UpDateYToOptimize. Total NaN points {wrongCalc.Count}, first index {wrongCalc[0]}");
                }
            }
            else
            {
                //calcula apenass a partir do erro da derivada
                for (int i = 0; i < y.Length; i++)
                {
                    // Linear prediction from the current J.
                    ycOld[i] = yc[i];
                    double correction = 0;
                    // Variables skipped while high correlation is managed contribute nothing.
                    for (int j = 0; j < J.Length; j++)
                    {
                        if (!isManageHighCorrelation || !varToJump.Contains(varFit[j]))
                            correction += J[j][i] * pools.VariablesReadNotThreadSafe(varFit[j]).Delta;
                    }
                    // The predicted yc replaces the computed one.
                    yc[i] = ycOld[i] + correction;
                }
            }
        }
        /// <summary>
        /// Computes the final statistics: r2 = 1 − ssr/Σw(y − ȳ)² with a weighted mean, Rp over the
        /// pattern points only (the last RestraintCount points are excluded), Rwp = sqrt(ssr/Σwy²),
        /// Rexp = sqrt(np/Σwy²) and Chi2 = ssr/np.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void CalculeFactors(double[] y, double[] yc, double[] w)
        {
            // Null or empty data leaves the previous statistics.
            if (y?.Length == 0 || y is null) { return; }

            double sumYmedia = 0;
            ssr = 0;
            double df = 0;
            double media = 0;
            double mediaDen = 0;

            // Weighted mean of y.
            for (int i = 0; i < y.Length; i++)
            {
                media += w[i] * y[i];
                mediaDen += w[i];
            }
            // mediaDen is the sum of the weights.
            media = media / mediaDen;

            for (int i = 0; i < y.Length; i++)
            {
                ssr += w[i] * Math.Pow(y[i] - yc[i], 2);
                df += w[i] * Math.Pow(y[i], 2);
                sumYmedia += w[i] * Math.Pow(y[i] - media, 2);
            }

            // Fraction of the weighted variance explained by the fit.
            r2 = 1 - (ssr / sumYmedia);
            double sumAbs = 0, sumY = 0;
            // Restraint points are appended last, so they are skipped at the end.
            for (int i = 0; i < y.Length - RestraintCount; i++) { sumAbs += Math.Abs(y[i] - yc[i]); sumY += Math.Abs(y[i]); }
            Rp = sumAbs / sumY;
            // df is the weighted sum of squares of y.
            Rwp = Math.Sqrt(ssr / df);

            //Calculo do Rexp
            int np = y.Length - pools.VariablesRead().Count(c => c.Value is not null && c.Value.IsFit);

            // np counts every pool variable flagged fit, not only varFit; for example, 1000 points
            // and 10 fitted variables give 990, and ssr 1980 gives Chi2 2.
            Rexp = Math.Sqrt(np / df);

            //Calculo do Chi2
            Chi2 = ssr / np;
        }
        /// <summary>
        /// Cheaper than CalculeFactors: computes only ssr and Chi2 and, with dynamic lambda, the
        /// predicted change dssrt = dP·b for CalculeLambda.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void CalculeChi2SSR(double[] y, double[] yc)
        {
            // Does nothing before data is loaded.
            if (y is null) { return; }

            ssr = 0;

            // Degrees of freedom are points minus fitted variables.
            int np = y.Length - pools.VariablesRead().Count(c => c.Value is not null && c.Value.IsFit);

            for (int i = 0; i < y.Length; i++)
            {
                ssr += w[i] * Math.Pow(y[i] - yc[i], 2);
            }

            // Chi2 is the weighted ssr divided by the degrees of freedom.
            Chi2 = ssr / np;

            //calcula o Chi quadradoT, verifcação soma dos quadrados das variáveis para verificar se está no sentido correto
            if (isDynamicLambda && dP is not null && dP.RowCount == b.RowCount)
            {
                // The size check skips the prediction when dP and b come from systems of different
                // size.
                dChi2T = dP.TransposeThisAndMultiply(b)[0, 0] / np;
                Chi2T = Chi2 + dChi2T;

                // The same product without division, used as the predicted change of ssr.
                dssrt = dP.TransposeThisAndMultiply(b)[0, 0];
                ssrT = ssr + dssrt;
            }
            else
            {
                // Without a prediction, dynamic lambda falls back to the plain rule.
                dChi2T = double.NaN;
                dssrt = double.NaN;
            }
        }
        #region Restraints and refinement results
        /// <summary>
        /// The Restraint lines of the Calculation paragraph.
        /// </summary>
        public IReadOnlyList<Restraint> DeclaredRestraints => declaredRestraints;
        /// <summary>
        /// The weight of the restraint terms in the cost function (RestraintWeight, 1 when not written).
        /// </summary>
        public double RestraintWeightValue => Properties[9].ValueDecimal.GetValue();
        /// <summary>
        /// The restraint block of the last run: its points are the last of the least squares.
        /// </summary>
        public IRestraintBlock Restraints { get; private set; }
        /// <summary>
        /// Set by the owner before a run; RestraintCount depends on it.
        /// </summary>
        public void SetRestraints(IRestraintBlock restraints) => Restraints = restraints;
        /// <summary>
        /// Objects recalculated at the start of each refinement cycle; one that changed makes the cycle a full recalculation.
        /// </summary>
        public void SetCycleHooks(List<IRefinementCycleHook> hooks) => cycleHooks = hooks ?? new List<IRefinementCycleHook>();
        /// <summary>
        /// Updated by Calcule and Optimize.
        /// </summary>
        public LastRunInfo LastRun { get; private set; } = new LastRunInfo(0, 0, double.NaN, false);
        public double Ssr => ssr;
        /// <summary>
        /// NaN without a restraint block.
        /// </summary>
        public double RestraintWeight => Restraints?.Weight ?? double.NaN;
        public int RestraintCount => Restraints?.Count ?? 0;
        /// <summary>
        /// Evaluates the restraints again on each access.
        /// </summary>
        public double RestraintSsr => Restraints?.Evaluate().Sum(e => e.Contribution) ?? double.NaN;
        /// <summary>
        /// The chi² of the pattern points alone, without the restraint terms.
        /// </summary>
        public double Chi2Pattern
        {
            get
            {
                // Without restraints this equals Chi2.
                if (Restraints is null || y is null) { return Chi2; }
                // For example, 1000 points of which 20 are restraints, with 10 fitted variables,
                // give np 970.
                int np = y.Length - RestraintCount - pools.VariablesRead().Count(c => c.Value is not null && c.Value.IsFit);
                return (ssr - RestraintSsr) / np;
            }
        }
        /// <summary>
        /// Sets every statistic to NaN before a new calculation.
        /// </summary>
        public void ResetStatistics()
        {
            Chi2 = Chi2T = dChi2T = double.NaN;
            ssr = ssrT = dssrt = double.NaN;
            Rwp = Rexp = Rp = r2 = double.NaN;
        }
        /// <summary>
        /// The covariance of the refined variables of the last refinement: (JᵀWJ)⁻¹·χ². Null without a refinement.
        /// </summary>
        public ParameterCovariance GetParameterCovariance()
        {
            // Returns null when AInv is missing, its size differs from lastVarFit, or Chi2 is NaN.
            if (AInv is null || AInv.RowCount != lastVarFit.Count || double.IsNaN(Chi2)) { return null; }
            double[][] covariance = new double[lastVarFit.Count][];
            for (int i = 0; i < covariance.Length; i++)
            {
                covariance[i] = new double[lastVarFit.Count];
                // Scales the unscaled inverse by Chi2.
                for (int j = 0; j < covariance.Length; j++) { covariance[i][j] = AInv[i, j] * Chi2; }
            }
            // Every variable is marked as included.
            return new ParameterCovariance(lastVarFit.ToArray(), lastVarFit.Select(_ => true).ToArray(), covariance, dHighCorrelationLimit);
        }
        /// <summary>
        /// The Newey-West (HAC) covariance of the refined variables: A⁻¹ S A⁻¹ with A = JᵀWJ and S the Bartlett-weighted
        /// sum of the products of the point scores g = w·r·J up to the bandwidth lag, inside each segment of points. The
        /// bandwidth is Andrews' (1991) AR(1) plug-in on the weighted residuals. Null without a refinement.
        /// </summary>
        public RobustCovarianceResult GetRobustCovariance()
        {
            // n is the number of flat points; p the number of refined variables.
            int n = y?.Length ?? 0;
            int p = lastVarFit.Count;
            // Returns null without a matching J and AInv or with fewer than 3 points.
            if (AInv is null || J is null || J.Length != p || p == 0 || n < 3 || AInv.RowCount != p) { return null; }
            double[] u = new double[n];
            double[][] g = new double[n][];
            for (int t = 0; t < n; t++)
            {
                // r is the raw residual at point t.
                double r = y[t] - yc[t];
                // u is the weighted residual used for the autocorrelation.
                u[t] = Math.Sqrt(w[t]) * r;
                g[t] = new double[p];
                // g is the point score w·r·J.
                for (int k = 0; k < p; k++) { g[t][k] = w[t] * r * J[k][t]; }
            }
            // start[t] is the first index of t's segment; for example, lengths [3, 2] give [0, 0,
            // 0, 3, 3].
            int[] start = new int[n];
            // Points beyond n are ignored.
            for (int s = 0, t0 = 0; s < segmentLengths.Length; t0 += segmentLengths[s], s++)
                for (int t = t0; t < t0 + segmentLengths[s] && t < n; t++) { start[t] = t0; }
            double num = 0, den = 0;
            // Lag-1 autocorrelation of u within segments; pairs crossing a boundary are skipped.
            for (int t = 1; t < n; t++)
                if (start[t] == start[t - 1] && t > start[t]) { num += u[t] * u[t - 1]; den += u[t - 1] * u[t - 1]; }
            // rho is kept within ±0.97; with no usable pairs it is 0.
            double rho = den > 0 ? Math.Clamp(num / den, -0.97, 0.97) : 0;
            // For example, rho 0.5 gives 4·0.25/(0.75)² ≈ 1.778.
            double alpha = 4 * rho * rho / Math.Pow((1 - rho) * (1 + rho), 2);
            // For example, alpha 1.778 and n 1000 give floor(1.1447·12.11) = 13, capped at n − 1.
            // rho 0 gives bandwidth 0, leaving only lag-0 terms.
            int bandwidth = (int)Math.Min(n - 1, Math.Floor(1.1447 * Math.Pow(alpha * n, 1.0 / 3)));
            Matrix<double> S = Matrix<double>.Build.Dense(p, p);
            for (int lag = 0; lag <= bandwidth; lag++)
            {
                // Weight falls linearly with the lag; for example, bandwidth 13 and lag 1 give 1 −
                // 1/14 ≈ 0.929.
                double kernel = 1 - lag / (bandwidth + 1.0);
                for (int t = lag; t < n; t++)
                {
                    // Lag pairs crossing a segment start are skipped.
                    if (t - lag < start[t]) { continue; }
                    for (int a = 0; a < p; a++)
                        for (int b = 0; b < p; b++)
                            S[a, b] += lag == 0 ? g[t][a] * g[t][b] : kernel * (g[t][a] * g[t - lag][b] + g[t - lag][a] * g[t][b]);
                }
            }
            // Sandwich product with the unscaled inverse.
            Matrix<double> covariance = AInv * S * AInv;
            var esd = new Dictionary<int, double>();
            double[][] matrix = new double[p][];
            for (int a = 0; a < p; a++)
            {
                matrix[a] = new double[p];
                for (int b = 0; b < p; b++) { matrix[a][b] = covariance[a, b]; }
                // Standard deviations are keyed by pool index.
                esd[lastVarFit[a]] = Math.Sqrt(covariance[a, a]);
            }
            var parameters = new ParameterCovariance(lastVarFit.ToArray(), lastVarFit.Select(_ => true).ToArray(), matrix, dHighCorrelationLimit);
            // Returns the esd map, bandwidth, point and segment counts, and the full matrix.
            return new RobustCovarianceResult(esd, bandwidth, n, segmentLengths.Length, parameters);
        }
        /// <summary>
        /// The sensitivity of the pattern to each refined variable: Σ w·(∂yc/∂p)² and its share of the total.
        /// </summary>
        public IReadOnlyList<ParameterImpact> GetParameterImpact()
        {
            // Returns an empty list when J and lastVarFit disagree in size.
            if (J is null || J.Length != lastVarFit.Count) { return Array.Empty<ParameterImpact>(); }
            double[] sensitivity = new double[J.Length];
            for (int k = 0; k < J.Length; k++)
                for (int t = 0; t < J[k].Length && t < w.Length; t++) { sensitivity[k] += w[t] * J[k][t] * J[k][t]; }
            // The share is each sensitivity over this total.
            double total = sensitivity.Sum();
            return lastVarFit.Select((key, k) =>
            {
                Variable v = pools.VariablesReadNotThreadSafe(key);
                return new ParameterImpact(v.IdentifierToTerminal(), v.Line, sensitivity[k], sensitivity[k] / total);
            }).ToList();
        }
        /// <summary>
        /// The variables that had problems in the last run, with the message of each.
        /// </summary>
        public IReadOnlyList<ParameterProblem> GetParameterProblems()
        {
            // Lists problem variables currently held by the pools, skipping null entries.
            return pools.VariablesProblemRead().Where(v => v is not null)
                .Select(v => new ParameterProblem(v.IdentifierToTerminal(), v.Line, v.GetErrorOptimizing()?.ErrorToString()))
                .ToList();
        }
        /// <summary>
        /// The pairs of refined variables whose correlation is at least the HighCorrelationLimit.
        /// </summary>
        public IReadOnlyList<HighCorrelationParameter> GetHighCorrelationParameters()
        {
            var pairs = new List<HighCorrelationParameter>();
            // Returns an empty list when AInv and lastVarFit disagree in size.
            if (AInv is null || AInv.RowCount != lastVarFit.Count) { return pairs; }
            for (int i = 0; i < AInv.RowCount; i++)
                for (int j = i + 1; j < AInv.ColumnCount; j++)
                {
                    // Each unordered pair is visited once, with j above i.
                    double r = AInv[i, j] / Math.Sqrt(AInv[i, i] * AInv[j, j]);
                    // Pairs with |r| at or above the limit are kept.
                    if (Math.Abs(r) < dHighCorrelationLimit) { continue; }
                    Variable a = pools.VariablesReadNotThreadSafe(lastVarFit[i]);
                    Variable b = pools.VariablesReadNotThreadSafe(lastVarFit[j]);
                    pairs.Add(new HighCorrelationParameter(a.IdentifierToTerminal(), a.Line, b.IdentifierToTerminal(), b.Line, r));
                }
            return pairs;
        }
        #endregion
        /// <summary>
        /// Clears the ESD of every non-fit variable, then repeats passes while any ESD is NaN,
        /// because one variable's ESD can rely on others computed later in the same pass. Stops on
        /// cancellation.
        /// </summary>
        public void CalculeESD()
        {
            // Only non-fit variables have their ESD cleared; fitted ones keep theirs from the
            // refinement.
            for (int i = 0; i < pools.VariableKeys.Length; i++)
            {
                if (!pools.VariablesIsNull(pools.VariableKeys[i]) && pools.VariablesRead(pools.VariableKeys[i]) is not null && !pools.VariablesRead(pools.VariableKeys[i]).IsFit)
                    pools.VariablesRead(pools.VariableKeys[i]).CleanESDPublic();
            }
            // Repeats until no variable has a NaN ESD.
            while (pools.VariablesRead().Any(c => c.Value is not null && double.IsNaN(c.Value.ESD)))
            {
                if (pools.IsCancel) { return; }
                for (int i = 0; i < pools.VariableKeys.Length; i++)
                {
                    if (!pools.VariablesIsNull(pools.VariableKeys[i]) && pools.VariablesRead(pools.VariableKeys[i]) is not null && double.IsNaN(pools.VariablesRead(pools.VariableKeys[i]).ESD))
                        pools.VariablesRead(pools.VariableKeys[i]).CalculeESD(null, null, null);
                }
            }
        }
        /// <summary>
        /// Writes one line with Chi2, r2, Rexp, Rwp and ssr at the given level.
        /// </summary>
        public void TerminalFactors(int TerminalLevel)
        {
            pools.TerminalWrite(TerminalLevel, string.Format("Statistical factors: Chi2 {0} | r2 {1} | Rexp {2} | Rwp {3} | ssr {4}", Chi2.ToString("F3"), r2.ToString("F5"), Rexp.ToString("F4"), Rwp.ToString("F4"), ssr.ToString("G6")));
        }
    }
}
