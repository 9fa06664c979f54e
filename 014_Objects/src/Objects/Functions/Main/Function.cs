/*
 * Adds to each Yc point the value of the expression held in the first parameter. The expression is
 * evaluated by pools.EvaluateNode, with the point's x passed in through a new CarrierAlias.
 */
using Pelrenia.Enumerators;
using BaseLibrary.Math;
using System;

namespace Pelrenia.Objects.Functions
{
    public class Function : FunctionBase
    {
        protected override bool[] Dependences { get { return _dependences; } }
        /// <summary>
        /// 0 - Math function, must be independent of other structures.
        /// </summary>
        static readonly bool[] _dependences = new bool[]
        {
            true,
            false,
            false,
            false,
            false,
            false,
            true,
            true,
            true,
        };
        static PropertyType[][] _parametersType = new PropertyType[][]
        {
            new PropertyType[1],
        };
        protected override PropertyType[][] ParametersType { get { return _parametersType; } }

        public Function(ObjectFields fields) : base(fields) { }
        public override void CalculeYc(double[][] Yc, CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            // Without parameters nothing is added. The single form takes one entry, and any
            // further parameters are ignored.
            if (Parameters == null || Parameters.Count == 0) return;
            for (int i = 0; i < carrierCalc.X.Length; i++)
            {
                for (int j = 0; j < carrierCalc.X[i].Length; j++)
                {
                    // A new alias is built for each point, so the expression sees that point's own
                    // x.
                    Yc[i][j] = Yc[i][j] + pools.EvaluateNode(Parameters[0].ValueDecimal, carrierCalc, null, new CarrierAlias(carrierCalc.X[i][j]));
                }
            }
        }
    }
}
