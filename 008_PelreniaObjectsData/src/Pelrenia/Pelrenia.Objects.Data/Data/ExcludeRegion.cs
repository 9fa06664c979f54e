/*
 * Removes x ranges from the experimental series. PreCalcule evaluates each range and reports error
 * 1131 unless it holds two values with xi < xf. Calcule passes the carrier's X, Y and errors to
 * ExcludeRegionBusiness.Process and writes the cut series back. Changed becomes true on
 * construction and whenever Update receives different fields.
 */
using System;
using Pelrenia;
using Pelrenia.Computer;
using Pelrenia.Enumerators;

namespace Pelrenia.Objects.Data {
    /// <summary>
    /// Faixas de x [xi xf] retiradas dos dados experimentais.
    /// </summary>
    public class ExcludeRegion : ObjectBase {
        private static readonly PropertyType[][] _parametersType = [[PropertyType.ArrayDecimal, PropertyType.MoreOfLast]];
        private static readonly string[][] _parameterIdentifier = [["range"]];

        private double[][] regions;

        protected override PropertyType[][] ParametersType => _parametersType;
        protected override string[][] ParametersIdentifier => _parameterIdentifier;

        /// <summary>
        /// True quando as faixas mudaram desde a última leitura dos dados.
        /// </summary>
        public bool Changed { get; set; }

        public ExcludeRegion(ObjectFields fields) : base(fields) {
            Changed = true;
        }

        public override void Update(ObjectFields fields) {
            // The fields are compared before base.Update, so the test is against the fields held
            // until now.
            if(!ObjectFields.Equals(fields))
                Changed = true;
            base.Update(fields);
        }

        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef = null) {
            base.PreCalcule(carrierCalc, carrierRef);
            // With no parameters the array is empty, which makes Calcule return without changing
            // anything.
            regions = new double[Parameters?.Count ?? 0][];
            for(int i = 0; i < regions.Length; i++) {
                regions[i] = Parameters[i].ValueArrayFloat.GetValue(carrierCalc, carrierRef);
                // The negated test also catches NaN bounds. A bad range is reported but still kept
                // in regions.
                if(regions[i].Length != 2 || !(regions[i][0] < regions[i][1]))
                    pools.ErrorsWrite(Line, 1131, ObjectClass, "Each range of ExcludeRegion must be [xi xf] with xi < xf");
            }
        }

        /// <summary>
        /// Retira as faixas de X, Y e E (as séries sem erro continuam sem erro).
        /// </summary>
        public void Calcule(CarrierToCalcule carrierCalc) {
            if(regions == null || regions.Length == 0 || carrierCalc.X == null)
                return;
            double[][] e = new double[carrierCalc.X.Length][];
            bool hasE = false;
            for(int i = 0; i < e.Length; i++) {
                hasE |= carrierCalc.E?[i] != null;
                // A series without errors is padded with NaN to the length of its X, so Process
                // gets one error array per series.
                e[i] = carrierCalc.E?[i] ?? Enumerable.Repeat(double.NaN, carrierCalc.X[i].Length).ToArray();
            }
            var processed = new ExcludeRegionBusiness().Process(regions, carrierCalc.X, carrierCalc.Y, e);
            carrierCalc.X = processed.x;
            carrierCalc.Y = processed.y;
            // Padding is recognised by a NaN first value and turned back into null.
            for(int i = 0; i < processed.e.Length; i++)
                if(processed.e[i]?.Length > 0 && double.IsNaN(processed.e[i][0]))
                    processed.e[i] = null;
            // When no input series had errors, E becomes an array of nulls, one per remaining
            // series.
            carrierCalc.E = hasE ? processed.e : new double[processed.x.Length][];
        }
    }
}
