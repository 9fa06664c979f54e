/*
 * Grouping node that returns its single inner node's value, preferring Value, then the cached
 * _value, and only then evaluating NodeUni.
 */
using BaseLibrary.Numbers;
using Pelrenia.ProcessCodeBasic;

namespace Pelrenia.Math.Nodes
{
    public class Parenthesis : Node
	{
		public Parenthesis(string parfunc, in int parLine, INodeRuntime pools) : base(parfunc, in parLine, pools)
		{
		}

		public sealed override double GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
		{
			if (!double.IsNaN(Value))
				return Value;

            if (!double.IsNaN(_value))
				return _value;

            // Without an inner node the group yields NaN.
            if (NodeUni == null)
				return double.NaN;

            return NodeUni.GetValue(carrierCalc, carrierRef, carrierAlias);
        }
	}
}
