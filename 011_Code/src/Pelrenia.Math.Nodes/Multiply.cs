/*
 * Binary node that multiplies its left and right children.
 */
using System;
using System.Globalization;

namespace Pelrenia.Math.Nodes
{
    public class Multiply : NodeBin
    {
        public Multiply(in int parLine, INodeRuntime pools) : base(in parLine, pools) { }

        public Multiply(string parfunc, in int parLine, INodeRuntime pools) : base(parfunc, in parLine, pools) { }
        /// <summary>
        /// A non-NaN cached Value is returned first; a missing child gives NaN.
        /// </summary>
        public sealed override double GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            if (!double.IsNaN(Value))
            {
                return Value;
            }

            if (Left == null || Right == null)
            {
                return double.NaN;
            }

            double value1;
            // A finite product is returned directly. NaN appears when either side is NaN or when
            // infinity is multiplied by zero.
            value1 = Left.GetValue(carrierCalc, carrierRef, carrierAlias) * Right.GetValue(carrierCalc, carrierRef, carrierAlias);
            if (!double.IsNaN(value1)) return value1;
            // Both children are evaluated again. Error 2210 is raised only when neither side was
            // NaN, as with infinity times 0, so a NaN child propagates silently.
            if (!double.IsNaN(Left.GetValue(carrierCalc, carrierRef, carrierAlias)) && !double.IsNaN(Right.GetValue(carrierCalc, carrierRef, carrierAlias)))
            {
                RaiseNode(terminalLevel, Line, 2210, GetType().Name, string.Format(CultureInfo.InvariantCulture, "The operation {0} returns NaN", GetType().Name));
            }
            // Like the other failure paths, this returns the _value field rather than a NaN
            // literal.
            return _value;
        }

    }
}
