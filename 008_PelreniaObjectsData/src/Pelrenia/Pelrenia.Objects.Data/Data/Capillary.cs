/*
 * Describes a capillary sample in one of three parameter forms, told apart by how many parameters
 * are written, plus two boolean switches. The static tables tell ObjectBase the types,
 * identifiers, bounds and defaults, and the getters read the parsed values back by position.
 */
using System;
using Pelrenia;
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;

namespace Pelrenia.Objects.Data {
    /// <summary>
    /// Amostra em capilar (transmissão): μR ou μ relativo e raio, e os deslocamentos lateral e vertical do capilar.
    /// </summary>
    public class Capillary : ObjectBase {
        /// <summary>
        /// There is one row per form, for 1, 3 or 4 parameters, and the identifier table at the
        /// same row index names them.
        /// </summary>
        private static readonly PropertyType[][] _parametersType = [
            [PropertyType.Decimal],
            [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal],
            [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal]
        ];
        private static readonly string[][] _parameterIdentifier = [
            ["mur"],
            ["mur", "displ", "dispv"],
            ["relativemu", "capradius", "displ", "dispv"]
        ];
        /// <summary>
        /// Each tuple is a parameter index, a lower bound and a flag; only the four-parameter form
        /// bounds the radius too.
        /// </summary>
        private static readonly (int, object, bool)[][] _parameterMin = [
            [(0, 0, true)], [(0, 0, true)], [(0, 0, true), (1, 0, false)]
        ];
        private static readonly PropertyType[] _propertiesType = [PropertyType.Boolean, PropertyType.Boolean];
        private static readonly string[] _propertyNames = ["EnableIntensity", "EnableShift"];
        private static readonly (int, object)[] _propertyDefault = [(0, true), (1, true)];

        protected override PropertyType[][] ParametersType => _parametersType;
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;
        protected override PropertyType[] PropertiesType => _propertiesType;
        protected override string[] PropertyNames => _propertyNames;
        protected override (int, object)[] PropertyDefault => _propertyDefault;

        public Capillary(ObjectFields fields) : base(fields) {
        }

        /// <summary>
        /// Com 4 parâmetros o primeiro é o μ relativo (μR = μ da amostra calculado das fases · raio).
        /// </summary>
        public bool IsRelativeMu => Parameters?.Count == 4;

        /// <summary>
        /// Index 0 is μR in the shorter forms but relative μ in the four-parameter form, so callers
        /// check IsRelativeMu.
        /// </summary>
        public Node Mu => Parameters[0].ValueDecimal;

        public Node Radius => IsRelativeMu ? Parameters[1].ValueDecimal : null;

        /// <summary>
        /// These are counted from the end so one getter fits both forms: with 3 parameters displ is
        /// index 1, and with 4 it is index 2.
        /// </summary>
        public Node DispL => Parameters.Count > 1 ? Parameters[Parameters.Count - 2].ValueDecimal : null;

        public Node DispV => Parameters.Count > 1 ? Parameters[Parameters.Count - 1].ValueDecimal : null;

        public bool IsIntensityCorrect => Properties[0].ValueBoolean;

        public bool IsShiftCorrect => Properties[1].ValueBoolean;
    }
}
