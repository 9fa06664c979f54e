/*
 * Holds an atomic symbol and two decimal factor nodes, fn1 and fn2, for one element. F1 and F2
 * evaluate their node on every read unless the matching cache field holds a number. AfterProcess
 * resets all three caches so that reads fall back to the parameters. VerifyProcess resolves the
 * symbol against the AtomicWeight table and either sets AtomicNumber or writes an error.
 */
using BaseLibrary.Math;
using Pelrenia;
using Pelrenia.Objects;
using Pelrenia.Objects.Atoms;
using Pelrenia.Objects.Crystallography;
using Pelrenia.Objects.Errors;
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;
using System;
using System.Runtime.CompilerServices;

namespace Pelrenia.Objects.Diffraction
{
    public class ScatteringFactor : ObjectBase
    {
        #region Attributes
        private readonly static PropertyType[][] _parametersType = [[PropertyType.String, PropertyType.Decimal, PropertyType.Decimal]];
        private static string[][] _parameterIdentifier = [["atom", "fn1", "fn2"]];
        /// <summary>
        /// NaN marks the cache as empty; the F1 and F2 getters test for it before evaluating the
        /// node.
        /// </summary>
        private double _f1 = double.NaN;
        private double _f2 = double.NaN;
        private string _symbol;
        #endregion

        #region Overrides
        protected override int TerminalLevel => 1;
        protected override PropertyType[][] ParametersType => _parametersType;
        #endregion

        #region Properties
        public short AtomicNumber { get; private set; }
        /// <summary>
        /// A blank cache returns the parameter text as written, without the upper-casing used in
        /// VerifyProcess.
        /// </summary>
        public string Symbol
        {
            get
            {
                if(String.IsNullOrWhiteSpace(_symbol))
                return Parameters[0].ValueString;
                 return _symbol;
            }

        }
        public double F1
        {
            get
            {
                if (Double.IsNaN(_f1))
                {
                    // Evaluated with all contexts null, so the node is computed without
                    // calculation or reflection carriers.
                    return pools.EvaluateNode(Parameters[1].ValueDecimal, null, null, null);

                }
                return _f1;
            }

        }

        public Node nF1 => Parameters[1].ValueDecimal;
        public double F2
        {
            get
            {
                if (Double.IsNaN(_f2))
                {
                    return pools.EvaluateNode(Parameters[2].ValueDecimal,null, null, null);
                }
                return _f2;
            }

        }

        public Node nF2 => Parameters[2].ValueDecimal;
        #endregion
        #region Parameters
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        #endregion

        #region Constructors

        public ScatteringFactor(ObjectFields fields) : base(fields)
        {

        }
        #endregion

        #region Methods
        protected override void AfterProcess()
        {
            if (!String.IsNullOrWhiteSpace(_symbol)) { _symbol = null; }
            if (!Double.IsNaN(_f1)) { _f1 = double.NaN; }
            if (!Double.IsNaN(_f2)) { _f2 = double.NaN; }
        }
        protected override void VerifyProcess()
        {
            //Check that the symbol is a known element
            if (Parameters[0].IsNull || String.IsNullOrWhiteSpace(Parameters[0].ValueString))
            {
                // Returns here so the table search never runs on an empty symbol.
                pools.ErrorsWrite(Line, (int)Errors.MacroListErrors.AtomTypeEmpty, ObjectClass, $"String file name is empty");
                return;
            }
            string symbol = Parameters[0].ValueString.ToUpperInvariant();
            bool found = false;
            // Linear, case-insensitive scan in which the first matching entry wins. When nothing
            // matches, AtomicNumber keeps its previous value and an error is written under the
            // same code as an empty symbol.
            for (int i = 0; i < AtomicWeight.AtomicInfos.Length; i++)
            {
                if (symbol == AtomicWeight.AtomicInfos[i].Symbol.ToUpperInvariant())
                {
                    AtomicNumber = AtomicWeight.AtomicInfos[i].AtomicNumber;
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                pools.ErrorsWrite(Line, (int)Errors.MacroListErrors.AtomTypeEmpty, ObjectClass, $"Atomic symbol not recognized: {symbol}");
            }
        }
        /// <summary>
        /// Lets callers without carriers run the base precalculation by passing null for both.
        /// </summary>
        public void PreCalcule()
        {
            base.PreCalcule(null, null);
        }
        #endregion
    }
}
