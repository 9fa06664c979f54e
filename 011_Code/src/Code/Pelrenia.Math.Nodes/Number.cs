/*
 * Leaf node for a numeric literal or named constant. Its value is fixed at construction, and
 * GetValue returns it, shifted by DeltaDeriv while derivative calculation is active. A leading '#'
 * marks the literal as not refinable and is stripped before parsing. Text that does not parse as a
 * plain number is split by textServices into value, ESD and factor parts. The factor gives a
 * corrected ESD, which the ESD property exposes only during the runtime's corrected-ESD pass.
 * Named constants and plain numbers get an ESD of zero.
 */
using System;
using System.Globalization;

using BaseLibrary.Numbers;
using Pelrenia.ProcessCodeBasic;

namespace Pelrenia.Math.Nodes
{
    public class Number : Node
	{
		/// <summary>
		/// Set only when the text starts with '#'.
		/// </summary>
		public bool IsNotRefinable { get; }

		public double ESDCorrected
		{
			get
			{
				return esdCorrected;
			}
		}

		/// <summary>
		/// Assigned only on the value-with-ESD path of the constructor; otherwise it stays NaN.
		/// </summary>
		private readonly double esdCorrected = double.NaN;

		public override double ESD
		{
			get
			{
				// The corrected value replaces the stored one only during the corrected-ESD pass.
				if (!double.IsNaN(esdCorrected) && pools.IsCorrectedEsdPass)
					return esdCorrected;
				return base.ESD;
			}
			protected set
			{
				base.ESD = value;
			}
		}

		/// <summary>
		/// Returns the corrected ESD whenever one exists, whatever the pass, and the setter ignores
		/// assignments.
		/// </summary>
		public override double DualCorrectedEsd
		{
			get
			{
				if (!double.IsNaN(esdCorrected))
					return esdCorrected;
				return base.ESD;
			}
			protected set
			{
            }
        }
        public Number(string parfunc, in int parLine, INodeRuntime pools) : base(in parLine, pools)
		{
      
            // For example, "#1.5" sets IsNotRefinable and is then parsed as 1.5.
            if (parfunc.Length > 0 && parfunc[0] == '#')
			{
				IsNotRefinable = true;
				parfunc = parfunc.Substring(1);
			}
			// The comparison uses upper-case text, so "pi" and "Pi" both select the constant.
			if (parfunc.ToUpperInvariant() == "E" || parfunc.ToUpperInvariant() == "PI" || parfunc.ToUpperInvariant() == "NAN" || parfunc.ToUpperInvariant() == "HPLANCK" || parfunc.ToUpperInvariant() == "CLIGHT" || parfunc.ToUpperInvariant() == "NAVOG")
			{
				switch (parfunc.ToUpperInvariant())
				{
				case "E":
					_value = 2.7182818284590451;
					break;
				case "PI":
					_value = 3.1415926535897931;
					break;
				case "NAN":
					_value = double.NaN;
					break;
				case "HPLANCK":
					_value = 4.135667696E-15;
					break;
				case "CLIGHT":
					_value = 299792458.0;
					break;
				case "NAVOG":
					_value = 6.02214076E+23;
					break;
				}
				// Constants carry no uncertainty.
				if (ESD != 0)
					ESD = 0;
			}
			else if (!double.TryParse(parfunc, NumberStyles.Float | NumberStyles.AllowTrailingSign | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _value))
			{
				(string strvalue, string strEsd, string factor) = textServices.GetNumberEsdFactorParameter(parfunc);
				// Stays NaN unless an ESD part is present and parses.
				double esdResult = double.NaN;
				// An empty or unparsable value part raises a global error, and the ESD part is
				// then not read.
				if (string.IsNullOrWhiteSpace(strvalue) || !double.TryParse(strvalue, NumberStyles.Float | NumberStyles.AllowTrailingSign | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _value))
					RaiseGlobal(Line, 1230, GetType().Name, string.Format(CultureInfo.InvariantCulture, "Incorrectly formatted number ({0})", parfunc));
				else if (!string.IsNullOrWhiteSpace(strEsd))
					double.TryParse(strEsd, NumberStyles.Float | NumberStyles.AllowTrailingSign | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out esdResult);
				// ESD is only written when a number was actually parsed for it.
				if (!double.IsNaN(esdResult))
					ESD = esdResult;

				// Reads base.ESD so the stored ESD feeds the factor, not the pass-dependent
				// override.
				esdCorrected = CorrectedEsdFactor.FromFactor(base.ESD, factor);
			}
			else if (ESD != 0)
				ESD = 0;
		}

		/// <summary>
		/// The value is fixed at construction, so there is nothing to pre-calculate.
		/// </summary>
		public sealed override void PreCalculeNode()
		{
		}

		public sealed override double GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
		{

            // For example, with _value 2 and DeltaDeriv 0.001, the derivative node yields 2.001.
            if (!IsCalculeDerivativeNode)
				return _value;
			else
				return _value + DeltaDeriv;
		}

		public sealed override void CalculeESD(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
		{
			// An unknown ESD is treated as zero, and a known ESD is kept.
			if (double.IsNaN(ESD))
				ESD = 0;
		}

		internal sealed override void GetNodeWithESD(Queue<Node> nodeswithESD)
		{
			// Only a known, non-zero ESD is enqueued, and at most once per queue.
			if (!double.IsNaN(ESD) && ESD != 0 && !nodeswithESD.Contains(this))
				nodeswithESD.Enqueue(this);
		}

		/// <summary>
		/// Intentionally empty, so a literal's ESD survives CleanESD calls from its parents.
		/// </summary>
		internal sealed override void CleanESD()
		{
		}
	}
}
