/*
 * Three-argument function node that evaluates a log distribution from its child values x, miu and
 * sigma.
 */
using System;
using System.Globalization;
using BaseLibrary.Math;

namespace Pelrenia.Math.Nodes
{
    internal class LogDistribution : NodeList
    {
        public LogDistribution(string parFunc, in int parline, INodeRuntime pools) : base(parFunc, in parline, pools) { }

        protected sealed override void verifyCondictionsProcess()
        {
            // Exactly three child nodes are required; any other count raises error 2430.
            if (this.Nodes.Count != 3)
                RaiseGlobal(Line, 2430, GetType().Name, string.Format(CultureInfo.InvariantCulture, "Function {0} must have 3 decimal parameters", GetType().Name));
        }
        public sealed override double GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            if (!double.IsNaN(Value)) return Value;

            // With a child count other than three, the method skips evaluation and returns NaN.
            if (this.Nodes.Count == 3 && this.Nodes != null)
            {
                double x = this.Nodes[0].GetValue(carrierCalc, carrierRef, carrierAlias);
                double miu = this.Nodes[1].GetValue(carrierCalc, carrierRef, carrierAlias);
                double sigma = this.Nodes[2].GetValue(carrierCalc, carrierRef, carrierAlias);
                // A negative x or miu raises error 2220 but does not stop evaluation. The error
                // tree check below then turns the result into NaN.
                if (x < 0 || miu < 0)
                {
                    RaiseGlobal(Line, 2220, GetType().Name, "The 2 first parameters of logdist function must be positive");
                }
                verifyCondictions();
                // The library call takes its arguments as miu, sigma, x, which is not the order of
                // the child nodes.
                double value1 = Functions.LogDistribution(miu, sigma, x);
                // Any error recorded in the tree, including one from verifyCondictions, causes NaN
                // to be returned instead of the computed value.
                if (!HasErrorTree)
                    return value1;
            }
            return double.NaN;
        }
    }
}
