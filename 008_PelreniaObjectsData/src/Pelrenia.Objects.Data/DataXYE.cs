/*
 * Holds a data block's per-file X, Y and E arrays and the arrays derived from them (weights,
 * background, residual, calculated pattern, derivative), all jagged as [array][point] and backed
 * by carrierExp.carrierCalc, which the exclude region, background functions and intervals also
 * receive. After parsing, VerifyProcess picks interval-model mode. ProcessDataFilesBeforeCalcule
 * then reads the files, finds ranges and steps, sorts and trims overlaps, applies the exclude
 * region, sizes the arrays and computes the weights. PreCalculateNode, PreCalculate and
 * CalculateYc run in that order to zero, prepare and accumulate the pattern. CalculeYDeriv stores
 * each variable's derivative, either analytically or by finite differences that recompute the
 * pattern.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Pelrenia;
using Pelrenia.Enumerators;
using Pelrenia.FileTools;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.Crystallography;
using Pelrenia.Objects.Functions;
using Pelrenia.Basic;
using BaseLibrary.Math;
using BaseLibrary.Numbers;
using BaseLibrary.Text;

namespace Pelrenia.Objects.Data {
    using Math = System.Math;

    /// <summary>
    /// Objeto base com os dados X, Y e E de uma análise de Rietveld ou simulação
    /// </summary>
    public class DataXYE : ObjectBase, ICalculeYc {
        /// <summary>
        /// Static metadata shared by every instance and filled once by the static constructor: one
        /// Enumerator property named WeightPoint, whose accepted values come from WeightPointList
        /// through PropertyPossibilities.
        /// </summary>
        private static readonly PropertyType[] _propertiesType;
        private static string[] _propertyNames;
        protected static EnumeratorProperty[] WeightPointList;
        private static (int index, object PropertyValue)[] _propertyPossibilities;

        /// <summary>
        /// Owns the calculation carrier that backs X, Y, E and steps. The exclude region,
        /// background functions and intervals are all handed carrierExp.carrierCalc, so they read
        /// and change the same arrays and min/max points this class uses.
        /// </summary>
        protected AllCarriers.CarrierExperimental carrierExp = new AllCarriers.CarrierExperimental();

        private static readonly PropertyType[][] _parametersType = [[PropertyType.String, PropertyType.Infinity]];

        /// <summary>
        /// Experimental e Data: rótulo e arquivos de dados (textos); Simulation e DataSimulation não têm parâmetros.
        /// </summary>
        protected override PropertyType[][] ParametersType => this is Simulation || this is DataSimulation ? null : _parametersType;

        /// <summary>
        /// Index 0 of PropertyPossibilities pairs with property 0, so the WeigthPoint getter reads
        /// Properties[0] and only the four listed values can be chosen for it.
        /// </summary>
        static DataXYE() {
            _propertiesType = [PropertyType.Enumerator];
            _propertyNames = ["WeightPoint"];
            WeightPointList = [EnumeratorProperty.Unit, EnumeratorProperty.InverseY, EnumeratorProperty.InverseE, EnumeratorProperty.Weight];
            _propertyPossibilities = [(0, WeightPointList)];
        }

        public DataXYE(ObjectFields fields) : base(fields) {
        }

        /// <summary>
        /// Base level for terminal messages; timing lines use TerminalLevel + 1, and derivative
        /// messages add localTerminalLevel on top.
        /// </summary>
        protected override int TerminalLevel {
            get { return 1; }
        }
        protected override PropertyType[] PropertiesType {
            get { return _propertiesType; }
        }
        protected override string[] PropertyNames {
            get { return _propertyNames; }
        }
        protected override (int, object)[] PropertyPossibilities {
            get { return _propertyPossibilities; }
        }

        /// <summary>
        /// Parser used by GetExperimentalData to turn each reader's XYEText into the X, Y and E
        /// arrays of that file.
        /// </summary>
        protected DataTXTProcess PPT = new DataTXTProcess();

        /// <summary>
        /// One reader per file parameter, kept in parameter order so reader i fills X[i], Y[i] and
        /// E[i]. Readers are reused by position when parameters are reparsed, and their XYEChanged
        /// flags feed the XYEChanged property.
        /// </summary>
        protected List<DataFileReader> XYEFileInfo = new List<DataFileReader>();

        /// <summary>
        /// Chooses how an interval's Noise is read in AddNoise and CreateFileXYE: as the Gaussian
        /// sigma itself when true, or as a percentage of YMax − YMin when false (Noise 2 with a
        /// range of 1000 gives sigma 20).
        /// </summary>
        protected bool isAbsoluteNoise = true;

        /// <summary>
        /// Background functions: every child class other than ExcludeRegion and Interval is handed
        /// to FunctionBase.FunctionConstruct, which fills this list and counts into
        /// CountChildrenList[0]; CalculateYc sums them into yb.
        /// </summary>
        protected List<FunctionBase> backgrounds;

        /// <summary>
        /// Interval children in parse order, counted in CountChildrenList[1]. AddNoise and
        /// CreateFileXYE pair interval i with array X[i], so the order must match the grid built
        /// from them.
        /// </summary>
        protected List<Interval> intervals;

        protected TimeSpan tti;
        /// <summary>
        /// ti holds the stopwatch reading taken before a timed step; CalculateYc subtracts it from
        /// the current elapsed time to print milliseconds when terminal detail is on and no
        /// optimization runs.
        /// </summary>
        protected TimeSpan ti;
        protected TimeSpan t;

        protected bool IsBlockChange;

        /// <summary>
        /// Taken from a first parameter that has no file extension; when no such parameter is
        /// given, ProcessParameters may clear it. GetResultsData reports it.
        /// </summary>
        public string Label;

        /// <summary>
        /// When WeightPoint is not set, the data decide: a nonzero first error value E[0][0]
        /// selects E_ErrorSigma (weights 1/E²). Otherwise Experimental and Simulation use YSigma
        /// (1/|Y|) and other classes use None (all ones). When the property is set, Unit becomes
        /// None and Weight becomes Unit, which CalculeW treats as |E|; other values pass through
        /// unchanged. Example: an unset property with E[0][0] = 0.5 gives E_ErrorSigma.
        /// </summary>
        protected EnumeratorProperty WeigthPoint {
            get {
                if(Properties[0].IsNull) {
                    if(E != null && E.Length > 0) {
                        if(E[0] != null) {
                            if(E[0][0] != 0) {
                                return EnumeratorProperty.E_ErrorSigma;
                            }
                        }
                    }
                    if(!(this is Simulation) && !(this is Experimental)) {
                        return EnumeratorProperty.None;
                    }
                    return EnumeratorProperty.YSigma;
                } else
                    return Properties[0].ValueEnumerator switch { EnumeratorProperty.Unit => EnumeratorProperty.None, EnumeratorProperty.Weight => EnumeratorProperty.Unit, var weight => weight };
            }
        }

        /// <summary>
        /// A single fixed child slot, Children[0], reserved for the ExcludeRegion.
        /// </summary>
        protected override int TotalChildren {
            get {
                return 1;
            }
        }

        /// <summary>
        /// The getter yields null for a null Children array or for any entry that is not an
        /// ExcludeRegion. The setter writes slot 0 directly, so Children must already exist.
        /// </summary>
        protected ExcludeRegion excludeRegion {
            get {
                return Children?[0] as ExcludeRegion;
            }
            set {
                Children[0] = value;
            }
        }

        /// <summary>
        /// Two child lists: ChildrensList[0] holds background functions and ChildrensList[1] holds
        /// intervals, matching the CountChildrenList indices used in ProcessChildren.
        /// </summary>
        protected override int TotalChildrenList {
            get {
                return 2;
            }
        }

        /// <summary>
        /// Setters write through to carrierExp.carrierCalc, so replacing an array (as
        /// CorrectExperimentalData does when it drops a file) is seen by every object sharing the
        /// carrier. The outer index is the file or interval, the inner index the point.
        /// </summary>
        public double[][] X {
            get => carrierExp.carrierCalc.X;
            protected set => carrierExp.carrierCalc.X = value;
        }
        public double[][] Y {
            get => carrierExp.carrierCalc.Y;
            protected set => carrierExp.carrierCalc.Y = value;
        }
        public double[][] E {
            get => carrierExp.carrierCalc.E;
            protected set => carrierExp.carrierCalc.E = value;
        }
        /// <summary>
        /// Forces CalculeW to rebuild weights even when the data are unchanged. ResetArrays sets
        /// it, and CalculeW clears it only after a weighting case completes, so an early error
        /// return leaves it set for the next call.
        /// </summary>
        protected bool recalculeW = true;

        /// <summary>
        /// The following arrays share X's jagged shape: w holds the point weights from CalculeW, yb
        /// the background sum, re the residual Y − yc, yc the calculated pattern, and yDeriv the
        /// buffer that derivative runs fill.
        /// </summary>
        protected double[][] w;
        protected double[][] yb;
        protected double[][] re;
        protected double[][] yc;
        protected double[][] yDeriv;

        public double[][] W {
            get { return w; }
        }
        public double[][] Yb {
            get { return yb; }
        }

        public double[][] Re {
            get { return re; }
        }

        public double[][] Yc {
            get { return yc; }
        }

        /// <summary>
        /// Total point count over all arrays, recomputed by GetXYMinMax and
        /// BuildUniformGridFromIntervals; for example, arrays of 501 and 300 points give 801.
        /// </summary>
        public int NPoints {
            get;
            protected set;
        }
        /// <summary>
        /// Per-array step: the common spacing rounded to 12 decimals, or NaN when the spacing
        /// varies or an array has fewer than two points. CorrectExperimentalData passes it to
        /// NumericMethods.GetIndexX.
        /// </summary>
        protected double[] steps {
            get { return carrierExp.carrierCalc.Steps; }
            set { carrierExp.carrierCalc.Steps = value; }
        }

        /// <summary>
        /// Remembers that an exclude region existed and was dropped, so isExcludeChange, and
        /// therefore XYEChanged, still reports a change after the region object itself is gone.
        /// </summary>
        private bool hadExclude;

        /// <summary>
        /// Reads and writes the region's own Changed flag while a region exists, and hadExclude
        /// otherwise.
        /// </summary>
        protected bool isExcludeChange {
            get {
                if(excludeRegion != null)
                    return excludeRegion.Changed;
                else
                    return this.hadExclude;
            }
            set {
                if(excludeRegion != null)
                    excludeRegion.Changed = value;
                else
                    this.hadExclude = value;
            }
        }

        /// <summary>
        /// Also clears IsBlockChange and the exclude change flag whenever child counts are reset
        /// before a new parse.
        /// </summary>
        protected override void ResetCountChildren() {
            base.ResetCountChildren();
            ResetCounts();
        }

        /// <summary>
        /// (Std) Método que processa o objeto em field na pasta Children
        /// </summary>
        /// <param name="field"></param>
        protected override bool ProcessChildren(ObjectFields field) {
            // Class names are matched upper-cased, so any letter case of ExcludeRegion or Interval
            // is accepted. Existing child objects are updated in place by position instead of
            // being replaced, so references held elsewhere stay valid across reparses.
            switch(field.ObjectClass.ToUpperInvariant()) {
            case "EXCLUDEREGION"://Exclude region
                CountChildren[0]++;
                if(this is DataSimulation && this is Simulation) {
                    pools.ErrorsWrite(field.Line, 1110, field.ObjectClass, "A ExcludeRegion object must be a subtopic only of Experimental or Data");
                    return false;
                }
                // Only the first ExcludeRegion of a parse is kept or updated; a second one reports
                // error 1160 and is ignored, though the method still returns true.
                if(CountChildren[0] == 1) {
                    if(excludeRegion == null)
                        excludeRegion = new ExcludeRegion(field);
                    else
                        excludeRegion.Update(field);
                } else {
                    pools.ErrorsWrite(field.Line, 1160, field.ObjectClass, "");
                }
                break;
            case "INTERVAL":
                if(!(this is DataSimulation) && !(this is Simulation) && !(this is Experimental) && !(this is Data)) {
                    pools.ErrorsWrite(field.Line, 1110, field.ObjectClass, "A interval object must be a subtopic only of Simulation, DataSimulation, Experimental or Data");
                    return false;
                }
                CountChildrenList[1]++;
                // Example: three intervals exist from the last parse. The second Interval child
                // makes the count 2, so intervals[1] is updated, while a fourth child would be
                // appended. AssignChildrenList later trims any entries beyond the count.
                if((intervals ??= new List<Interval>()).Count < CountChildrenList[1]) {
                    intervals.Add(new Interval(field));
                } else {
                    intervals[CountChildrenList[1] - 1].Update(field);
                }
                break;
            default:
                // Any other class is offered as a background function. The helper advances the ref
                // counter, and its last argument tells it whether this block is an
                // ExperimentalBase.
                return FunctionBase.FunctionConstruct(field, ref backgrounds, ref CountChildrenList[0], this is ExperimentalBase);
            }
            return true;
        }

        /// <summary>
        /// Drops entries left over from a longer previous parse (for example, three stored
        /// backgrounds with CountChildrenList[0] = 2 lose the third), then exposes both lists as
        /// ObjectBase lists; a null list stays null.
        /// </summary>
        protected override void AssignChildrenList() {
            if(backgrounds?.Count > CountChildrenList[0])
                backgrounds.RemoveRange(CountChildrenList[0], backgrounds.Count - CountChildrenList[0]);
            if(intervals?.Count > CountChildrenList[1])
                intervals.RemoveRange(CountChildrenList[1], intervals.Count - CountChildrenList[1]);
            this.ChildrensList[0] = backgrounds?.Cast<ObjectBase>()?.ToList();
            this.ChildrensList[1] = intervals?.Cast<ObjectBase>()?.ToList();
        }

        /// <summary>
        /// When a region object exists but no ExcludeRegion child was counted, it is dropped and
        /// hadExclude is set so the data are reprocessed without it. On a later pass that still
        /// finds none, hadExclude is cleared.
        /// </summary>
        protected override void VerifyCountChildren() {
            if(excludeRegion != null && CountChildren[0] == 0) {
                hadExclude = true;
                excludeRegion = null;
            } else if(excludeRegion == null && hadExclude) {
                hadExclude = false;
            }
            base.VerifyCountChildren();
            IsBlockChange = false;
        }

        /// <summary>
        /// Simulation and DataSimulation only check their variables, unless calculation is switched
        /// off, and interval-model blocks check them too. Every non-simulation block sets
        /// changeObject, so the next ProcessDataFilesBeforeCalcule rereads its parameters.
        /// </summary>
        protected override void AllwaysAfterProcess() {
            if(pools.IsCancel)
                return;
            if(this is Simulation || this is DataSimulation) {
                if(pools.IsNoCalculeSimulation)
                    return;
                verifyVariableFit();
                return;
            }
            if(IsIntervalModel) {
                verifyVariableFit();
            }
            changeObject = true;
        }

        /// <summary>
        /// Gate for most recomputation: true when the exclude region changed (or was removed) or
        /// any file reader reports changed data.
        /// </summary>
        public bool XYEChanged {
            get {
                if(isExcludeChange) return true;
                for(int i = 0; i < XYEFileInfo.Count; i++) {
                    if(this.XYEFileInfo[i].XYEChanged) {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// True quando o bloco tem intervalos e nenhum arquivo de dados: calcula somente o modelo teórico (X, Yc).
        /// </summary>
        public bool IsIntervalModel {
            // Set only by VerifyProcess, so that must run before ProcessParameters and
            // ProcessDataFilesBeforeCalcule, which both read it.
            get;
            protected set;
        }
        /// <summary>
        /// True se algum parâmetro do bloco contém extensão de arquivo (modo clássico).
        /// </summary>
        protected bool HasFileParameters() {
            if(Parameters == null)
                return false;
            for(int p = 0; p < Parameters.Count; p++) {
                // A parameter counts as a file when Path.GetExtension returns text: "data.xye"
                // does, "Sample A" does not. A null value is treated as empty.
                if(!string.IsNullOrWhiteSpace(Path.GetExtension(Parameters[p].ValueString ?? "")))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// (Std) Lê os arquivos de dados experimentais, corrige os dados, aplica a região excluída e prepara os vetores e os pesos antes do cálculo.
        /// </summary>
        public void ProcessDataFilesBeforeCalcule() {
            // Parameters are reread only after AllwaysAfterProcess flagged a change. Simulations
            // and interval-model blocks stop here because they have no data files to read.
            if(changeObject) {
                this.ProcessParameters();
                changeObject = false;
            }
            if(this is Simulation || this is DataSimulation || IsIntervalModel) { 
                return;
            }
            // Order matters: the files are read first, then GetXYMinMax fills the steps and ranges
            // that CorrectExperimentalData uses for sorting and overlap trimming.
            GetExperimentalData();

            GetXYMinMax();
            CorrectExperimentalData();

            if(pools.IsCancel) return;
            // The exclude region runs only for real data that changed. It edits the shared carrier
            // arrays, so ranges, steps and NPoints are found again afterwards.
            if(excludeRegion != null &&!pools.IsSimulation && XYEChanged) {
                excludeRegion.PreCalculateNode();
                if(pools.IsCancel) return;
                excludeRegion.PreCalcule(carrierExp.carrierCalc);
                if(pools.IsCancel) return;
                excludeRegion.Calcule(carrierExp.carrierCalc);
                if(pools.IsCancel) return;
                GetXYMinMax();
                if(pools.IsCancel) return;
            }
            // Arrays are sized only after the exclude region has settled X, and the weights come
            // last because they need the final shape.
            PreparaArraysToCalcule();
            CalculeW();
        }
        /// <summary>
        /// Intervalos e arquivos de dados não podem ser usados juntos nessa classe; no modo de intervalos eles não podem ter nome de arquivo.
        /// Verifica também intervalos com o mesmo nome de arquivo.
        /// </summary>
        protected override void VerifyProcess() {
            // Example: two Interval children and no file parameter set IsIntervalModel. Intervals
            // together with a file name report error 2500 and leave the block in file mode.
            if(this is Experimental || this is Data) {
                bool hasFileParams = HasFileParameters();
                bool hasIntervals = intervals?.Count > 0;
                this.IsIntervalModel = hasIntervals && !hasFileParams;
                if(hasIntervals && hasFileParams) {
                    pools.ErrorsWrite(Line, 2500, ObjectClass,
                        "Interval and data files can't be used together. Use Interval alone (no data file) to compute only the theoretical model (X, Yc).");
                }
                if(IsIntervalModel) {
                    for(int i = 0; i < intervals.Count; i++) {
                        if(intervals[i].HasFileName) {
                            pools.ErrorsWrite(intervals[i].Line, 2500, ObjectClass,
                                "Interval inside Experimental/Data must not have a file name (this mode does not write files). Use \"Interval xi xf step [noise]\".");
                        }
                    }
                }
            }
            if(pools.IsNoCalculeSimulation)
                return;
            // Outside interval mode, every pair of intervals with an equal FileName is recorded
            // once. In the message the names are joined like this: a.xye, b.xye and c.xye give
            // "a.xye; b.xye or c.xye".
            if(!IsIntervalModel) {
                if(intervals?.Count > 1) {
                    List<string> intervalFiles = new List<string>();
                    for(int i = 0, j; i < (intervals.Count - 1); i++) {
                        for(j = i + 1; j < intervals.Count; j++) {
                            if(intervals[i].FileName == intervals[j].FileName && !intervalFiles.Contains(intervals[i].FileName)) {
                                intervalFiles.Add(intervals[i].FileName);
                            }
                        }
                    }
                    if(intervalFiles.Count > 0) {
                        string inter = string.Empty;
                        for(int i = 0; i < intervalFiles.Count; i++) {
                            if(!string.IsNullOrWhiteSpace(inter)) {
                                if(intervalFiles[i] != intervalFiles.Last()) {
                                    inter += "; ";
                                } else {
                                    inter += " or ";
                                }
                            }
                            inter += intervalFiles[i];
                        }
                        pools.ErrorsWrite(Line, 2500, ObjectClass, string.Format(CultureInfo.InvariantCulture, "Intervals with same file names: {0}", inter));
                    }
                }
            }
        }

        /// <summary>
        /// Runs only when the data changed and X has a non-empty first array. Outer arrays are
        /// reallocated when any count differs from X, then inner arrays are reallocated per index
        /// when lengths differ. Y is allocated only in simulation mode, since otherwise it comes
        /// from the files.
        /// </summary>
        protected void PreparaArraysToCalcule() {
            if(pools.IsCancel) return;
            if(!this.XYEChanged) return;
            if(X == null) return;
            if(X.Length == 0) { return; }
            if(X[0] == null) return;
            if(X[0].Length == 0) { return; }
            if(yc == null || yc.Length != X.Length || Y == null || Y.Length != X.Length) {
                if(pools.IsSimulation)
                    Y = new double[X.Length][];
                yc = new double[X.Length][];
                yb = new double[X.Length][];
                re = new double[X.Length][];
                yDeriv = new double[X.Length][];
            }
            for(int i = 0; i < yc.Length; i++) {
                if(yc[i] == null || yc[i].Length != X[i].Length || Y[i] == null || Y[i].Length != X[i].Length) {
                    if(pools.IsSimulation)
                        Y[i] = new double[X[i].Length];
                    yc[i] = new double[X[i].Length];
                    yb[i] = new double[X[i].Length];
                    re[i] = new double[X[i].Length];
                    yDeriv[i] = new double[X[i].Length];
                }
            }
        }

        /// <summary>
        /// Mensagem para quando o arquivo de dados não tem a coluna usada no peso dos pontos.
        /// </summary>
        private static string MissingColumnMessage(string column) {
            return "The data file has no " + column + " column to weight the points: a file with two columns has none, and a constant third column is discarded when the file is read. Use WeightPoint Unit for this data.";
        }
        /// <summary>
        /// Metodo que calcula a matriz de pesos dos pontos experimentais w.
        /// Dependendo do WeightPoint os pesos são 1, 1/Y, 1/E² ou E
        /// </summary>
        protected void CalculeW() {
            // Example: with YSigma, Y = 4 gives weight 0.25 and Y = 0 gives 1E+12. With
            // E_ErrorSigma, E = 0.5 gives 4 and E = 0 gives infinity. With Unit the weight is |E|,
            // so E = −2 gives 2 and E = 0 gives 0.
            if(this.X == null) return;
            // Nothing is done in simulation mode, or when the weights are still valid and the data
            // unchanged.
            if((!recalculeW && !XYEChanged) || pools.IsSimulation) return;
            if(w == null || w.Length != X.Length) {
                w = new double[X.Length][];
            }
            for(int i = 0; i < w.Length; i++) {
                // A null X entry ends the method before any weight is written.
                if(this.X[i] == null) { return; }
                if(w[i] == null || w[i].Length != X[i].Length) {
                    w[i] = new double[X[i].Length];
                }
            }
            // XEErrors collects the indices of zero weights (Unit case) and YZeroErros those of
            // infinite or substituted weights. Both are reported after the switch together with
            // their x values.
            List<int[]> XEErrors = new List<int[]>();
            List<int[]> YZeroErros = new List<int[]>();
            switch(this.WeigthPoint) {
            case EnumeratorProperty.None:
                for(int i = 0; i < w.Length; i++) {
                    for(int j = 0; j < w[i].Length; j++) {
                        w[i][j] = 1;
                    }
                }
                break;
            case EnumeratorProperty.YSigma:
                for(int i = 0; i < w.Length; i++) {
                    for(int j = 0; j < w[i].Length; j++) {
                        w[i][j] = Math.Abs(1 / Y[i][j]);
                        // A zero intensity would give an infinite weight, so it is replaced by
                        // 1E+12 and its position recorded for the message below.
                        if(Y[i][j] == 0) {
                            w[i][j] = 1E+12;
                            YZeroErros.Add(new int[] { i, j });
                        }
                    }
                }
                break;
            case EnumeratorProperty.E_ErrorSigma:
                // Here haveE flags a mismatch: missing errors, or an error array count different
                // from X, end the method with error 140.
                bool haveE = false;
                if(E == null || E.Length != X.Length) {
                    haveE = true;
                } else {
                    for(int i = 0; i < E.Length; i++) {
                        // A null error array means the file had no error column. This is reported
                        // with the WeightPoint property's line and class when they are known, and
                        // the object's own otherwise.
                        if(E[i] == null) {
                            pools.ErrorsWrite(Properties[0].Line != 0 ? Properties[0].Line : Line, 140,
                                !String.IsNullOrWhiteSpace(Properties[0].ObjectClass) ? Properties[0].ObjectClass : ObjectClass,
                                MissingColumnMessage("error"));
                            return;
                        }
                        if(w[i].Length != X[i].Length) {
                            haveE = true;
                            break;
                        }
                    }
                }
                if(haveE) {
                    pools.ErrorsWrite(Properties[0].Line != 0 ? Properties[0].Line : Line, 140,
                        !String.IsNullOrWhiteSpace(Properties[0].ObjectClass) ? Properties[0].ObjectClass : ObjectClass,
                        "Number of errors data is different from the number of x data");
                    return;
                }
                // eZero stays true only if every error value is zero, which is then reported as a
                // file without error data.
                bool eZero = true;
                bool encE = false;
                for(int i = 0; i < w.Length; i++) {
                    for(int j = 0; j < w[i].Length; j++) {
                        // Weights are 1/E². A zero error divides by zero and is recorded in
                        // YZeroErros rather than stopping the loop.
                        w[i][j] = 1 / Math.Pow(E[i][j], 2);
                        if(E[i][j] != 0) {
                            if(eZero) { eZero = false; }
                        }
                        if(E[i][j] == 0) {
                            if(!encE) {
                                encE = true;
                            }

                            YZeroErros.Add(new int[] { i, j });
                        }
                    }
                }
                if(eZero) {
                    pools.ErrorsWrite(Properties[0].Line != 0 ? Properties[0].Line : Line, 140,
                        !String.IsNullOrWhiteSpace(Properties[0].ObjectClass) ? Properties[0].ObjectClass : ObjectClass,
                        "Experimental data file don't have errors data");
                }
                break;
            case EnumeratorProperty.Unit:
                // Same shape checks as the E_ErrorSigma case, here with eZNeg as the mismatch flag
                // and a message naming the weight column.
                bool eZNeg = false;
                bool haveWC = false;
                if(E == null || E.Length != X.Length) {
                    eZNeg = true;
                } else {
                    for(int i = 0; i < E.Length; i++) {
                        if(E[i] == null) {
                            pools.ErrorsWrite(Properties[0].Line != 0 ? Properties[0].Line : Line, 140, !String.IsNullOrWhiteSpace(Properties[0].ObjectClass) ? Properties[0].ObjectClass : ObjectClass, MissingColumnMessage("weight"));
                            return;
                        }
                        if(w[i].Length != X[i].Length) {
                            eZNeg = true;
                            break;
                        }
                    }
                }
                if(eZNeg) {
                    pools.ErrorsWrite(Properties[0].Line != 0 ? Properties[0].Line : Line, 140, !String.IsNullOrWhiteSpace(Properties[0].ObjectClass) ? Properties[0].ObjectClass : ObjectClass, "Number of errors data is different from the number of x data");
                    return;
                }
                // haveWC starts true and is cleared by the first nonzero weight, so it survives
                // only when every weight is zero.
                haveWC = true;
                encE = false;
                for(int i = 0; i < w.Length; i++) {
                    for(int j = 0; j < w[i].Length; j++) {
                        w[i][j] = Math.Abs(E[i][j]);
                        if(E[i][j] != 0) {
                            if(haveWC)
                                haveWC = false;
                        }
                        if(E[i][j] == 0) {
                            if(!encE) {
                                encE = true;
                            }
                            XEErrors.Add(new int[] { i, j });
                        }
                    }
                }
                if(haveWC) {
                    pools.ErrorsWrite(Properties[0].Line != 0 ? Properties[0].Line : Line, 140, !String.IsNullOrWhiteSpace(Properties[0].ObjectClass) ? Properties[0].ObjectClass : ObjectClass, "Experimental data file don't have weights data");
                }
                break;
            default:
                throw new NotImplementedException("WeigthPoint não foi implementado");
            }
            recalculeW = false;
            string combined;
            // Infinite weights are an error that lists their x positions in G8 invariant form,
            // such as "12.5, 30.02", with a hint chosen by the weighting mode.
            if(YZeroErros.Count > 0) {
                double[] valuesAtZero = new double[YZeroErros.Count];
                for(int i = 0; i < YZeroErros.Count; i++) {
                    valuesAtZero[i] = X[YZeroErros[i][0]][YZeroErros[i][1]];
                }
                string xValues = string.Join(", ", valuesAtZero.Select(i => i.ToString("G8", CultureInfo.InvariantCulture)));
                if(WeigthPoint == EnumeratorProperty.YSigma) {
                    combined = $"{Environment.NewLine}This can happen when y data is zero.";
                } else if(WeigthPoint == EnumeratorProperty.E_ErrorSigma) {
                    combined = $"{Environment.NewLine}This can happen when error data is zero.";
                } else { combined = string.Empty; }
                string message = "Some weight of experimental data is Infinity at x = " + xValues + "." + combined + Environment.NewLine + "Verify your data files.";
                pools.ErrorsWrite(Line, 140, ObjectClass, message);
            }
            //Flags presence of error data with 0 value in experimental data
            if(XEErrors.Count > 0) {
                double[] valuesAtZero = new double[XEErrors.Count];
                for(int i = 0; i < XEErrors.Count; i++) {
                    valuesAtZero[i] = X[XEErrors[i][0]][XEErrors[i][1]];
                }
                string xValues = string.Join(", ", valuesAtZero.Select(i => i.ToString("G8", CultureInfo.InvariantCulture)));
                if(WeigthPoint == EnumeratorProperty.Unit) {
                    combined = " This can happen when weight data is zero.";
                } else {
                    combined = string.Empty;
                }
                string message = "Some weight of experimental data is zero at x = " + xValues + "." + combined + " Verify your data files. This point(s) will not contribute to the calculation.";
                // Zero weights only produce a terminal note, not an error; those points keep
                // weight 0.
                pools.TerminalWrite(TerminalLevel, message);
            }
        }
        /// <summary>
        /// (Std) Reseta as variáveis que conterão os dados para que realmente sentejam calculados na filha - Value pode ser
        /// virtual e isso pode não ser feito.
        /// </summary>
        protected virtual void Reset() {
            // Clears the child lists in place, so holders of the same list instances see them
            // empty, then drops the computed arrays.
            this.backgrounds?.Clear();
            this.intervals?.Clear();
            this.ResetArrays();
        }
        /// <summary>
        /// X, Y and E are cleared only in simulation mode, since otherwise they come from files and
        /// are reread. Derivative buffers are dropped, and recalculeW is set so the next CalculeW
        /// rebuilds the weights.
        /// </summary>
        protected virtual void ResetArrays() {
            if(pools.IsSimulation) {
                this.X = null;
                this.Y = null;
                this.E = null;
            }
            w = null;
            yb = null;
            re = null;
            yc = null;
            yDeriv = null;
            yDerivPositivoBuf = null;
            yDerivNegativoBuf = null;
            recalculeW = true;
        }
        protected virtual void ResetCounts() {
            this.IsBlockChange = false;
            isExcludeChange = false;
        }


        /// <summary>
        /// Set by AllwaysAfterProcess and consumed once by ProcessDataFilesBeforeCalcule, which
        /// reruns ProcessParameters and clears it.
        /// </summary>
        private bool changeObject = false;

        /// <summary>
        /// Checked right after SetXSL in CalculeIntervalModel; a true value stops the model before
        /// any pattern is computed.
        /// </summary>
        protected bool profileWindowBelowDataStep = false;

        /// <summary>
        /// Per array, the indices of points not above the last accepted x. Filled only for
        /// Experimental in GetXYMinMax and counted into error 150.
        /// </summary>
        private List<int>[] wrongPoints;

        /// <summary>
        /// Copy of yc taken by SaveYcBeforeOptimization. When only one side of a finite difference
        /// can be used, CalculeYDeriv takes it as the other side.
        /// </summary>
        private double[][] ycOldToDerivative;

        /// <summary>
        /// (std) Lê os parâmetros do objeto: o rótulo e os arquivos de dados experimentais
        /// </summary>
        protected void ProcessParameters() {
            // Only Experimental and Data may call this. The first pass counts file and non-file
            // parameters, and the second assigns them. Example: ["Sample A", "a.xye", "b.xye"]
            // sets Label to "Sample A" and keeps two readers, while a non-file parameter at any
            // index but 0 reports error 2410.
            if(this is Simulation || this is DataSimulation) {
                throw new NotImplementedException();
            }
            int valueFileInt = 0;
            int labelInt = 0;
            if(Parameters != null) {
                for(int i = 0; i < Parameters.Count; i++) {
                    if(!string.IsNullOrWhiteSpace(Path.GetExtension(Parameters[i].ValueString))) {
                        valueFileInt++;
                    } else
                        labelInt++;
                }
            }
            // Without file parameters, an interval-model block drops its readers and stops. Any
            // other block reports error 1143 and continues, so later checks may add more messages.
            if(valueFileInt == 0) {
                if(IsIntervalModel) {
                    XYEFileInfo?.Clear();
                    return;
                }
                pools.ErrorsWrite(Line, 1143, ObjectClass, "No file name was passed as a parameter");
            }
            // Exactly one label is expected: none clears a previous Label, and more than one is
            // error 1132.
            if(labelInt != 1) {
                if(labelInt == 0 && !string.IsNullOrWhiteSpace(Label)) {
                    Label = string.Empty;
                } else if(labelInt > 1) {
                    pools.ErrorsWrite(Line, 1132, ObjectClass, "Only one parameter type label");
                }
            }
            if(pools.IsCancel) {
                return;
            }
            valueFileInt = 0;
            for(int i = 0; i < Parameters.Count; i++) {
                if(i == 0 && string.IsNullOrWhiteSpace(Path.GetExtension(Parameters[i].ValueString))) {
                    Label = Parameters[i].ValueString;
                    continue;
                }
                if(!string.IsNullOrWhiteSpace(Path.GetExtension(Parameters[i].ValueString))) {
                    valueFileInt++;
                    try {
                        if(XYEFileInfo == null)
                            XYEFileInfo = new List<DataFileReader>();
                        // Readers are reused by position: a new one is created only when there are
                        // more files than readers; otherwise the existing reader gets the new
                        // path.
                        if(XYEFileInfo.Count < valueFileInt) {
                            XYEFileInfo.Add(new DataFileReader(Path.Combine(pools.Folder, Parameters[i].ValueString)));
                            if(pools.IsCancel) {
                                return;
                            }
                        } else {
                            this.XYEFileInfo[valueFileInt - 1].SetPathFile(Path.Combine(pools.Folder, Parameters[i].ValueString));
                        }
                        if(labelInt == 0 && !string.IsNullOrWhiteSpace(Label))
                            Label = Parameters[i].ValueString;
                    }
                    catch(DirectoryNotFoundException er) {
                        pools.ErrorsWrite(Line, 120, ObjectClass, string.Format("Directory not found: {0}", er.Message));
                        return;
                    }
                    catch(FileNotFoundException er) {
                        pools.ErrorsWrite(Line, 110, ObjectClass, string.Format("File not found: {0}", er.Message));
                        return;
                    }
                    catch(NotSupportedException er) {
                        pools.ErrorsWrite(Line, 130, ObjectClass, string.Format("File format not supported or corrupted: {0}", er.Message));
                        return;
                    }
                } else {
                    pools.ErrorsWrite(Line, 2410, ObjectClass, string.Format(CultureInfo.InvariantCulture, "Parameter (index {0}) don't have file name format, must have a extension (exemple \".xye\")", i));
                }
            }
            // Readers beyond the current file count, left from an earlier parse with more files,
            // are removed so X keeps one array per file.
            if(XYEFileInfo.Count > valueFileInt) {
                XYEFileInfo.RemoveRange(valueFileInt, XYEFileInfo.Count - valueFileInt);
            }
        }

        /// <summary>
        /// (Std) Método que lê os arquivos de dados experimentais e atribui os vetores X, Y e E
        /// </summary>
        protected void GetExperimentalData() {
            // Every reader is processed first, and any message it returns is written as error 110.
            // The arrays are reread only when one is missing or the data changed.
            if(pools.IsCancel)
                return;
            if(XYEFileInfo == null || XYEFileInfo.Count == 0)
                return;
            for(int i = 0; i < XYEFileInfo.Count; i++) {
                string str = XYEFileInfo[i].Process();
                if(str.IsNotNullOrWhiteSpace()) {
                    pools.ErrorsWrite(0, 110, "", str);
                }
            }
            if(X != null && Y != null && E != null && !this.XYEChanged)
                return;
            // The outer arrays are replaced when the file count changed. Each inner array is then
            // replaced through the out arguments of ReadXYE, with parse errors forwarded to pools.
            if(X == null || X.Length != XYEFileInfo.Count || Y == null || Y.Length != XYEFileInfo.Count || E == null || E.Length != XYEFileInfo.Count) {
                X = new double[XYEFileInfo.Count][];
                Y = new double[XYEFileInfo.Count][];
                E = new double[XYEFileInfo.Count][];
            }
            for(int i = 0; i < XYEFileInfo.Count; i++) {
                var readErrors = new List<Error>();
                PPT.ReadXYE(XYEFileInfo[i].XYEText, out X[i], out Y[i], out E[i], readErrors);
                readErrors.ForEach(pools.ErrorsWrite);
            }
        }

        protected virtual bool recalculeXSL {
            get;
            set;
        }

        /// <summary>
        /// Data and DataSimulation need nothing here; any other class must override it, otherwise
        /// it throws.
        /// </summary>
        protected virtual void SetXSL() {
            if(this is DataSimulation || this is Data)
                return;
            throw new NotImplementedException();
        }

        /// <summary>
        /// In simulation mode it always runs and takes y extrema from yc, since there is no
        /// measured Y. Otherwise it runs only when the data changed and uses Y.
        /// </summary>
        protected void GetXYMinMax() {
            if(!pools.IsSimulation) {
                if(pools.IsCancel)
                    return;
                if(!this.XYEChanged)
                    return;
            }
            if(X == null) return;
            if(X.Length == 0) { return; }
            if(X[0] == null) return;
            if(X[0].Length == 0) { return; }
            // Sentinels: any real value replaces them on the first comparison.
            carrierExp.carrierCalc.XMin = new Point() { X = double.MaxValue };
            carrierExp.carrierCalc.XMax = new Point() { X = double.MinValue };
            carrierExp.carrierCalc.YMin = new Point() { Y = double.MaxValue };
            carrierExp.carrierCalc.YMax = new Point() { Y = double.MinValue };
            steps = new double[X.Length];
            NPoints = 0;
            wrongPoints = null;
            for(int i = 0; i < X.Length; i++) {
                if(X[i] == null || X[i].Length == 0) {
                    steps[i] = double.NaN;
                    continue;
                }
                // Candidate step from the first two points, rounded to 12 decimals; each later
                // spacing must match it or the array's step becomes NaN. Example: 10.00, 10.02,
                // 10.04 gives 0.02, while 10.00, 10.02, 10.05 gives NaN.
                double sa = X[i].Length >= 2 ? Math.Round(X[i][1] - X[i][0], 12) : double.NaN;
                NPoints += X[i].Length;
                if(pools.IsSimulation) {
                    for(int j = 0; j < X[i].Length; j++) {
                        if(carrierExp.carrierCalc.XMin.X > X[i][j]) {
                            carrierExp.carrierCalc.XMin.X = X[i][j];
                            carrierExp.carrierCalc.XMin.Y = yc[i][j];
                        }
                        if(carrierExp.carrierCalc.XMax.X < X[i][j]) {
                            carrierExp.carrierCalc.XMax.X = X[i][j];
                            carrierExp.carrierCalc.XMax.Y = yc[i][j];
                        }
                        if(carrierExp.carrierCalc.YMin.Y > yc[i][j]) {
                            carrierExp.carrierCalc.YMin.Y = yc[i][j];
                            carrierExp.carrierCalc.YMin.X = X[i][j];
                        }
                        if(carrierExp.carrierCalc.YMax.Y < yc[i][j]) {
                            carrierExp.carrierCalc.YMax.Y = yc[i][j];
                            carrierExp.carrierCalc.YMax.X = X[i][j];
                        }
                        if(!double.IsNaN(sa)) {
                            if(j < (X[i].Length - 1)) {
                                if(Math.Round(X[i][j + 1] - X[i][j], 12) != sa) {
                                    sa = double.NaN;
                                }
                            }
                        }
                    }
                } else {
                    // pBefore is the last index accepted as ascending. Example X = [1, 2, 1.5, 3]:
                    // 2 > 1, so pBefore = 1; 1.5 ≤ 2 marks index 2 as wrong; 3 > X[1] = 2 is
                    // accepted, so only index 2 is reported.
                    int pBefore = 0;
                    for(int j = 0; j < X[i].Length; j++) {
                        if(carrierExp.carrierCalc.XMin.X > X[i][j]) {
                            carrierExp.carrierCalc.XMin.X = X[i][j];
                            carrierExp.carrierCalc.XMin.Y = Y[i][j];
                        }
                        if(carrierExp.carrierCalc.XMax.X < X[i][j]) {
                            carrierExp.carrierCalc.XMax.X = X[i][j];
                            carrierExp.carrierCalc.XMax.Y = Y[i][j];
                        }
                        if(carrierExp.carrierCalc.YMin.Y > Y[i][j]) {
                            carrierExp.carrierCalc.YMin.Y = Y[i][j];
                            carrierExp.carrierCalc.YMin.X = X[i][j];
                        }
                        if(carrierExp.carrierCalc.YMax.Y < Y[i][j]) {
                            carrierExp.carrierCalc.YMax.Y = Y[i][j];
                            carrierExp.carrierCalc.YMax.X = X[i][j];
                        }
                        if(j < (X[i].Length - 1)) {
                            if(!double.IsNaN(sa)) {
                                if(Math.Abs(X[i][j + 1] - X[i][j] - sa) > 0.000000000001) {
                                    sa = double.NaN;
                                }
                            }
                            if(this is Experimental) {
                                if(pBefore == j && X[i][j + 1] <= X[i][j] ||
                                     pBefore < j && X[i][j + 1] <= X[i][pBefore]) {
                                    if(wrongPoints == null) { wrongPoints = new List<int>[X.Length]; }
                                    if(wrongPoints[i] == null) { wrongPoints[i] = new List<int>(); }
                                    wrongPoints[i].Add(j + 1);
                                } else {
                                    pBefore = j + 1;
                                }
                            }
                        }

                    }
                }
                if(!double.IsNaN(sa)) {
                    steps[i] = Math.Round(sa, 12);
                } else {
                    steps[i] = double.NaN;
                }
            }
            int cont = 0;
            for(int i = 0; i < wrongPoints?.Length; i++) {
                if(wrongPoints[i]?.Count > 0) {
                    cont += wrongPoints[i].Count;
                }
            }
            // The percentage uses integer arithmetic on cont and NPoints: for example, 50 wrong
            // points with NPoints 950 give 5000 / 1000 = 5.
            if(cont > 0) {
                pools.ErrorsWrite(Line, 150, ObjectClass, string.Format(CultureInfo.InvariantCulture, "{0} ({1}%) points of experimental data are not in ascending order", cont, (100 * cont / (cont + NPoints)).ToString("G2", CultureInfo.InvariantCulture)));
            }
        }
        
        /// <summary>
        /// Método que ordena os arquivos experimentais e remove os pontos sobrepostos entre eles.
        /// </summary>
        protected void CorrectExperimentalData() {
            // Only Experimental blocks are corrected, and only when the data changed.
            if(!(this is Experimental))
                return;
            if(pools.IsCancel)
                return;
            if(!this.XYEChanged)
                return;
            // Adjacent arrays are swapped whenever the first starts later, or starts at the same x
            // but ends later than the next; after each swap the scan restarts at 0. Example with
            // starts 30, 10, 20: swap to 10, 30, 20, restart, then swap to 10, 20, 30.
            int i = 0;
            bool ordWrong = false;
            while(i < X.Length - 1) {
                if(X[i][0] > X[i + 1][0] || X[i][0] == X[i + 1][0] && X[i + 1].Last() < X[i].Last()) {
                    double[] Xp = X[i];
                    double[] Yp = Y[i];
                    double[] Ep = E[i];
                    X[i] = X[i + 1];
                    X[i + 1] = Xp;
                    Y[i] = Y[i + 1];
                    Y[i + 1] = Yp;
                    E[i] = E[i + 1];
                    E[i + 1] = Ep;
                    if(!ordWrong)
                        ordWrong = true;
                    i = 0;
                    continue;
                }
                i++;
            }
            // For each pair where array i ends after array i+1 starts, posXiUPerX[i] becomes the
            // last index of array i whose x lies below the next start. The walk begins at the
            // index from GetIndexX and steps back while x is still at or above that start; -1
            // means no overlap.
            int[] posXiUPerX = new int[X.Length - 1];
            bool posX = false;
            for(i = 0; i < X.Length - 1; i++) {
                posXiUPerX[i] = -1;
                if(X[i].Last() > X[i + 1][0]) {
                    posXiUPerX[i] = NumericMethods.GetIndexX(X, X[i + 1][0], i, steps);
                    if(posXiUPerX[i] > 0) {
                        while(posXiUPerX[i] > 0 && X[i][posXiUPerX[i]] >= X[i + 1][0]) {
                            posXiUPerX[i]--;
                        }
                    }
                    if(!posX)
                        posX = true;
                }
            }
            if(posX) {
                int numPoint = 0;
                // Pairs are handled from the last one backwards, so removing a whole array at i
                // never shifts arrays whose pairs are still to come. A positive index keeps points
                // 0..pos, and index 0 removes array i. Example: array 0 with x = 0..40 step 1,
                // overlapping a file that starts at 35.5, ends at index 35, keeps 36 points and
                // counts 5 removed.
                for(i = posXiUPerX.Length - 1; i >= 0; i--) {
                    if(posXiUPerX[i] > -1) {
                        numPoint += X[i].Length - posXiUPerX[i] - 1;
                        if(posXiUPerX[i] > 0) {
                            double[] tempX = new double[posXiUPerX[i] + 1];
                            double[] tempY = new double[posXiUPerX[i] + 1];
                            double[] tempE = E[i] == null ? null : new double[posXiUPerX[i] + 1];
                            NumericMethods.CopyArray(X[i], tempX, 0, tempX.Length);
                            NumericMethods.CopyArray(Y[i], tempY, 0, tempY.Length);
                            if(tempE != null) NumericMethods.CopyArray(E[i], tempE, 0, tempE.Length);
                            X[i] = tempX;
                            Y[i] = tempY;
                            E[i] = tempE;
                        } else {
                            double[][] newX, newY, newE;
                            newX = new double[X.Length - 1][];
                            newY = new double[X.Length - 1][];
                            newE = new double[X.Length - 1][];
                            int numOut = 0;
                            for(int j = 0; j < X.Length; j++) {
                                if(j != i) {
                                    newX[numOut] = X[j];
                                    newY[numOut] = Y[j];
                                    newE[numOut] = E[j];
                                    numOut++;
                                }
                            }
                            X = newX;
                            Y = newY;
                            E = newE;
                        }
                    }
                }
                pools.TerminalWrite(TerminalLevel, string.Format(CultureInfo.InvariantCulture, "Different data files with overlapped x range. {0} points were removed", numPoint));
            }
            // Sorting or trimming changed the arrays, so ranges, steps and NPoints are found again
            // before the limits below are checked.
            if(ordWrong || posX) {
                GetXYMinMax();
            }
            if((this is ExperimentalBase && carrierExp.carrierCalc.XMin.X < 0 || carrierExp.carrierCalc.XMax.X > 180)) {
                pools.ErrorsWrite(Line, 150, ObjectClass, "Experimental data with x outside of the limits 0 and 180 2Theta");
            }
            if((this is ExperimentalBase && carrierExp.carrierCalc.YMin.Y < 0)) {
                pools.ErrorsWrite(Line, 150, ObjectClass, "Experimental data with y less than 0");
            }
        }
        /// <summary>
        /// (std) Faz o cálculo de uma simulação DataSimulation<br/>
        /// Métodos utilizados:
        /// <list type="bullet">
        ///     <item>
        ///     <see cref="PreCalculateNode()"/>
        ///     </item>
        ///     <item>
        ///     PreCalcule
        ///     </item>
        ///     <item>
        ///     <see cref="CalculateYc(bool)"/>
        ///     </item>
        /// </list>
        /// </summary>
        public virtual void CalculeSymulation() {
            // Unlike PreCalculate, which passes carrierExp.carrierCalc, this passes null carriers
            // to PreCalcule.
            PreCalculateNode();
            this.PreCalcule(null, null);
            CalculateYc();
        }

        /// <summary>
        /// Soma ruído gaussiano em Yc nos intervalos que definem ruído (absoluto ou em porcentagem da faixa de y).
        /// </summary>
        protected void AddNoise() {
            // Interval i is paired with array i, so the loop expects at least as many intervals as
            // arrays. A NaN Noise leaves that array without noise. In relative mode, sigma uses
            // the YMax and YMin found by the last GetXYMinMax.
            if(intervals == null)
                return;
            for(int i = 0; i < X.Length; i++) {
                if(!double.IsNaN(intervals[i].Noise)) {
                    if(isAbsoluteNoise) {
                        double sigma = intervals[i].Noise;
                        for(int j = 0; j < X[i].Length; j++) {
                            yc[i][j] = RandomMethods.RandonGaussian(yc[i][j], sigma);
                        }
                    } else {
                        double sigma = intervals[i].Noise * (carrierExp.carrierCalc.YMax.Y - carrierExp.carrierCalc.YMin.Y) / 100;
                        for(int j = 0; j < X[i].Length; j++) {
                            yc[i][j] = RandomMethods.RandonGaussian(yc[i][j], sigma);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Escreve o padrão calculado de cada intervalo com nome de arquivo: uma linha "x y" por ponto, com a coluna
        /// do erro (o sigma do ruído) quando o intervalo tem ruído.
        /// </summary>
        protected void CreateFileXYE() {
            // Loops up to the shorter of intervals and X, skipping any interval without a file
            // name. Example line with noise sigma 2: "10.02 153.7 2"; with a NaN Noise the third
            // column is left out. Invariant formatting always writes a dot as the decimal mark.
            for(int i = 0; i < intervals?.Count && i < X?.Length; i++) {
                if(!intervals[i].HasFileName)
                    continue;
                double sigma = intervals[i].Noise;
                if(!isAbsoluteNoise)
                    sigma *= (carrierExp.carrierCalc.YMax.Y - carrierExp.carrierCalc.YMin.Y) / 100;
                var text = new System.Text.StringBuilder();
                for(int j = 0; j < X[i].Length; j++) {
                    text.Append(X[i][j].ToString(CultureInfo.InvariantCulture)).Append(' ').Append(yc[i][j].ToString(CultureInfo.InvariantCulture));
                    if(!double.IsNaN(sigma))
                        text.Append(' ').Append(sigma.ToString(CultureInfo.InvariantCulture));
                    text.Append('\n');
                }
                string path = Path.Combine(pools.Folder, intervals[i].FileName);
                try {
                    File.WriteAllText(path, text.ToString());
                    pools.TerminalWrite(TerminalLevel, string.Format(CultureInfo.InvariantCulture, "Simulation written in {0}", path));
                }
                catch(Exception e) when(e is IOException || e is UnauthorizedAccessException) {
                    pools.ErrorsWrite(intervals[i].Line, 120, ObjectClass, string.Format(CultureInfo.InvariantCulture, "The file {0} could not be written: {1}", path, e.Message));
                }
            }
        }

        /// <summary>
        /// Resultados comuns de Data e Experimental: rótulo, arquivos de dados, número de pontos e funções de background.
        /// </summary>
        protected void GetResultsData(Pelrenia.Results.ResultsData results) {
            // Files are the parameters that have an extension. Each background becomes its own
            // results entry through GetterResultsObjectsMethods.
            results.Label = Label;
            results.Files = Parameters?.Select(p => p.ValueString).Where(v => !string.IsNullOrWhiteSpace(Path.GetExtension(v ?? ""))).ToList();
            results.Points = NPoints;
            results.Functions = new List<Pelrenia.Results.ResultsObjectsGeneral>();
            for(int i = 0; i < backgrounds?.Count; i++) {
                var function = new Pelrenia.Results.ResultsObjectsGeneral();
                GetterResultsObjectsMethods.GetResults(backgrounds[i], function, carrierExp.carrierCalc, null, null);
                results.Functions.Add(function);
            }
        }

        public virtual void WriteXYInterval() {
            // A Simulation without intervals gets one default interval from SetStandard; other
            // blocks report error 1143.
            if(intervals == null || intervals.Count == 0) {
                if(this is Simulation) {
                    (intervals ??= new List<Interval>()).Add(new Interval(new ObjectFields(pools)));
                    intervals.Last().SetStandard();
                    return;
                }
                pools.ErrorsWrite(Line, 1143, ObjectClass, "A interval object must be assigned");
            }
        }

        /// <summary>
        /// Monta os vetores X (e os vetores de cálculo) com passo uniforme a partir dos intervalos.
        /// </summary>
        protected void BuildUniformGridFromIntervals() {
            // Example: xi = 10, xf = 20, step = 0.02 gives round((20 − 10) / 0.02, 12) + 1 = 501
            // points. Rounding the quotient to 12 decimals first keeps a result like 499.9999999
            // from truncating to 499.
            if(intervals == null || intervals.Count == 0)
                return;
            int[] pointCounts = new int[intervals.Count];
            double[] xInitial = new double[intervals.Count];
            double[] xFinal = new double[intervals.Count];
            double[] intervalSteps = new double[intervals.Count];
            // X, yc, E and yb are replaced with fresh arrays, and E stays all zero. Y, re and
            // yDeriv are not allocated here.
            X = new double[xInitial.Length][];
            yc = new double[xInitial.Length][];
            E = new double[xInitial.Length][];
            yb = new double[xInitial.Length][];
            int decimals;
            for(int i = 0; i < pointCounts.Length; i++) {
                intervalSteps[i] = intervals[i].GetStep();
                decimals = NumbersMethods.CountDecimal(intervalSteps[i]);
                xInitial[i] = Math.Round(intervals[i].Xi, decimals);
                xFinal[i] = Math.Round(intervals[i].Xf, decimals);
                pointCounts[i] = (int)Math.Round((xFinal[i] - xInitial[i]) / intervalSteps[i], 12) + 1;
            }
            for(int i = 0; i < pointCounts.Length; i++) {
                decimals = NumbersMethods.CountDecimal(intervalSteps[i]);
                X[i] = new double[pointCounts[i]];
                yc[i] = new double[pointCounts[i]];
                E[i] = new double[pointCounts[i]];
                yb[i] = new double[pointCounts[i]];
                X[i][0] = xInitial[i];
                // Each x is computed from the start as xi + j·step and rounded to the step's
                // decimal count, so errors do not build up as they would with repeated additions.
                for(int j = 1; j < X[i].Length; j++) {
                    X[i][j] = Math.Round(X[i][0] + j * intervalSteps[i], decimals);
                }
            }
            // steps takes the interval steps unrounded. The x range is found without y values,
            // since no pattern exists yet.
            steps = intervalSteps;
            if(pools.IsCancel)
                return;
            carrierExp.carrierCalc.XMin = new Point() { X = double.MaxValue };
            carrierExp.carrierCalc.XMax = new Point() { X = double.MinValue };
            NPoints = 0;
            for(int i = 0; i < X.Length; i++) {
                NPoints += X[i].Length;
                for(int j = 0; j < X[i].Length; j++) {
                    if(carrierExp.carrierCalc.XMin.X > X[i][j]) {
                        carrierExp.carrierCalc.XMin.X = X[i][j];
                    }
                    if(carrierExp.carrierCalc.XMax.X < X[i][j]) {
                        carrierExp.carrierCalc.XMax.X = X[i][j];
                    }
                }
            }
        }

        /// <summary>
        /// Calcula somente o modelo teórico (X, Yc) a partir dos intervalos, sem arquivo de dados.
        /// </summary>
        public virtual void CalculeIntervalModel() {
            // Simulation mode is switched on for the whole run, so GetXYMinMax reads yc and the
            // data-only steps stay off. The finally block switches it back even after cancellation
            // or an exception. GetXYMinMax runs after CalculateYc so that relative noise in
            // AddNoise uses the computed range.
            if(pools.IsCancel)
                return;
            pools.SetIsSimulation(true);
            try {
                verifyCondictionsSimulation();
                if(pools.IsCancel) return;
                BuildUniformGridFromIntervals();
                if(pools.IsCancel) return;
                SetXSL();
                if(pools.IsCancel || profileWindowBelowDataStep) return;
                PreCalculateNode();
                if(pools.IsCancel) return;
                PreCalculate();
                if(pools.IsCancel) return;
                ToComputerCurrent();
                if(pools.IsCancel) return;
                CalculateYc();
                if(pools.IsCancel) return;
                GetXYMinMax();
                if(pools.IsCancel) return;
                AddNoise();
            } finally {
                pools.SetIsSimulation(false);
            }
        }

        /// <summary>
        /// Gathers the variables that GetAllVariablesDependent returns for Cell children and lists
        /// those marked for fitting, each with its line and, for numeric variables, its current
        /// value. Any such variable is error 2100.
        /// </summary>
        private void verifyVariableFit() {
            List<int> dependents = GetAllVariablesDependent(child => child is Cell);
            if(dependents.Count > 0) {
                string fitVariables = string.Empty;
                for(int i = 0; i < dependents.Count; i++) {
                    Variable variable = pools.VariablesRead(dependents[i]);
                    if(variable != null && variable.IsFit) {
                        fitVariables += $"{variable.IdentifierToTerminal()} line {variable.Line}{(variable.IsDoubleValue ? " value " + pools.EvaluateNode(variable).ToString() : string.Empty)}";
                        if(i < dependents.Count - 1) {
                            fitVariables += Environment.NewLine;
                        }
                    }
                }
                if(fitVariables.IsNotNullOrWhiteSpace()) {
                    pools.ErrorsWrite(Line, 2100, ObjectClass, "The Simulation can't have fit variables or XY Experimental dependent variables:" + Environment.NewLine + fitVariables);
                }
            }
        }

        /// <summary>
        /// Example: xi = 10, xf = 20, step = 15 fails because the step exceeds xf − xi = 10; NaN
        /// values or xf ≤ xi also fail. Errors are reported per interval and do not stop the loop.
        /// </summary>
        protected virtual void verifyCondictionsSimulation() {
            if(intervals != null) {
                for(int i = 0; i < intervals.Count; i++) {
                    double xi = intervals[i].Xi;
                    double xf = intervals[i].Xf;
                    double step = intervals[i].GetStep();
                    if(double.IsNaN(xi) || double.IsNaN(xf) || double.IsNaN(step) || xf <= xi || step > xf - xi) {
                        pools.ErrorsWrite(intervals[i].Line, 2500, ObjectClass, string.Format(CultureInfo.InvariantCulture, "X initial (xi = {0}), X final (xf = {1}) and step ({2}). Step must be positive and xi<xf, step<xf-xi", xi, xf, step));
                    }
                }
            }
        }

        public override void PreCalculateNode() {
            base.PreCalculateNode();
        }

        /// <summary>
        /// Arrays are zeroed first, because CalculateYc adds into them, unless only nodes are being
        /// calculated. Then the base object, each background and each interval prepare against the
        /// shared carrier.
        /// </summary>
        public virtual void PreCalculate() {
            if(pools.IsCancel)
                return;
            if(!pools.IsOptimize && pools.TerminalDetail) {
                ti = PelreniaStatic.SW.Elapsed;
            }
            if(X == null || X.Length == 0) {
                pools.ErrorsWrite(Line, 0, ObjectClass, string.Format(CultureInfo.InvariantCulture, "Problem in calculating the {0}, array X is null", ObjectClass));
                return;
            }
            if(!pools.OnlyCalculeNode) {
                ZeraArrays();
            }
            base.PreCalcule(carrierExp.carrierCalc, null);
            for(int i = 0; i < backgrounds?.Count; i++) {
                backgrounds[i].PreCalcule(carrierExp.carrierCalc, null);
            }
            for(int i = 0; i < intervals?.Count; i++) {
                intervals[i].PreCalcule(carrierExp.carrierCalc, null);
            }
        }

        /// <summary>
        /// Clears yc, yb, re and yDeriv in place, keeping their references, and stops at the first
        /// array index whose Y entry is null.
        /// </summary>
        protected void ZeraArrays() {
            if(yc == null || Y == null)
                return;
            for(int i = 0; i < yc.Length; i++) {
                if(Y[i] != null) {
                    Array.Clear(yc[i]);
                    Array.Clear(yb[i]);
                    Array.Clear(re[i]);
                    Array.Clear(yDeriv[i]);
                } else {
                    return;
                }
            }
        }

        /// <summary>
        /// (std) Calcula o background <see cref="Yb"/> e o soma em <see cref="Yc"/>; na derivada soma o background em yDeriv
        /// </summary>
        public virtual void CalculateYc(bool isDerivate = false) {
            // In normal mode each background writes into yb, then yb is added onto yc and the
            // residual re = Y − yc is formed point by point; for example, Y = 120 and yc = 100
            // after adding yb give re = 20. In derivative mode the backgrounds write into yDeriv
            // instead, and yc, yb and re are left alone.
            if(pools.IsCancel)
                return;
            if(!pools.IsOptimize && pools.TerminalDetail) {
                ti = PelreniaStatic.SW.Elapsed;
            }
            if(!isDerivate) {
                if(!pools.IsOptimize && pools.TerminalDetail) {
                    ti = PelreniaStatic.SW.Elapsed;
                }
                for(int j = 0; j < backgrounds?.Count; j++) {
                    backgrounds[j].CalculeYc(this.yb, carrierExp.carrierCalc, null);
                }
                if(!pools.IsOptimize && pools.TerminalDetail) {
                    pools.TerminalWrite(TerminalLevel + 1, string.Format(CultureInfo.InvariantCulture, "{0}: Cálculando Background [{1}ms]", this.GetType().Name, (PelreniaStatic.SW.Elapsed - ti).TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)));
                }
                if(pools.IsCancel)
                    return;
                if(!pools.IsOptimize && pools.TerminalDetail) {
                    ti = PelreniaStatic.SW.Elapsed;
                }
                for(int h = 0; h < this.X.Length; h++) {
                    for(int i = 0; i < this.X[h].Length; i++) {
                        yc[h][i] += yb[h][i];
                        if(Y != null)
                            re[h][i] = Y[h][i] - yc[h][i];
                    }
                }
                if(!pools.IsOptimize && pools.TerminalDetail) {
                    pools.TerminalWrite(TerminalLevel + 1, string.Format(CultureInfo.InvariantCulture, "{0}: Juntando background e phases [{1}ms]", this.GetType().Name, (PelreniaStatic.SW.Elapsed - ti).TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)));
                }
            } else {
                for(int j = 0; j < backgrounds?.Count; j++) {
                    backgrounds[j].CalculeYc(this.yDeriv, carrierExp.carrierCalc, null);
                }
            }
        }

        /// <summary>
        /// (std) Guarda os valores de <see cref="Yc"/> antes da otimização - Utilizado somente na otimização
        /// </summary>
        public void SaveYcBeforeOptimization() {
            // A deep copy, so later changes to yc during optimization leave the saved pattern
            // intact; a null yc clears the copy.
            if(yc == null) {
                ycOldToDerivative = null;
                return;
            }
            ycOldToDerivative = new double[yc.Length][];
            for(int i = 0; i < yc.Length; i++) {
                ycOldToDerivative[i] = new double[yc[i].Length];
                for(int j = 0; j < yc[i].Length; j++) {
                    ycOldToDerivative[i][j] = yc[i][j];
                }
            }
        }

        /// <summary>
        /// Hooks with empty defaults, which CalculeYDeriv calls around the numeric derivative.
        /// </summary>
        public virtual void PrepareSparseDerivative(bool dualSide) { }
        protected virtual void SetSparseDerivativeContext(int varToDeriv, bool isDualSide) { }
        protected virtual void ClearSparseDerivativeContext() { }
        /// <summary>
        /// Uses the first background that reports a direct basis index for the variable: its
        /// coefficient derivative is written into a fresh array and stored in
        /// DerivY[indexExperimental]. isGoof stays true when every value is zero. Returns false
        /// when no background has such an index or the computation fails, so the numeric path runs
        /// instead.
        /// </summary>
        protected virtual bool TryComputeAnalyticDerivative(int varToDeriv, int indexExperimental, out bool isGoof) {      
            isGoof = true;
            if(backgrounds == null || X == null) return false;
            for(int b = 0; b < backgrounds.Count; b++) {
                int basisIndex = backgrounds[b].GetDirectCoefficientBasisIndex(varToDeriv);
                if(basisIndex < 0) continue;
                double[][] Ysimp = new double[X.Length][];
                for(int h = 0; h < X.Length; h++)
                    Ysimp[h] = new double[X[h].Length];
                if(!backgrounds[b].ComputeCoefficientDerivative(basisIndex, X, Ysimp)) {
                    return false;
                }            
                for(int i = 0; i < X.Length && isGoof; i++)
                    for(int j = 0; j < X[i].Length; j++) {
                        if(Ysimp[i][j] != 0) {
                            isGoof = false;
                            break;
                        }
                    }
                pools.VariablesReadNotThreadSafe(varToDeriv).DerivY[indexExperimental] = Ysimp;
                return true;
            }
            return false;
        }

        private double[][] yDerivPositivoBuf, yDerivNegativoBuf;
        /// <summary>
        /// Reuses the buffer when its shape matches X, clearing each array; otherwise allocates new
        /// arrays. Either way, every value is 0 on return.
        /// </summary>
        private double[][] EnsureZeroedDerivBuffer(ref double[][] buffer) {
            if(buffer == null || buffer.Length != X.Length) {
                buffer = new double[X.Length][];
                for(int i = 0; i < X.Length; i++)
                    buffer[i] = new double[X[i].Length];
                return buffer;
            }
            for(int i = 0; i < X.Length; i++) {
                if(buffer[i] == null || buffer[i].Length != X[i].Length)
                    buffer[i] = new double[X[i].Length];
                else
                    Array.Clear(buffer[i]);
            }
            return buffer;
        }
        /// <summary>
        /// (std) Método que calcula e escreve na variável a derivada do Yc em relação a variável varToDeriv
        /// </summary>
        /// <param name="varToDeriv"></param> <param name="indexExperimental"></param>
        public bool CalculeYDeriv(int varToDeriv, int indexExperimental, bool isDualSide, int localTerminalLevel) {
            // Returns true when the stored derivative is all zero or the work could not be
            // completed, and false when a nonzero derivative was stored. Side codes: 'z' before
            // selection, 'P' positive shift, 'N' negative shift, 'B' both, and (char)0 when no
            // usable shift exists.
            const char autoSide = 'z';
            const char positiveSide = 'P';
            const char negativeSide = 'N';
            const char bothSides = 'B';

            if(pools.IsCancel) return false;
            if(X != null) {
                bool varDependOf = false;
                try { 
                    // An analytic result that is all zero is not used: a message is written and
                    // the finite-difference path runs instead.
                    if(TryComputeAnalyticDerivative(varToDeriv, indexExperimental, out bool isGoof)) {
                        if(isGoof) {
                            pools.TerminalWrite(TerminalLevel + localTerminalLevel + 1, $"Analytical Derivate of {pools.VariablesReadNotThreadSafe(varToDeriv).IdentifierToTerminal()} (indexExperimental={indexExperimental}) could not be computed. Discrete derivative will be used.");
                        }           
                        else {
                            return isGoof;
                        }
                    }

                    bool derivVar = true;
                    pools.Profiler.CountDerivCall();
                    // Computes the positive shift first; SelectSingleSideDeltaType compares its
                    // size with the variable's value before choosing a side.
                    pools.VariablesReadNotThreadSafe(varToDeriv).CalculeDeltaDerivative(false);
                    var deltaDerivSide = autoSide;
                    pools.VariablesReadNotThreadSafe(varToDeriv).IsCalculeDerivative = true;
                    varDependOf = pools.HasVariablesThatDependOf(varToDeriv);
                    SetSparseDerivativeContext(varToDeriv, isDualSide);
                    double deltaDerivOld = 0;
                    var yDerivPositivo = EnsureZeroedDerivBuffer(ref yDerivPositivoBuf);
                    var yDerivNegativo = EnsureZeroedDerivBuffer(ref yDerivNegativoBuf);
                    // A fresh yDeriv is allocated per call, because the array itself is stored in
                    // the variable's DerivY and must not be overwritten by the next variable's
                    // run.
                    yDeriv = new double[X.Length][];
                    for(int i1 = 0; i1 < X.Length; i1++) {
                        yDeriv[i1] = new double[X [i1].Length];
                    }
                    // Baseline of the variable problem count; any growth after a recompute means
                    // the shifted value caused problems.
                    int contVarsProblems = pools.VariablesProblemCount();


                    if(!isDualSide) {
                        deltaDerivSide = SelectSingleSideDeltaType(varToDeriv);
                        // (char)0 means no usable shift, so the method returns true without
                        // storing a derivative.
                        if(deltaDerivSide == 0) return derivVar;
                    }
                    // The non-short-circuit | makes a dual-side request always run the positive
                    // branch.
                    if((deltaDerivSide == positiveSide || deltaDerivSide == bothSides)| isDualSide) {
                        if(deltaDerivSide == bothSides) {
                            // Selecting 'B' left the negative shift applied, so the positive shift
                            // is recomputed before this side runs.
                            pools.VariablesReadNotThreadSafe(varToDeriv).CalculeDeltaDerivative(false);
                        }
                        // deltaDerivOld starts as the positive shift; the negative branch
                        // subtracts its own shift, giving the total span between both evaluations.
                        deltaDerivOld = pools.VariablesReadNotThreadSafe(varToDeriv).DeltaDeriv;
                        if(varDependOf) {
                            pools.CalculeAllVariablesThatDependOf(varToDeriv);
                        }
                        // Recomputes the full pattern into yDeriv at the shifted value; a cancel
                        // returns derivVar, which is still true here.
                        if(!RecomputePatternForDerivative()) return derivVar;
                        bool isDerivVarZero = false;
                        // The shifted pattern is copied into yDerivPositivo; a NaN anywhere marks
                        // this side as failed.
                        if(pools.VariablesProblemCount() == contVarsProblems && !pools.isCancelOptimiation) {
                            for(int i = 0; i < X.Length; i++) {
                                for(int j = 0; j < X[i].Length; j++) {
                                    if(!double.IsNaN(yDeriv[i][j])) {
                                        yDerivPositivo[i][j] = yDeriv[i][j];
                                    } else {
                                        isDerivVarZero = true;
                                        break;
                                    }
                                }
                                if(isDerivVarZero) break;
                            }
                        }
                        // On failure, the problems added since the baseline are drained and logged
                        // and the positive span is reset to 0. Unless this was a positive-only
                        // run, the derivative continues with the negative side.
                        if(pools.VariablesProblemCount() > contVarsProblems || isDerivVarZero || pools.isCancelOptimiation) {
                            deltaDerivOld = 0;
                            List<string> errCalcVar = new List<string>();
                            while(pools.VariablesProblemCount() > contVarsProblems) {
                                string str = pools.VariablesProblemRead(pools.VariablesProblemCount() - 1).GetErrorOptimizing()?.ErrorToString();
                                if(str.IsNotNullOrWhiteSpace())
                                    errCalcVar.Add(str);
                                pools.VariablesProblemRemove(pools.VariablesProblemCount() - 1);
                            }
                            pools.TerminalWrite(TerminalLevel + 1 + localTerminalLevel, string.Format("The positive side of derivative of the {0} could not be calculated.{1}{2}",
                                pools.VariablesReadNotThreadSafe(varToDeriv).ToStringWithValueLine(), isDualSide && deltaDerivSide != positiveSide ?
                                " The derivative will continue only with the other side" : string.Empty, errCalcVar.Count > contVarsProblems ? " The follow error(s) was(were) found:" : string.Empty));
                            for(int i = contVarsProblems; i < errCalcVar.Count; i++) {
                                pools.TerminalWrite(TerminalLevel + 2 + localTerminalLevel, errCalcVar[i]);
                            }
                            if(pools.isCancelOptimiation) {
                                pools.CancelOptimizationWrite(false);
                            }
                            if(deltaDerivSide != positiveSide) {
                                deltaDerivSide = negativeSide;
                            }
                        }
                    }
                    // Negative-only: the saved pre-optimization yc stands in for the positive
                    // side.
                    if(deltaDerivSide == negativeSide && ycOldToDerivative != null) {
                        yDerivPositivo = ycOldToDerivative;
                    }

                    if((deltaDerivSide == negativeSide || deltaDerivSide == bothSides)| isDualSide) {
                        pools.VariablesReadNotThreadSafe(varToDeriv).CalculeDeltaDerivative(true);
                        // Example: a positive shift of 0.01 and a negative shift of −0.01 give
                        // deltaDerivOld = 0.02; after a failed positive side the span is 0 −
                        // DeltaDeriv.
                        deltaDerivOld = deltaDerivOld - pools.VariablesReadNotThreadSafe(varToDeriv).DeltaDeriv;
                        if(varDependOf) {
                            pools.CalculeAllVariablesThatDependOf(varToDeriv);
                        }
                        if(!RecomputePatternForDerivative()) return derivVar;
                        // yDerivNegativo aliases yDeriv; CombineFiniteDifference reads each
                        // element before overwriting it in place.
                        yDerivNegativo = yDeriv;
                        bool isDerivVarZero = false;
                        if(pools.VariablesProblemCount() == contVarsProblems && !pools.isCancelOptimiation) {
                            for(int i = 0; i < X.Length; i++) {
                                for(int j = 0; j < X[i].Length; j++) {
                                    if(double.IsNaN(yDeriv[i][j])) {
                                        isDerivVarZero = true;
                                        break;
                                    }
                                }
                                if(isDerivVarZero) break;
                            }
                        }
                        // On failure the negative shift is added back, restoring the positive
                        // span. When the test below passes, the problems are drained and logged
                        // and the derivative continues with the positive side only; otherwise
                        // error 4320 is written and the method returns.
                        if(pools.VariablesProblemCount() > contVarsProblems || isDerivVarZero || pools.isCancelOptimiation) {
                            deltaDerivOld += pools.VariablesReadNotThreadSafe(varToDeriv).DeltaDeriv;
                            if(Math.Abs(deltaDerivOld) > 0.000000000001 && !(deltaDerivSide == negativeSide) | isDualSide) {
                                List<string> errCalcVar = new List<string>();
                                while(pools.VariablesProblemCount() > contVarsProblems) {
                                    string str = pools.VariablesProblemRead(pools.VariablesProblemCount() - 1).GetErrorOptimizing()?.ErrorToString();
                                    if(str.IsNotNullOrWhiteSpace())
                                        errCalcVar.Add(str);
                                    pools.VariablesProblemRemove(pools.VariablesProblemCount() - 1);
                                }
                                pools.TerminalWrite(TerminalLevel + 1 + localTerminalLevel, string.Format(
                                    "The negative side of derivative of the {0} could not be calculated.{1}{2}",
                                    pools.VariablesReadNotThreadSafe(varToDeriv).ToStringWithValueLine(),
                                    isDualSide && deltaDerivSide != negativeSide ? "The derivative will continue only with the other side" : string.Empty,
                                    errCalcVar.Count > contVarsProblems ? " The follow error(s) was(were) found:" : string.Empty));
                                for(int i = contVarsProblems; i < errCalcVar.Count; i++) {
                                    pools.TerminalWrite(TerminalLevel + 2 + localTerminalLevel, errCalcVar[i]);
                                }
                                if(pools.isCancelOptimiation) {
                                    pools.CancelOptimizationWrite(false);
                                }
                                if(deltaDerivSide != negativeSide)
                                    deltaDerivSide = positiveSide;
                            } else {
                                var variable = pools.VariablesReadNotThreadSafe(varToDeriv);
                                pools.ErrorsWrite(variable.Line, 4320, ObjectClass, "Error in calculating derivade of " + variable.ToStringWithValueLine());
                                return derivVar;
                            }
                        }
                    }

                    // Positive-only: the saved pre-optimization yc stands in for the negative
                    // side.
                    if(deltaDerivSide == positiveSide && ycOldToDerivative != null) {
                        yDerivNegativo = ycOldToDerivative;
                    }
                    long ttI = pools.Profiler.Begin();
                    // Example: y+ = 105, y− = 95 and a span of 0.02 give (105 − 95) / 0.02 = 500
                    // at that point. A cancel inside returns derivVar before the result is stored.
                    if(!CombineFiniteDifference(yDerivPositivo, yDerivNegativo, deltaDerivOld, out derivVar))
                        return derivVar;
                    pools.Profiler.EndDiff(ttI);
                    this.pools.VariablesReadNotThreadSafe(varToDeriv).DerivY[indexExperimental] = yDeriv;
                    
                    return derivVar;
                } finally {
                    // Whatever path was taken, this clears the derivative flag, recomputes the
                    // dependent variables once more and lets a subclass release its sparse
                    // context.
                    pools.VariablesReadNotThreadSafe(varToDeriv).IsCalculeDerivative = false;
                    if(varDependOf)
                        pools.CalculeAllVariablesThatDependOf(varToDeriv);
                    ClearSparseDerivativeContext();
                }
            } else {
                throw new NotImplementedException("Problem in calculating the diffractogram, array X is null");
            }
        }
        /// <summary>
        /// Runs PreCalculateNode, PreCalculate and CalculateYc(true) at the variable's current
        /// shifted value, timing each stage. PreCalculate zeroes yDeriv first unless only nodes are
        /// calculated. Returns false on async cancellation.
        /// </summary>
        private bool RecomputePatternForDerivative() {
            long ttI = pools.Profiler.Begin();
            PreCalculateNode();
            if(pools.IsCancelAsync) return false;
            PreCalculate();
            pools.Profiler.EndPreCalc(ttI);
            if(pools.IsCancelAsync) return false;
            ttI = pools.Profiler.Begin();
            CalculateYc(true);
            pools.Profiler.EndCalcYc(ttI);
            return !pools.IsCancelAsync;
        }
        /// <summary>
        /// A shift is usable when its size reaches |value| · 0.0001 / 10; for example, value 2.0
        /// gives a threshold of 2E-5, so a positive shift of 1E-3 selects 'P'. If the positive
        /// shift is too small, the negative one is tried. Large enough gives 'N'; small but nonzero
        /// gives 'B', or 'N' when the positive was 0. Zero gives 'P' after restoring the positive
        /// shift, or error 4320 and (char)0 when both are 0.
        /// </summary>
        private char SelectSingleSideDeltaType(int varToDeriv) {
            const char positiveSide = 'P';
            const char negativeSide = 'N';
            const char bothSides = 'B';

            if(Math.Abs(pools.VariablesReadNotThreadSafe(varToDeriv).DeltaDeriv) <
                (Math.Abs(pools.EvaluateNode(pools.VariablesReadNotThreadSafe(varToDeriv)) * 0.0001)) / (double)10) {
                double deltaDerivOld = pools.VariablesReadNotThreadSafe(varToDeriv).DeltaDeriv;
                pools.VariablesReadNotThreadSafe(varToDeriv).CalculeDeltaDerivative(true);
                if(Math.Abs(pools.VariablesReadNotThreadSafe(varToDeriv).DeltaDeriv) < 
                    (Math.Abs(pools.EvaluateNode(pools.VariablesReadNotThreadSafe(varToDeriv)) * 0.0001)) / (double)10) {
                    if(Math.Abs(pools.VariablesReadNotThreadSafe(varToDeriv).DeltaDeriv) != 0) {
                        if(deltaDerivOld != 0) {
                            return bothSides;
                        } else {
                            return negativeSide;
                        }
                    } 
                    if(deltaDerivOld != 0) {
                        pools.VariablesReadNotThreadSafe(varToDeriv).CalculeDeltaDerivative(false);
                        return positiveSide;
                    }
                    pools.ErrorsWrite(Line, 4320,
                        ObjectClass, "Impossible to calcule derivate");
                    return (char)0;                    
                }
                return negativeSide;
            }
            return positiveSide;
        }
        /// <summary>
        /// Divides the difference of the two evaluations by the total span, point by point; isGoof
        /// ends true only when every result is 0. Returns false only on async cancellation.
        /// </summary>
        private bool CombineFiniteDifference(double[][] yDerivPositivo, double[][] yDerivNegativo, double deltaTotal, out bool isGoof) {
            isGoof = true;
            for(int i = 0; i < X.Length; i++) {
                for(int j = 0; j < X[i].Length; j++) {
                    if(pools.IsCancelAsync)           
                        return false;
                    yDeriv[i][j] = (yDerivPositivo[i][j] - yDerivNegativo[i][j]) / deltaTotal;
                    if(isGoof && yDeriv[i][j] != 0) {
                        isGoof = false;
                    }

                }
            }
            return true;
        }
        /// <summary>
        /// Sets the carrier's absolute cut-off. In simulation it is the pools noise when that is
        /// nonzero and not NaN, else 1E-12. For data it is (YMax − YMin) · dCutOff, floored at
        /// 1E-12; for example, a range of 5000 with dCutOff 0.001 gives 5. Outside simulation the
        /// pools noise is reset to NaN first.
        /// </summary>
        protected virtual void ToComputerCurrent() {
            if(!pools.IsSimulation)
                pools.SetNoise(double.NaN);
            if(pools.IsSimulation) {
                if(pools.Noise != 0 && !double.IsNaN(pools.Noise)) {
                    carrierExp.SetCutOffAbsolute(pools.Noise);
                } else if(carrierExp.CutOffAbsolute != 0.000000000001) {
                    carrierExp.SetCutOffAbsolute(0.000000000001);
                }
            } else {
                if((carrierExp.carrierCalc.YMax.Y - carrierExp.carrierCalc.YMin.Y) * carrierExp.dCutOff > 0.000000000001) {
                    carrierExp.SetCutOffAbsolute((carrierExp.carrierCalc.YMax.Y - carrierExp.carrierCalc.YMin.Y) * carrierExp.dCutOff);
                } else {
                    carrierExp.SetCutOffAbsolute(0.000000000001);
                }
            }
        }

        /// <summary>
        /// Evaluates each background alone into fresh arrays shaped like X. A class name that is
        /// already used gets its 1-based index appended, so two backgrounds of class Poly are named
        /// Poly and Poly_2.
        /// </summary>
        public (double[][][] backgrounds, string[] names) GetBackgroundData() {
            if(backgrounds == null || backgrounds.Count == 0 || X == null) {
                return (null, null);
            }
            var backData = new double[backgrounds.Count][][];
            var names = new string[backgrounds.Count];
            for(int i = 0; i < backgrounds.Count; i++) {
                backData[i] = new double[X.Length][];
                for(int j = 0; j < X.Length; j++) {
                    backData[i][j] = new double[X[j].Length];
                }
                this.backgrounds[i].CalculeYc(backData[i], carrierExp.carrierCalc, null);
                if(!names.Contains(backgrounds[i].ObjectClass)) {
                    names[i] = backgrounds[i].ObjectClass;
                } else {
                    names[i] = backgrounds[i].ObjectClass + "_" + (i + 1).ToString(CultureInfo.InvariantCulture);
                }
            }
            return (backData, names);
        }

        /// <summary>
        /// Método que verifica no objeto obj e suas Parameters se contém o identificador do XYEExperimental
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="parLines"></param>
        /// <returns></returns>
        public static bool VerifyXYExp(ObjectFields obj, in List<int> parLines) {
            // Returns true and reports error 2100 when obj uses any of the identifiers xmin, xmax,
            // ymin or ymax; otherwise returns false.
            if(obj.ContainIdentifier(["xmin", "xmax", "ymin", "ymax"])) {
                obj.pools.ErrorsWrite(obj.Line, 2100, obj.ObjectClass, string.Format(CultureInfo.InvariantCulture, "Simulation can't have a XYExperimental variable ({0})", ""));
                return true;
            }
            return false;
        }
    }
}
