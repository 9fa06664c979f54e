/*
 * Two-argument node that computes fwhm with PseudoVoigtMethods.psVoigtHG from a Gaussian FWHM
 * argument and eta, and returns it when no error was recorded.
 */
using System;

using BaseLibrary.Math;
using BaseLibrary.Numbers;
using Pelrenia.ProcessCodeBasic;

namespace Pelrenia.Math.Nodes
{
	public class psVoigtHG : psVoigt
	{
		public psVoigtHG(string parFunc, in int parline, INodeRuntime pools) : base(parFunc, in parline, pools)
		{
		}

		public sealed override double GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
		{
			if (!double.IsNaN(Value))
				return Value;

			else if (Nodes.Count == 2 && Nodes != null)
			{
				double parFwhmG = Nodes[0].GetValue(null, carrierRef, carrierAlias);

				// The second argument is stored as eta so verifyCondictions checks it.
				eta = Nodes[1].GetValue(null, carrierRef, carrierAlias);

				if (parFwhmG < 0 || eta < 0)
					RaiseGlobal(Line, 2220, GetType().Name, "The 2 parameters of psvoigth function must be positive");

				fwhm = PseudoVoigtMethods.psVoigtHG(parFwhmG, eta);

				// beta is not set here, so its check sees the field's earlier value or its default
				// 0.
				verifyCondictions();

				 // Returns NaN whenever the node's error tree holds an error.
				 if( !HasErrorTree)
				    return fwhm;
			}
			return double.NaN;
        }
	}
}
