/*
 * Two-argument node that calls PseudoVoigtMethods.psVoigtFWHM and returns the eta element of its
 * result when no error was recorded.
 */
using System;

using BaseLibrary.Math;
using BaseLibrary.Numbers;
using Pelrenia.ProcessCodeBasic;

namespace Pelrenia.Math.Nodes
{
    public class psVoigtEta : psVoigt
	{
		public psVoigtEta(string parFunc, in int parline, INodeRuntime pools) : base(parFunc, in parline, pools)
		{
		}

		public sealed override double GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
		{
			if (!double.IsNaN(Value))
				return Value;

			else if (Nodes.Count == 2 && Nodes != null)
			{
				double interp = Nodes[0].GetValue(null, carrierRef, carrierAlias);

				double parEta = Nodes[1].GetValue(null, carrierRef, carrierAlias);

				// A negative argument raises a global error, but psVoigtFWHM still runs.
				if (interp < 0 || parEta < 0)
					RaiseGlobal(Line, 2220, GetType().Name, "The 2 parameters of psvoigth function must be positive");

				(fwhm, eta) = PseudoVoigtMethods.psVoigtFWHM(interp, parEta);

				// Checks the fwhm and eta that were just computed, plus beta left from earlier or
				// its default 0.
				verifyCondictions();

				// Returns NaN whenever the node's error tree holds an error.
				if (!HasErrorTree)
					return eta;
			}
			return double.NaN;
        }
	}
}
