/*
 * Unary node that applies MathMethods.Radians to its inner node's value. It reports a node error
 * when a numeric input gives NaN.
 */
using System;
using System.Globalization;

using BaseLibrary.Math;
using BaseLibrary.Numbers;
using Pelrenia.ProcessCodeBasic;

namespace Pelrenia.Math.Nodes
{
	public class Radian : Node
	{
		public Radian(string parfunc, in int parLine, INodeRuntime pools) : base(parfunc, in parLine, pools)
		{
		}

		public sealed override double GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
		{
			if (!double.IsNaN(Value))
				return Value;

            if (NodeUni == null)
				return double.NaN;

            double result = MathMethods.Radians(NodeUni.GetValue(carrierCalc, carrierRef, carrierAlias));
			if (!double.IsNaN(result))
				return result;
			// An input that is already NaN passes through unreported, so the error is raised once,
			// at the node where NaN first appears.
			if (!double.IsNaN(NodeUni.GetValue(carrierCalc, carrierRef, carrierAlias)))
				RaiseNode(terminalLevel, Line, 2210, GetType().Name, string.Format(CultureInfo.InvariantCulture, "The operation {0} returns NaN.", GetType().Name));
			return double.NaN;
        }
	}
}
