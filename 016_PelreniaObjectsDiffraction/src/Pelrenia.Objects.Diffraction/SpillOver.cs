/*
 * Declares the spill-over geometry: divergence and sample length, an optional edge, and a model
 * chosen among Linear, Exact, Trapezoidal and Gaussian that defaults to Exact. Accessors expose
 * the parameters as nodes. PreCalcule runs the base step and then checks that the evaluated edge
 * does not exceed the divergence, reporting a node error when it does.
 */
using Pelrenia;
using Pelrenia.Objects;
using Pelrenia.Objects.Errors;
using Pelrenia.Math.Nodes;
using Pelrenia.Math;
using Pelrenia.Enumerators;
using System.Globalization;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Pelrenia.Objects.Diffraction
{
    public class SpillOver : ObjectBase
    {
        #region Attributes
        /// <summary>
        /// Two forms, alphadiv and lsample, or the same plus edge; HasEdge tells them apart by
        /// parameter count.
        /// </summary>
        private readonly static PropertyType[][] _paramtersType = [new PropertyType[2], new PropertyType[3]];
        private static string[][] _parameterIdentifier = [["alphadiv", "lsample"], ["alphadiv", "lsample", "edge"]];
        /// <summary>
        /// No initializer, so the bound and default tables stay null.
        /// </summary>
        private readonly static (int Index, object Value, bool IsPercentage)[][] _parameterMin;
        private readonly static (int Index, object Value, bool IsPercentage)[][] _parameterMax;
        private readonly static PropertyType[] _propertyTypes = [PropertyType.Enumerator];
        private static string[] _propertyNames = ["SpillOverType"];
        private readonly static (int Index, object Value)[] _propertyDefault;
        private static EnumeratorProperty[] enumSpillOverType = [EnumeratorProperty.Linear, EnumeratorProperty.Exact, EnumeratorProperty.Trapezoidal, EnumeratorProperty.Gaussian];
        private readonly static (int Index, object Value)[] _propertyPossibilities = [(0, enumSpillOverType)];
        #endregion
        #region Overrides
        protected override PropertyType[][] ParametersType => _paramtersType;
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;
        protected override (int, object, bool)[][] ParameterMax => _parameterMax;
        protected override PropertyType[] PropertiesType => _propertyTypes;
        protected override string[] PropertyNames => _propertyNames;
        protected override (int, object)[] PropertyDefault => _propertyDefault;
        protected override (int, object)[] PropertyPossibilities => _propertyPossibilities;


        #endregion
        #region Properties
        public Node Divergence => Parameters[0].ValueDecimal;
        public Node LSample => Parameters[1].ValueDecimal;
        /// <summary>
        /// True only for the three-parameter form; Edge is null otherwise.
        /// </summary>
        public bool HasEdge => Parameters.Count == 3;
        public Node Edge => HasEdge ? Parameters[2].ValueDecimal : null;
        public EnumeratorProperty Model => Properties[0].IsNull ? EnumeratorProperty.Exact : Properties[0].ValueEnumerator;
        #endregion
        #region Constructors

        public SpillOver(ObjectFields fields) : base(fields)
        {

        }
        #endregion

        #region Methods
        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            base.PreCalcule(carrierCalc, carrierRef);

            // The check is skipped when the run is cancelled, when there is no edge, during
            // derivative calculation, or while an ESD probe is running.
            if (pools.IsCancel || !HasEdge || pools.IsDerivCalcule ||NodeMethods.InEsdProbe) return;
            double e = pools.EvaluateNode(Edge, carrierCalc, carrierRef);
            double d = pools.EvaluateNode(Divergence, carrierCalc, carrierRef);
            // Equality is allowed: e = 0.5 with d = 0.5 returns, while e = 0.6 with d = 0.5
            // reports an error.
            if (e <= d) return;
            pools.AddErrorNode(TerminalLevel, Line, (int)Errors.DiffractionErrors.EdgeGreaterThanDiv, ObjectClass, $"The edge of SpillOver (={e.ToString("G5", CultureInfo.InvariantCulture)}) can not be greater than the divergence (={d.ToString("G5", CultureInfo.InvariantCulture)})",
                new[] { Edge, Divergence }, false);
            // After the error is recorded, the edge node is also passed to the node-problem
            // handler together with the divergence value d.
            pools.ProcessNodeProblemsWhitoutVariables([Edge], "edge", ObjectClass, 5, d);
        }
        #endregion
    }
}
