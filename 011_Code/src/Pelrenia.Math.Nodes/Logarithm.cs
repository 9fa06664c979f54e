/*
 * Node that takes the base-10 logarithm of its single child.
 */
using System;
using System.Globalization;

namespace Pelrenia.Math.Nodes
{
    public class Logarithm : Node
    {
        public Logarithm(string parfunc, in int parLine, INodeRuntime pools) : base(parfunc, in parLine, pools) { }

        public sealed override double GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            if (!double.IsNaN(Value)) return Value;

            if (NodeUni == null)
                return double.NaN;

            double value1;
            // Log10(0) gives negative infinity rather than NaN, so a zero input returns here with
            // no error.
            value1 = System.Math.Log10(NodeUni.GetValue(carrierCalc, carrierRef, carrierAlias));
            if (!double.IsNaN(value1))
                return value1;
            // The child is evaluated again to pick the message. A negative input gets its own
            // message, any other non-NaN input that still produced NaN gets the generic one, and a
            // NaN child raises nothing.
            if (NodeUni.GetValue(carrierCalc, carrierRef, carrierAlias) < 0)
            {
                RaiseNode(terminalLevel, Line, 2210, GetType().Name, String.Format(CultureInfo.InvariantCulture, "There is no Natural Logarithm of a negative number", GetType().Name));
            }
            else if (!double.IsNaN(NodeUni.GetValue(carrierCalc, carrierRef, carrierAlias)))
            {
                RaiseNode(terminalLevel, Line, 2210, GetType().Name, String.Format(CultureInfo.InvariantCulture, "The operation {0} returns NaN", GetType().Name));
            }
            return double.NaN;
        }

    }
}
