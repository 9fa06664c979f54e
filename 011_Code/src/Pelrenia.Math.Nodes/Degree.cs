/*
 * Node that applies MathMethods.Degrees to its single child's value.
 */
using System;
using System.Globalization;
using BaseLibrary.Math;

namespace Pelrenia.Math.Nodes
{
    public class Degree : Node
    {
        public Degree(string parfunc, in int parLine, INodeRuntime pools) : base(parfunc, in parLine, pools) { }

        public sealed override double GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            // A non-NaN cached Value is returned without touching the child.
            if (!double.IsNaN(Value)) return Value;

            if (NodeUni == null) return double.NaN;

            double value1;
            value1 = MathMethods.Degrees(NodeUni.GetValue(carrierCalc, carrierRef, carrierAlias));
            if (!double.IsNaN(value1)) return value1;

            // The child is evaluated a second time. Error 2210 is raised only if the child gave a
            // real number and the conversion still produced NaN; a NaN child passes up with no new
            // error.
            if (!double.IsNaN(NodeUni.GetValue(carrierCalc, carrierRef, carrierAlias)))
            {
                RaiseNode(terminalLevel, Line, 2210, GetType().Name, string.Format(CultureInfo.InvariantCulture, "The operation {0} returns NaN", GetType().Name));
            }
            return double.NaN;
        }

    }
}
