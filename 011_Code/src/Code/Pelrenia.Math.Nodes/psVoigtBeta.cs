/*
 * Two-argument node that computes beta with PseudoVoigtMethods.psVoigtBeta from an area and a FWHM
 * argument, then returns it when no error was recorded.
 */
using System;

using BaseLibrary.Math;
using BaseLibrary.Numbers;
using Pelrenia.ProcessCodeBasic;

namespace Pelrenia.Math.Nodes
{
	public class psVoigtBeta : psVoigt
	{
		public psVoigtBeta(string parfunc, in int parLine, INodeRuntime pools) : base(parfunc, in parLine, pools)
		{
		}

		public sealed override double GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
		{
			if (!double.IsNaN(Value))
				return Value;

			else if (Nodes.Count == 2 && Nodes != null)
			{
				double parArea = Nodes[0].GetValue(null, carrierRef, carrierAlias);

				double parFwhm = Nodes[1].GetValue(null, carrierRef, carrierAlias);

				// A negative argument raises a global error, but the computation still goes on.
				if (parArea < 0 || parFwhm < 0)
					RaiseGlobal(Line, 2220, GetType().Name, "The 2 parameters of psvoigth function must be positive");

				beta = PseudoVoigtMethods.psVoigtBeta(parArea, parFwhm);

				// Only beta is set here, so the fwhm and eta checks see whatever those fields
				// already hold.
				verifyCondictions();

				// Returns NaN whenever the node's error tree holds an error.
				if (!HasErrorTree)
					return beta;
			}
			return double.NaN;
        }
	}
}
