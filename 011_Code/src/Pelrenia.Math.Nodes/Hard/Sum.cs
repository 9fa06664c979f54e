using System;

namespace Pelrenia.Math.Nodes
{
    public class Sum : NodeBin
    {
        public Sum(in int parLine, INodeRuntime pools) : base(in parLine, pools) { }
        public Sum(string parfunc, in int parLine, INodeRuntime pools) : base(parfunc, in parLine, pools) { }

        public override sealed double GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            if (!double.IsNaN(Value)) return Value;
            // A missing operand gives NaN without raising any error.
            if (Left == null || Right == null) return double.NaN;

                // NaN with both operands non-NaN comes only from infinities of opposite sign, e.g.
                // +∞ + −∞. That case reaches RaiseNode. On failure both operands are evaluated a
                // second time.
                double value = Left.GetValue(carrierCalc, carrierRef,carrierAlias) + Right.GetValue(carrierCalc, carrierRef, carrierAlias);
                if (!double.IsNaN(value)) return value;

            //Sum can return NaN because the infinite error, in which case it should not raise an error but return NaN
            //In case it receive NaN as parameter it is because the error was raised in one of the parameter and the error does not need to be raised again
                if (!double.IsNaN(Left.GetValue(carrierCalc, carrierRef, carrierAlias)) && !double.IsNaN(Right.GetValue(carrierCalc, carrierRef, carrierAlias)))
                    RaiseNode(terminalLevel, Line, 2210, GetType().Name,
                                 string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                               "The operation {0} returns NaN.", GetType().Name));

                return double.NaN;
        }

    }
}
