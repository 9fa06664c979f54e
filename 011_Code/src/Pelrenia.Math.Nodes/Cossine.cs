/*
 * Node that evaluates the cosine of its single child.
 */
using System;
using System.Globalization;

namespace Pelrenia.Math.Nodes
{
    public class Cossine : Node
    {
        public Cossine(string parfunc, in int parLine, INodeRuntime pools) : base(parfunc, in parLine, pools) { }

        public sealed override double GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            // A non-NaN cached Value short-circuits evaluation.
            if (!double.IsNaN(Value)) return Value;

            if (NodeUni == null) return double.NaN;

            double value1;
            value1 = System.Math.Cos(NodeUni.GetValue(carrierCalc, carrierRef, carrierAlias));
            if (!double.IsNaN(value1)) return value1;

            // The child is evaluated again. Error 2210 is raised only when the child itself is not
            // NaN, as with cos of infinity, so a NaN coming from the child passes up silently.
            if (!double.IsNaN(NodeUni.GetValue(carrierCalc, carrierRef, carrierAlias)))
            {
                RaiseNode(terminalLevel, Line, 2210, GetType().Name, string.Format(CultureInfo.InvariantCulture, "The operation {0} returns NaN", GetType().Name));
            }
            return double.NaN;
        }

    }
}
