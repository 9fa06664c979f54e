/*
 * Takes the square root of its single child node. When the result is NaN, it raises error 2210
 * only if the child's value is negative or a number, and stays silent when the child is already
 * NaN.
 */
using System;

namespace Pelrenia.Math.Nodes
{
    public class SquareRoot : Node
    {
        public SquareRoot(string parfunc, in int parLine, INodeRuntime pools) : base(parfunc, in parLine, pools) {}

        public override sealed double GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            // A non-NaN Value short-circuits evaluation, so the child is not evaluated at all.
            if (!double.IsNaN(Value)) return Value;
            if (NodeUni == null) return double.NaN;

            double valuesqrt = System.Math.Sqrt(NodeUni.GetValue(carrierCalc, carrierRef,carrierAlias));
            // On NaN the child is evaluated again to find the cause; for example, -4 gives a NaN
            // square root and raises the negative-number error.
            if (!double.IsNaN(valuesqrt)) return valuesqrt;
            //Case of negative square
            if (NodeUni.GetValue(carrierCalc, carrierRef, carrierAlias) < 0)
                RaiseNode(terminalLevel, Line, 2210, GetType().Name,
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "There is no SquareRoot of a negative number", GetType().Name));
            else if (!double.IsNaN(NodeUni.GetValue(carrierCalc, carrierRef, carrierAlias)))
                RaiseNode(terminalLevel, Line, 2210, GetType().Name,
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "The operation {0} returns NaN", GetType().Name));

            return double.NaN;
        }
    }
}
