using System;
using Pelrenia;
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;

namespace Pelrenia.Objects.Data {
    /// <summary>
    /// Intervalo x inicial, x final e passo de uma simulação; opcionalmente o arquivo onde o padrão é escrito e o ruído.
    /// </summary>
    public class Interval : ObjectBase {
        private static readonly PropertyType[][] _parametersType = [
            [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal],
            [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal],
            [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.String],
            [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.String, PropertyType.Decimal]
        ];
        private static readonly string[][] _parameterIdentifier = [
            ["xi", "xf", "step"],
            ["xi", "xf", "step", "noise"],
            ["xi", "xf", "step", "fileName"],
            ["xi", "xf", "step", "fileName", "noise"]
        ];
        private static readonly (int, object, bool)[][] _parameterMin = [
            [(2, 0, false)], [(2, 0, false), (3, 0, true)], [(2, 0, false)], [(2, 0, false), (4, 0, true)]
        ];

        /// <summary>
        /// Valores padrão (ClassList) de um intervalo criado sem linha no script.
        /// </summary>
        private double[] standard;

        protected override PropertyType[][] ParametersType => _parametersType;
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;

        public Interval(ObjectFields fields) : base(fields) {
        }

        public double Xi => standard?[0] ?? Parameters[0].ValueDecimal.GetValue();

        public double Xf => standard?[1] ?? Parameters[1].ValueDecimal.GetValue();

        public double GetStep() => standard?[2] ?? Parameters[2].ValueDecimal.GetValue();

        public string FileName => standard == null && Parameters?.Count > 3 && Parameters[3] is PropertyString ? Parameters[3].ValueString : null;

        public bool HasFileName => !string.IsNullOrWhiteSpace(FileName);

        /// <summary>
        /// Ruído gaussiano somado ao padrão calculado (NaN sem ruído).
        /// </summary>
        public double Noise {
            get {
                if(standard != null || Parameters == null)
                    return double.NaN;
                if(Parameters.Count == 5)
                    return Parameters[4].ValueDecimal.GetValue();
                if(Parameters.Count == 4 && !(Parameters[3] is PropertyString))
                    return Parameters[3].ValueDecimal.GetValue();
                return double.NaN;
            }
        }

        /// <summary>
        /// Usa o intervalo padrão: 10 a 120 com passo 0.02, sem arquivo.
        /// </summary>
        public void SetStandard() {
            standard = [10, 120, 0.02];
        }
    }
}
