/*
 * Extends the measured pattern with two optional decimal properties, the measurement temperature
 * and USystematic, and collects per-phase data for display and results. The per-phase pattern
 * getters share PhasePatterns, which allocates zeroed arrays shaped like X for a callback to fill,
 * and all getters use PhaseLabel for names. GetResults fills data, radiations, profiles, ASFUser
 * and phase results, then derives phase amounts and their ESDs. It switches to absolute amounts
 * when a phase carries an internal standard. AllwaysAfterProcess hands the USystematic node to the
 * carrier before the base processing runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BaseLibrary.Numbers;
using Pelrenia;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.Atoms;
using Pelrenia.Objects.Diffraction;
using Pelrenia.Objects.Profiles;
using Pelrenia.Results;

namespace Pelrenia.Objects.Data {
    /// <summary>
    /// Padrão medido (arquivos x y [e]) refinado com as fases, as funções de background e o instrumento; com a temperatura
    /// da medida e o USystematic.
    /// </summary>
    public class Experimental : ExperimentalBase {
        /// <summary>
        /// The two new properties are appended after the base ones, so the base indices stay
        /// unchanged.
        /// </summary>
        private static readonly PropertyType[] _experimentalPropertiesType = [.. _propertiesType, PropertyType.Decimal, PropertyType.Decimal];
        private static readonly string[] _experimentalPropertyNames = [.. _propertyNames, "Temperature", "USystematic"];

        protected override PropertyType[] PropertiesType => _experimentalPropertiesType;
        protected override string[] PropertyNames => _experimentalPropertyNames;

        /// <summary>
        /// Both indices are counted from the end, so they still point at the last two entries if
        /// the base list grows.
        /// </summary>
        private int TemperatureIndex => _experimentalPropertyNames.Length - 2;
        private int USystematicIndex => _experimentalPropertyNames.Length - 1;

        public Experimental(ObjectFields fields, IAtomServices atomServices = null) : base(fields, atomServices) {
        }

        /// <summary>
        /// Temperatura da medida (kelvin), null quando não escrita.
        /// </summary>
        public Node TemperatureNode => Properties[TemperatureIndex].IsNull ? null : Properties[TemperatureIndex].ValueDecimal;

        public int TemperatureLine => Properties[TemperatureIndex].Line;

        /// <summary>
        /// Deslocamento quadrático sistemático somado ao U de todos os átomos, null quando não escrito.
        /// </summary>
        public Node USystematicNode => Properties[USystematicIndex].IsNull ? null : Properties[USystematicIndex].ValueDecimal;

        public int USystematicLine => Properties[USystematicIndex].Line;

        protected override void AllwaysAfterProcess() {
            // This is set before the base processing, so that processing sees the current
            // USystematic.
            carrierExp.SetUSystematic(USystematicNode);
            base.AllwaysAfterProcess();
        }

        /// <summary>
        /// O padrão calculado de cada fase (sem background) e os rótulos das fases.
        /// </summary>
        public (double[][][], string[]) GetPhasesData() => PhasePatterns((phase, pattern) => phase.CalculeYc(pattern, carrierExp));

        /// <summary>
        /// As posições e intensidades ([x, I] por reflexão) e os índices hkl das reflexões de cada fase.
        /// </summary>
        public (double[][][], int[][][], string[]) GetReflectionsData() {
            // Without phases, a null triple is returned instead of empty arrays.
            if(phases == null || phases.Count == 0)
                return (null, null, null);
            var data = new double[phases.Count][][];
            var millers = new int[phases.Count][][];
            var labels = new string[phases.Count];
            for(int i = 0; i < phases.Count; i++) {
                (data[i], millers[i]) = phases[i].GetReflectionsData();
                labels[i] = PhaseLabel(i);
            }
            return (data, millers, labels);
        }

        /// <summary>
        /// O padrão da radiação branca (bandas e degrau do filtro) de cada fase; null sem radiação branca.
        /// </summary>
        public (double[][][], string[]) GetWhiteData() =>
            whiteRadiations == null || whiteRadiations.Count == 0 ? (null, null) : PhasePatterns((phase, pattern) => phase.CalculeWhiteYc(pattern, carrierExp));

        /// <summary>
        /// O perfil de um pico: index = [experimental, fase, -, reflexão, pico].
        /// </summary>
        public (ResultsProfile, ObservableCollection<ResultsProfile>) GetResultProfileXY(int[] index) {
            // index[1] picks the phase, and indices shorter than the five-part layout give a null
            // pair.
            if(phases == null || index.Length < 5 || index[1] >= phases.Count)
                return (null, null);
            return phases[index[1]].GetResultProfileXY(index, carrierExp);
        }

        /// <summary>
        /// Resultados do experimental: dados, radiações, perfis, fases com as quantidades relativas, temperatura e USystematic.
        /// </summary>
        public void GetResults(ref ResultsExperimental results) {
            GetResultsData(results);
            UpdateSampleMuTeoForResults();
            results.Radiations = new List<ResultsObjectsGeneral>();
            // A null collection makes the ?.Count comparison false, which leaves an empty list.
            for(int i = 0; i < radiations?.Count; i++) {
                var radiation = new ResultsObjectsGeneral();
                GetterResultsObjectsMethods.GetResults(radiations[i], radiation, carrierExp.carrierCalc, null, null);
                results.Radiations.Add(radiation);
            }
            results.Profiles = new List<ResultsObjectsGeneral>();
            for(int i = 0; i < profiles?.Count; i++) {
                var profile = new ResultsObjectsGeneral();
                profiles[i].GetResults(profile, carrierExp, null, null);
                results.Profiles.Add(profile);
            }
            results.ASFUser = new List<ResultsObjectsGeneral>();
            for(int i = 0; i < ASFUser?.Count; i++) {
                var asf = new ResultsObjectsGeneral();
                GetterResultsObjectsMethods.GetResults(ASFUser[i], asf, carrierExp.carrierCalc, null, null);
                results.ASFUser.Add(asf);
            }
            results.Phases = new List<ResultsPhase>();
            double[] amount = new double[phases?.Count ?? 0];
            double total = 0;
            for(int i = 0; i < amount.Length; i++) {
                var phase = new ResultsPhase { Label = PhaseLabel(i) };
                // These indices follow the [experimental, phase, -, reflection, peak] layout that
                // GetResultProfileXY reads back.
                phase.index[1] = (short)i;
                phases[i].GetResults(phase, carrierExp);
                for(int j = 0; j < phase.Reflections.Count; j++) {
                    phase.Reflections[j].index[1] = i;
                    phase.Reflections[j].index[3] = j;
                }
                results.Phases.Add(phase);
                // A NaN amount is kept in the array but left out of the total.
                amount[i] = phases[i].Amount();
                if(!double.IsNaN(amount[i]))
                    total += amount[i];
            }
            // Com um padrão interno, as quantidades absolutas e o amorfo (PhaseAmountCalculator); senão, normalizadas a 100%.
            int standard = phases?.FindIndex(p => p.InternalStandard != null) ?? -1;
            // Each amount is scaled by 100 over the sum of the non-NaN amounts; for example, [2,
            // 6, NaN] gives [25, 75, NaN].
            Func<double[], double[]> normalized = a => a.Select(v => 100 * v / a.Where(w => !double.IsNaN(w)).Sum()).ToArray();
            // The calculator gets the amounts, a zero array of the same length, the standard's
            // index, its weight percent and its crystallinity.
            Func<double[], InternalStandardAmounts> absolute = a => new PhaseAmountCalculator().WithInternalStandard(a, new double[a.Length],
                standard, phases[standard].InternalStandard.WeightPercent, phases[standard].InternalStandard.Crystallinity);
            // With a standard, the output is read as n absolute amounts, then the non-crystalline
            // amount at index n, then the n normalized amounts from n+1. A null calculator result
            // makes the whole output null.
            Func<double[], double[]> outputs = standard < 0 ? normalized : a => absolute(a) is { } r ? [.. r.Amount, r.NonCrystalline, .. normalized(a)] : null;
            // When no amount is positive, no percentages are produced.
            double[] values = total > 0 ? outputs(amount) : null;
            // The ESDs are propagated through the same outputs function, so each ESD shares its
            // index with the value it belongs to.
            double[] esds = values == null ? null : PhaseAmountEsdPropagation.Esd(pools, phases, amount, carrierExp.carrierCalc, (s, rho, v) => s * rho * v * v, outputs);
            for(int i = 0; i < amount.Length; i++) {
                // With a standard, values[i] is the absolute amount; the standard itself gets no
                // percentage.
                if(values != null && !double.IsNaN(amount[i]) && i != standard)
                    results.Phases[i].Percentage = new NumberESD(values[i], esds?[i] ?? double.NaN, "F2");
                // The normalized tail gives every phase, the standard included, a relative amount.
                if(values != null && standard >= 0)
                    results.Phases[i].RietveldRelativeAmount = new NumberESD(values[amount.Length + 1 + i], esds?[amount.Length + 1 + i] ?? double.NaN, "F2");
                results.HasInternalStandard |= results.Phases[i].IsInternalStandard;
            }
            if(values != null && standard >= 0) {
                results.NonCrystallineAmount = new NumberESD(values[amount.Length], esds?[amount.Length] ?? double.NaN, "F2");
                // A negative non-crystalline amount is kept as computed, and only a note is
                // attached.
                if(values[amount.Length] < 0)
                    results.InternalStandardNote = PhaseAmountCalculator.NegativeNonCrystallineNote;
            }
            if(TemperatureNode is Node temperature) {
                results.MeasurementTemperatureK = pools.EvaluateNode(temperature);
                results.MeasurementTemperatureSource = MeasurementTemperatureSource.Inscription;
                results.MeasurementTemperatureEsd = temperature.ESD;
            }
            if(USystematicNode is Node uSystematic) {
                results.USystematic = pools.EvaluateNode(uSystematic);
                results.USystematicEsd = uSystematic.ESD;
            }
        }

        /// <summary>
        /// An unlabelled phase is named by its 1-based position, written in invariant culture, for
        /// example "Phase 3".
        /// </summary>
        private string PhaseLabel(int i) => phases[i].Label ?? "Phase " + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Um padrão por fase, nos pontos de X, somado por <paramref name="calculate"/>, e os rótulos das fases.
        /// </summary>
        private (double[][][], string[]) PhasePatterns(Action<Phase, double[][]> calculate) {
            if(phases == null || phases.Count == 0 || X == null)
                return (null, null);
            var data = new double[phases.Count][][];
            var labels = new string[phases.Count];
            for(int i = 0; i < phases.Count; i++) {
                // Each phase gets arrays shaped like X that start at zero, so the callback adds
                // only that phase's contribution.
                data[i] = new double[X.Length][];
                for(int j = 0; j < X.Length; j++)
                    data[i][j] = new double[X[j].Length];
                calculate(phases[i], data[i]);
                labels[i] = PhaseLabel(i);
            }
            return (data, labels);
        }
    }
}
