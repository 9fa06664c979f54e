/*
 * Two-argument function node returning RandomMethods.Randon(pmin, pmax), drawn fresh on each
 * GetValue unless Value is set. verifyCondictionsProcess reports an error at parse time unless
 * exactly two arguments were given. An evaluation with any other count, or with a missing
 * argument, silently yields NaN.
 */
using System;
using System.Globalization;

using BaseLibrary.Math;
using BaseLibrary.Numbers;
using Pelrenia.ProcessCodeBasic;

namespace Pelrenia.Math.Nodes
{
    public class Randon : NodeList
	{
		public Randon(string parfunc, in int parLine, INodeRuntime pools) : base(parfunc, in parLine, pools)
		{
		}

		public sealed override double GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
		{
			if (!double.IsNaN(Value))
				return Value;

            if (Nodes?.Count == 2 && Nodes != null)
			{
				if (Nodes[0] == null || Nodes[1] == null)
					return double.NaN;

                // Both bounds are evaluated with a null carrierCalc.
                double pmin = Nodes[0].GetValue(null, carrierRef, carrierAlias);

                double pmax = Nodes[1].GetValue(null, carrierRef, carrierAlias);

                double randonResult = RandomMethods.Randon(pmin, pmax);

				if (!double.IsNaN(randonResult))
					return randonResult;
				// The arguments are evaluated again so that only a NaN produced by the random call
				// itself is reported, not one passed up from a bound.
				if (!double.IsNaN(Nodes[0].GetValue(carrierCalc, carrierRef, carrierAlias)) && !double.IsNaN(Nodes[1].GetValue(carrierCalc, carrierRef, carrierAlias)))
					RaiseNode(terminalLevel, Line, 2210, GetType().Name, string.Format(CultureInfo.InvariantCulture, "The operation {0} returns NaN", GetType().Name));
			}
			return double.NaN;
        }

		/// <summary>
		/// Runs at the end of Process, once Nodes holds exactly the parsed arguments.
		/// </summary>
		protected override void verifyCondictionsProcess()
		{
			if (Nodes.Count != 2)
				RaiseGlobal(Line, 2220, GetType().Name, string.Format(CultureInfo.InvariantCulture, "Function {0} must have 2 decimal parameters", GetType().Name));
        }
	}
}
