using System;

namespace Pelrenia.Math.Nodes
{
    public class Tangent : Node
    {
        public Tangent(string parfunc, in int parLine, INodeRuntime pools) : base(parfunc, in parLine, pools) { }

        public override sealed double GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            if (!double.IsNaN(Value)) return Value;
            // A missing operand gives NaN without raising any error.
            if (NodeUni == null) return double.NaN;

            // Math.Tan gives NaN for a NaN or infinite argument. Only the infinite case raises
            // here; near π/2 it returns a large finite value.
            double valuetan = System.Math.Tan(NodeUni.GetValue(carrierCalc, carrierRef, carrierAlias));
            if (!double.IsNaN(valuetan)) return valuetan;
            //In case it receive NaN as parameter it is because the error was raised in one of the parameter and the error does not need to be raised again
            else if (!double.IsNaN(NodeUni.GetValue(carrierCalc, carrierRef, carrierAlias))) 
                RaiseNode(terminalLevel, Line, 2210, GetType().Name,
                            string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                            "The operation {0} returns NaN.", GetType().Name));


            return double.NaN;
        }
    }
}
