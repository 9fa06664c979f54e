/*
 * Base for the two-argument pseudo-Voigt parameter functions. Each subclass's GetValue evaluates
 * both arguments, fills some of fwhm, eta and beta through PseudoVoigtMethods, and then calls
 * verifyCondictions, which raises node errors for NaN or negative values.
 */
using System;
using System.Globalization;

using BaseLibrary.Math;
using BaseLibrary.Numbers;
using Pelrenia.ProcessCodeBasic;

namespace Pelrenia.Math.Nodes
{
	public class psVoigt : NodeList
	{
		/// <summary>
		/// These fields are scratch space written in GetValue. A field a subclass does not set
		/// keeps its default 0 or its last value, and verifyCondictions still checks it.
		/// </summary>
		protected double fwhm;

		protected double eta;

		protected double beta;

		public psVoigt(string parFunc, in int parline, INodeRuntime pools) : base(parFunc, in parline, pools)
		{
		}

		protected sealed override void verifyCondictionsProcess()
		{
			if (Nodes.Count != 2)
				RaiseGlobal(Line, 2430, GetType().Name, string.Format(CultureInfo.InvariantCulture, "Function {0} must have 2 decimal parameters", GetType().Name));
        }

		protected sealed override void verifyCondictions()
		{
			// Raised at level 4, so HasErrorTree in the subclasses then makes GetValue return NaN.
			if (double.IsNaN(fwhm) || double.IsNaN(eta) || fwhm < 0 || eta < 0)
				RaiseNode(4, Line, 2220, GetType().Name, "eta or fwhm of pseudo voigt function is NaN or negative");
			if (double.IsNaN(beta) || beta < 0)
                RaiseNode(4, Line, 2220, GetType().Name, "beta of pseudo voigt function is NaN or negative");
		}
	}
}
