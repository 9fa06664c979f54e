/*
 * Binary node that raises Left to the power Right with System.Math.Pow. It reports a node error
 * only when both operands are numbers but the result is NaN; for example, Pow(-8, 0.5) is NaN.
 */
using System;
using System.Globalization;

using BaseLibrary.Numbers;
using Pelrenia.ProcessCodeBasic;

namespace Pelrenia.Math.Nodes
{
    public class Power : NodeBin
	{
		/// <summary>
		/// The children are not parsed from text here and are expected to be assigned through Left
		/// and Right.
		/// </summary>
		public Power(in int parLine, INodeRuntime pools) : base(in parLine, pools)
		{
		}

		public Power(string parfunc, in int parLine, INodeRuntime pools) : base(parfunc, in parLine, pools)
		{
		}

		public sealed override double GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
		{
            if (!double.IsNaN(Value))
				return Value;

            // With either operand missing the power is NaN and no error is raised.
            if (Left == null || Right == null)
				return double.NaN;

            double result = System.Math.Pow(Left.GetValue(carrierCalc, carrierRef, carrierAlias), Right.GetValue(carrierCalc, carrierRef, carrierAlias));
			if (!double.IsNaN(result))
				return result;
			// The operands are evaluated again to separate a NaN made by Pow from a NaN passed up
			// by an operand; only the first kind is reported.
			if (!double.IsNaN(Left.GetValue(carrierCalc, carrierRef, carrierAlias)) && !double.IsNaN(Right.GetValue(carrierCalc, carrierRef, carrierAlias)))
				RaiseNode(terminalLevel, Line, 2210, GetType().Name, string.Format(CultureInfo.InvariantCulture, "The operation {0} returns NaN.", GetType().Name));
			return double.NaN;
        }
	}
}
