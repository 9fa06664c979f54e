/*
 * Base type for functions whose subclasses here add their values into a calculated grid, plus the
 * factory that builds them. FunctionConstruct maps an object's class name to the matching subclass
 * and keeps a positional list of these functions. When the class at a slot is unchanged, it
 * updates that entry in place. PreCalcule evaluates the decimal parameters into dNodes, in
 * parameter order, so it has to run before any CalculeYc that reads dNodes. GetResults reports
 * each parameter's value with its ESD. GetDirectCoefficientBasisIndex and
 * ComputeCoefficientDerivative let a caller find parameters that are single fitted variables and
 * their derivatives.
 */
using BaseLibrary.Numbers;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Results;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrenia.Objects.Functions
{
    public class FunctionBase : ObjectBase
    {
        /// <summary>
        /// Default parameter shape is a decimal followed by the Infinity marker; each subclass here
        /// overrides it with its own shapes.
        /// </summary>
        private static readonly PropertyType[][] _parametersType = [[PropertyType.Decimal, PropertyType.Infinity]];
        protected override PropertyType[][] ParametersType => _parametersType;
        protected override int TerminalLevel => 3;
        /// <summary>
        /// Evaluated values of the decimal parameters, filled by PreCalcule in parameter order.
        /// Index k counts decimal parameters only, so it lines up with the Parameters index only
        /// when every parameter is decimal.
        /// </summary>
        protected double[] dNodes;
        protected string Label;


        public FunctionBase(ObjectFields fields) : base(fields) { }

        /// <summary>
        /// Evaluates the decimal parameters against the current state of carrierCalc. The hook
        /// VerifyBeforePreCalcule runs first, with no alias carrier, then the base pre-calculation.
        /// Subclasses that override this call it first and then read dNodes.
        /// </summary>
        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            VerifyBeforePreCalcule(carrierCalc, carrierRef, null);
            base.PreCalcule(carrierCalc, carrierRef);

            // With no parameters, or with no decimal ones just below, the method returns before
            // VerifyPreCalcule and leaves dNodes as it was.
            if (Parameters == null || Parameters.Count == 0) return;

            int count = Parameters.Count(c => c is PropertyDecimal);
            if (count == 0) return;

            // The array is reused while the decimal count is unchanged and reallocated only when
            // the count differs, so repeated calls do not allocate.
            if (dNodes == null || dNodes.Length != count) dNodes = new double[count];

            // k advances only on decimal parameters. For parameters [string, decimal, decimal],
            // dNodes[0] takes Parameters[1] and dNodes[1] takes Parameters[2].
            int k = 0;
            for (int i = 0; i < Parameters.Count; i++)
            {
                if (Parameters[i] is PropertyDecimal)
                    dNodes[k++] = pools.EvaluateNode(Parameters[i].ValueDecimal, carrierCalc);
            }

            VerifyPreCalcule(carrierCalc);
        }

        /// <summary>
        /// Empty here. An override runs before base.PreCalcule and before any parameter is
        /// evaluated.
        /// </summary>
        protected virtual void VerifyBeforePreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias) { }

        /// <summary>
        /// If this function's parameter i is a bare fitted variable whose pool index is varKey,
        /// returns i; otherwise returns -1.
        /// </summary>
        public int GetDirectCoefficientBasisIndex(int varKey)
        {
            // The returned index is a position in Parameters, not in dNodes, and the first
            // matching parameter wins.
            if (Parameters == null) return -1;
            for (int i = 0; i < Parameters.Count; i++)
            {
                if (Parameters[i] is not PropertyDecimal pi) continue;
                Node node = pi.ValueDecimal;
                // Only a node that is exactly one variable qualifies, so an expression such as 2*a
                // is skipped even when it depends on the same variable.
                if (node == null || !node.IsJustAVariableDecimal) continue;
                List<Variable> deps = node.VariablesDependent;
                if (deps == null || deps.Count != 1 || deps[0] == null) continue;
                // The single variable must also be fitted and sit at pool index varKey.
                if (deps[0].IsFit && deps[0].IndexPoolVar == varKey)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// If this function's value at grid point (i,j) is linear in the parameter at index
        /// basisIndex, fills outDeriv with d(Yc)/d(coef_basisIndex) and returns true.
        /// Subclasses that support this override; default returns false.
        /// </summary>
        public virtual bool ComputeCoefficientDerivative(int basisIndex, double[][] X, double[][] outDeriv) => false;

        /// <summary>
        /// Per-point form of the calculation: overrides add this function's value at parX into
        /// parY. A subclass that does not override it throws an ArgumentException when it is
        /// called.
        /// </summary>
        public virtual void CalculeYc(in double parX, ref double parY)
        {
            throw new ArgumentException($"CalculeYC(double) não foi implementado na classe derivada. Erro em FunctionBase");
        }

        public virtual void GetResults(ResultsFunction resultsFunc, CarrierExperimental carrierExp)
        {
            resultsFunc.ObjectClass = ObjectClass;
            // The label is set only from a string first parameter; in every other case it is null.
            resultsFunc.Label = Parameters.Count > 0 && Parameters[0] is PropertyString ? ((PropertyString)Parameters[0]).Value : null;

            // Parameter values are reported only when the first parameter is decimal, and each
            // parameter then gets one entry in order.
            if (Parameters != null && Parameters.Count > 0 && Parameters[0] is PropertyDecimal)
            {
                resultsFunc.Parameters = [];
                for (int i = 0; i < Parameters.Count; i++)
                {
                    Node node = Parameters[i].ValueDecimal;
                    if (node == null)
                    {
                        // A parameter with no node still gets a NaN value and a NaN ESD, so
                        // entries stay aligned with parameter positions.
                        resultsFunc.Parameters.Add(new(double.NaN, double.NaN));
                        continue;
                    }
                    // The ESD is computed before the entry is built because node.ESD is read right
                    // after.
                    node.CalculeESD(carrierExp.carrierCalc, null, null);
                    resultsFunc.Parameters.Add(
                        new(pools.EvaluateNode(node, carrierExp.carrierCalc), node.ESD, "G9", node.GetNodeString()));
                }
            }
        }

        /// <summary>
        /// Factory method that construct FunctionBase.
        /// </summary>
        /// <param name="fields"> the object fields </param>
        /// <param name="backgrounds"> the set where the backgrounds are put </param>
        /// <param name="countBackgrounds"> how backgrounds have already been construct </param>
        /// <param name="isExperimentalBase"> passed on to the polynomial </param>
        /// <returns> true if the object class is a known function </returns>
        public static bool FunctionConstruct(ObjectFields fields, ref List<FunctionBase> backgrounds, ref int countBackgrounds,
            bool isExperimentalBase)
        {

            // countBackgrounds is incremented first, so it becomes this function's 1-based
            // position and countBackgrounds - 1 is its slot in backgrounds.
            countBackgrounds++;
            // The name is upper-cased before matching, so class names match regardless of case.
            switch (fields.ObjectClass.ToUpperInvariant())
            {
                // Every case follows one pattern. Create the list when null, and append when the
                // list is shorter than the position. If the slot already holds the same class,
                // call Update on that object; otherwise replace the entry. Example: with
                // backgrounds = [Polynomial] and countBackgrounds = 0, a POLYNOMIAL entry raises
                // the count to 1 and updates backgrounds[0] in place.
                case "BACKGROUNDFILE":
                    {
                        backgrounds ??= [];
                        if (backgrounds.Count < countBackgrounds) backgrounds.Add(new BackgroundFile(fields));
                        else if (backgrounds[countBackgrounds - 1] is BackgroundFile)
                            backgrounds[countBackgrounds - 1].Update(fields);
                        else backgrounds[countBackgrounds - 1] = new BackgroundFile(fields);
                        break;
                    }
                // Only the polynomial is built with isExperimentalBase; the other classes are
                // built from fields alone, and Update takes fields only.
                case "POLYNOMIAL":
                    {
                        backgrounds ??= [];
                        if (backgrounds.Count < countBackgrounds) backgrounds.Add(new Polynomial(fields, isExperimentalBase));
                        else if (backgrounds[countBackgrounds - 1] is Polynomial)
                            backgrounds[countBackgrounds - 1].Update(fields);
                        else backgrounds[countBackgrounds - 1] = new Polynomial(fields, isExperimentalBase);
                        break;
                    }
                case "CHEBYSHEV":
                    {
                        backgrounds ??= [];
                        if (backgrounds.Count < countBackgrounds) backgrounds.Add(new Chebyshev(fields));
                        else if (backgrounds[countBackgrounds - 1] is Chebyshev)
                            backgrounds[countBackgrounds - 1].Update(fields);
                        else backgrounds[countBackgrounds - 1] = new Chebyshev(fields);
                        break;
                    }
                case "INVERSE":
                    {
                        backgrounds ??= [];
                        if (backgrounds.Count < countBackgrounds) backgrounds.Add(new Inverse(fields));
                        else if (backgrounds[countBackgrounds - 1] is Inverse)
                            backgrounds[countBackgrounds - 1].Update(fields);
                        else backgrounds[countBackgrounds - 1] = new Inverse(fields);
                        break;
                    }
                case "CAGLIOTIFWHM":
                    {
                        backgrounds ??= [];
                        if (backgrounds.Count < countBackgrounds) backgrounds.Add(new CagliotiFWHM(fields));
                        else if (backgrounds[countBackgrounds - 1] is CagliotiFWHM)
                            backgrounds[countBackgrounds - 1].Update(fields);
                        else backgrounds[countBackgrounds - 1] = new CagliotiFWHM(fields);
                        break;
                    }
                case "COSINEFOURIER":
                    {
                        backgrounds ??= [];
                        if (backgrounds.Count < countBackgrounds) backgrounds.Add(new CosineFourrier(fields));
                        else if (backgrounds[countBackgrounds - 1] is CosineFourrier)
                            backgrounds[countBackgrounds - 1].Update(fields);
                        else backgrounds[countBackgrounds - 1] = new CosineFourrier(fields);
                        break;
                    }
                case "DEBYELIKE":
                    {
                        backgrounds ??= [];
                        if (backgrounds.Count < countBackgrounds) backgrounds.Add(new DebyeLike(fields));
                        else if (backgrounds[countBackgrounds - 1] is DebyeLike)
                            backgrounds[countBackgrounds - 1].Update(fields);
                        else backgrounds[countBackgrounds - 1] = new DebyeLike(fields);
                        break;
                    }
                case "INTERPOLATION":
                    {
                        backgrounds ??= [];
                        if (backgrounds.Count < countBackgrounds) backgrounds.Add(new Interpolation(fields));
                        else if (backgrounds[countBackgrounds - 1] is Interpolation)
                            backgrounds[countBackgrounds - 1].Update(fields);
                        else backgrounds[countBackgrounds - 1] = new Interpolation(fields);
                        break;
                    }
                case "FUNCTION":
                    {
                        backgrounds ??= [];
                        if (backgrounds.Count < countBackgrounds) backgrounds.Add(new Function(fields));
                        else if (backgrounds[countBackgrounds - 1] is Function)
                            backgrounds[countBackgrounds - 1].Update(fields);
                        else backgrounds[countBackgrounds - 1] = new Function(fields);
                        break;
                    }
                case "FUNCTIONPSVOIGT":
                    {
                        backgrounds ??= [];
                        if (backgrounds.Count < countBackgrounds) backgrounds.Add(new FunctionPsVoigt(fields));
                        else if (backgrounds[countBackgrounds - 1] is FunctionPsVoigt)
                            backgrounds[countBackgrounds - 1].Update(fields);
                        else backgrounds[countBackgrounds - 1] = new FunctionPsVoigt(fields);
                        break;
                    }
                case "FUNCTIONARCTANGENT":
                    {
                        backgrounds ??= [];
                        if (backgrounds.Count < countBackgrounds) backgrounds.Add(new FunctionArctangent(fields));
                        else if (backgrounds[countBackgrounds - 1] is FunctionArctangent)
                            backgrounds[countBackgrounds - 1].Update(fields);
                        else backgrounds[countBackgrounds - 1] = new FunctionArctangent(fields);
                        break;
                    }
                case "LOGDISTRIBUTION":
                    {
                        backgrounds ??= [];
                        if (backgrounds.Count < countBackgrounds) backgrounds.Add(new LogDistribution(fields));
                        else if (backgrounds[countBackgrounds - 1] is LogDistribution)
                            backgrounds[countBackgrounds - 1].Update(fields);
                        else backgrounds[countBackgrounds - 1] = new LogDistribution(fields);
                        break;
                    }
                case "LOGISTIC":
                    {
                        backgrounds ??= [];
                        if (backgrounds.Count < countBackgrounds) backgrounds.Add(new Logistic(fields));
                        else if (backgrounds[countBackgrounds - 1] is Logistic)
                            backgrounds[countBackgrounds - 1].Update(fields);
                        else backgrounds[countBackgrounds - 1] = new Logistic(fields);
                        break;
                    }
                case "THREEPOLYNOMIALS":
                    {
                        backgrounds ??= [];
                        if (backgrounds.Count < countBackgrounds) backgrounds.Add(new ThreePolynomials(fields));
                        else if (backgrounds[countBackgrounds - 1] is ThreePolynomials)
                            backgrounds[countBackgrounds - 1].Update(fields);
                        else backgrounds[countBackgrounds - 1] = new ThreePolynomials(fields);
                        break;
                    }
                case "POLYNOMIALFRACTION":
                    {
                        backgrounds ??= [];
                        if (backgrounds.Count < countBackgrounds) backgrounds.Add(new PolynomialFraction(fields));
                        else if (backgrounds[countBackgrounds - 1] is PolynomialFraction)
                            backgrounds[countBackgrounds - 1].Update(fields);
                        else backgrounds[countBackgrounds - 1] = new PolynomialFraction(fields);
                        break;
                    }
                case "POLYNOMIALINVERSE":
                    {
                        backgrounds ??= [];
                        if (backgrounds.Count < countBackgrounds) backgrounds.Add(new PolynomialInverse(fields));
                        else if (backgrounds[countBackgrounds - 1] is PolynomialInverse)
                            backgrounds[countBackgrounds - 1].Update(fields);
                        else backgrounds[countBackgrounds - 1] = new PolynomialInverse(fields);
                        break;
                    }
                // An unrecognized class name undoes the increment, leaves backgrounds unchanged
                // and returns false.
                default:
                    {
                        countBackgrounds--;
                        return false;
                    }
            }
            return true;
        }
    }
}
