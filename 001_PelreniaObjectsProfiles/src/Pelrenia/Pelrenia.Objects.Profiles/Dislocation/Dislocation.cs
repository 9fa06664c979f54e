/*
 * Models peak broadening from dislocations with the Wilkens model, for cubic phases only, and
 * supplies the same model for strain images. CalculeHS runs for each reflection and stores
 * density, outer cut-off radius, squared Burgers length and contrast factor in the ProfileInfo.
 * CalculeProfileFT then reads these values back to give the Fourier coefficient at length xL.
 * GetStrainModel wraps the same formula in a closure over hkl and L, which the base class turns
 * into images. Two parameter sets exist: five values for edge dislocations, or eight values that
 * add screw coefficients and an edge fraction.
 */
using System;
using System.Globalization;
using System.Numerics;
using BaseLibrary.Math;
using Pelrenia;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.ObjectsBase;
using Pelrenia.Results;

namespace Pelrenia.Objects.Profiles
{
	public class Dislocation : DislocationBase, I3DImage
	{
		/// <summary>
		/// The carrier argument is not used. The call goes to the base StrainImages, which asks
		/// GetStrainModel for the model.
		/// </summary>
		public Results3DData[] GetResults3DData(CarrierToCalcule carrierCalc,
		                                        Pelrenia.Math.Matrix.iMatrix G, Pelrenia.Math.Matrix.iMatrix GS,
		                                        byte lattice, byte axisChoice, byte laue)
		{
			return StrainImages(G, GS, lattice, axisChoice, laue);
		}

		protected override StrainModel? GetStrainModel(
			Pelrenia.Math.Matrix.iMatrix G, Pelrenia.Math.Matrix.iMatrix GS,
			byte lattice, byte axisChoice, byte laue)
		{
			// The model needs fixed numeric parameters. When CanCalculateBefore is false, the
			// parameters are expressions that CalculeHS evaluates for each reflection, so no
			// single model exists.
			if (!CanCalculateBefore || dParameters == null || G == null || GS == null)
				return null;
			// Only Laue classes 9 and 10 are accepted, the same test that CalculeHS applies for
			// cubic structures.
			if (laue != 9 && laue != 10)
				return null;
			if (dParameters.Length != 5 && dParameters.Length != 8)
				return null;

			double rho = dParameters[0];
			double re = dParameters[1];
			// The stored value is the square of the Burgers parameter, so b = 2.5 gives 6.25.
			double b2 = MathMethods.IntPow(dParameters[2], 2);
			double aEdge = dParameters[3];
			double bEdge = dParameters[4];
			// With the five-value set, the screw values stay NaN and the edge-only overload of
			// DislocationC is used.
			bool misto = (dParameters.Length == 8);
			double aScrew = misto ? dParameters[5] : double.NaN;
			double bScrew = misto ? dParameters[6] : double.NaN;
			double fracEdge = misto ? dParameters[7] : double.NaN;

			// The edge coefficients are checked only for NaN here; their sign is not tested.
			if (double.IsNaN(rho) || rho <= 0 || double.IsNaN(re) || re <= 0
			|| double.IsNaN(b2) || b2 <= 0 || double.IsNaN(aEdge) || double.IsNaN(bEdge)
			|| (misto && (double.IsNaN(aScrew) || double.IsNaN(bScrew) || double.IsNaN(fracEdge))))
				return null;

			ISphericalHarmonic sh = new SHJarvinen();
			sh.SetSymmetry(laue, lattice, axisChoice);

			// The closure keeps the validated values and works out h2 and the contrast factor
			// again for each hkl it receives.
			Func<double[], double, double> mssHkl = (hkl, L) =>
			{
				double h2 = DislocationMethods.DislocationH2(hkl[0], hkl[1], hkl[2]);
				double C = misto
					? DislocationMethods.DislocationC(aEdge, bEdge, aScrew, bScrew, fracEdge, h2)
					: DislocationMethods.DislocationC(aEdge, bEdge, h2);
				return DislocationMethods.MeanSquareStrainWilkens(C, rho, b2, re, L);
			};

			// The invariant culture keeps '.' as the decimal separator. The text shows the raw
			// Burgers value, not its square.
			string desc = string.Create(CultureInfo.InvariantCulture,
				$"Wilkens model, rho {rho:G4} 1/Å², Re {re:G4} Å, b {dParameters[2]:G4} Å");

			return new StrainModel(mssHkl, sh, desc);
		}
			#region Sets

		/// <summary>
		/// Index 0 is the five-parameter edge set and index 1 is the eight-parameter mixed set. The
		/// same order is used in the identifier, minimum and maximum tables.
		/// </summary>
		private static PropertyType[][] _parametersType =
		{
			new PropertyType[5],

			new PropertyType[8],
		};

		/// <summary>
		/// The identifier order matches the dParameters and Parameters indices that CalculeHS and
		/// GetStrainModel read.
		/// </summary>
		private static string[][] _parameterIdentifier =
		{
			new[]{"rho", "re", "burgers", "disla", "dislb"},

			new[]{"rho", "re", "burgers", "aegde", "begde", "ascrew", "bscrew", "fracegde"}
		};

		/// <summary>
		/// Each entry is (index, minimum, exclusive). Index 0 must be above 0, indices 1 and 2 at
		/// least 0, and index 3 above 0. The mixed set also needs indices 5 and 7 above 0.
		/// </summary>
		private static (int indexOrName, object minimum, bool isExclusive)[][] _parameterMin =
		{
			new (int indexOrName, object minimum, bool isExclusive)[]{
				(0, 0, true),
				(1, 0, false),
				(2, 0, false),
				(3, 0, true),
			},

			new (int indexOrName, object minimum, bool isExclusive)[]{
				(0, 0, true),
				(1, 0, false),
				(2, 0, false),
				(3, 0, true),
				(5, 0, true),
				(7, 0, true),
			},
		};
		/// <summary>
		/// The edge set has no maxima. In the mixed set, index 7 must stay below 1, so the edge
		/// fraction lies strictly between 0 and 1.
		/// </summary>
		private static (int indexOrName, object maximum, bool isExclusive)[][] _parameterMax =
		{
			null,
			new (int indexOrName, object maximum, bool isExclusive)[]{
				(7, 1, true),
			},
		};
		protected override PropertyType[][] ParametersType => _parametersType;

		protected override string[][] ParametersIdentifier => _parameterIdentifier;

		protected override (int, object, bool)[][] ParameterMin => _parameterMin;

		protected override (int, object, bool)[][] ParameterMax => _parameterMax;

		#endregion

		#region Constructor

		/// <summary>
		///  Dislocation
		/// </summary>
		public Dislocation(ObjectFields fields, ProfileLevel level) : base(fields, level)
		{
		}

		#endregion

		#region Math Functions

		/// <summary>
		/// Fills HSPartial with [rho, Re, b²] and k with the contrast factor. HS is cleared to NaN
		/// because the width is carried by these parts rather than by one value.
		/// </summary>
		protected override void CalculeHS(CarrierExperimental carrierExp,
			CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
		{
			if (pools.IsCancel)
				return;

			if (carrierPha.Laue != 9 && carrierPha.Laue != 10)
			{
				pools.ErrorsWrite(Line, 2220, ObjectClass,
					"The profile " + ObjectClass + " only can be used for cubic structure.");
				return;
			}

			// The array is replaced when it is missing or has the wrong size, because
			// CalculeProfileFT reads indices 0 to 2.
			if (info.HSPartial == null || info.HSPartial.Length != 3)
				info.HSPartial = new double[3];

			if (!double.IsNaN(info.HS))
				info.HS = double.NaN;

			double aEdge, bEdge;
			double aScrew = double.NaN, bScrew = double.NaN, fracEdge = double.NaN;

			// Fixed values are read directly. Otherwise each parameter node is evaluated against
			// the current reflection.
			if (CanCalculateBefore)
			{
				info.HSPartial[0] = dParameters[0];
				info.HSPartial[1] = dParameters[1];
				info.HSPartial[2] = MathMethods.IntPow(dParameters[2], 2);
				aEdge = dParameters[3];
				bEdge = dParameters[4];
				if (dParameters.Length == 8)
				{
					aScrew = dParameters[5];
					bScrew = dParameters[6];
					fracEdge = dParameters[7];
				}
			}
			else
			{
				info.HSPartial[0] = pools.EvaluateNode(Parameters[0].ValueDecimal,
					carrierExp.carrierCalc, carrierRef);
				info.HSPartial[1] = pools.EvaluateNode(Parameters[1].ValueDecimal,
					carrierExp.carrierCalc, carrierRef);
				info.HSPartial[2] = MathMethods.IntPow(pools.EvaluateNode(Parameters[2].ValueDecimal,
					carrierExp.carrierCalc, carrierRef), 2);
				aEdge = pools.EvaluateNode(Parameters[3].ValueDecimal,
					carrierExp.carrierCalc, carrierRef);
				bEdge = pools.EvaluateNode(Parameters[4].ValueDecimal,
					carrierExp.carrierCalc, carrierRef);
				if (Parameters.Count == 8)
				{
					aScrew = pools.EvaluateNode(Parameters[5].ValueDecimal,
						carrierExp.carrierCalc, carrierRef);
					bScrew = pools.EvaluateNode(Parameters[6].ValueDecimal,
						carrierExp.carrierCalc, carrierRef);
					fracEdge = pools.EvaluateNode(Parameters[7].ValueDecimal,
						carrierExp.carrierCalc, carrierRef);
				}
			}

			double h2 = DislocationMethods.DislocationH2(carrierRef.HKL);
			info.I0Rigth = h2;
			info.I0Left = 1;
			// Both screw values are still NaN only when the five-parameter set is used, so this
			// test picks the edge-only contrast factor.
			if (double.IsNaN(aScrew) && double.IsNaN(bScrew))
				info.k = DislocationMethods.DislocationC(aEdge, bEdge, h2);
			else
				info.k = DislocationMethods.DislocationC(aEdge, bEdge, aScrew, bScrew, fracEdge, h2);
		}

		/// <summary>
		/// Returns exp(-(π/2)·(L/d)²·C·rho·b²·f(L/Re)) as a real number. For example, with L = 100
		/// and d = 2, (L/d)² = 2500. At L = 0 the result is exactly 1.
		/// </summary>
		protected override Complex CalculeProfileFT(CarrierExperimental carrierExp,
		                                            CarrierPhase carrierPha, CarrierReflection carrierRef,
		                                            ProfileInfo info, double xL)
		{
			Complex FS;

			if (xL == 0)
				FS = new Complex(1, 0);
			else
				FS = new Complex(System.Math.Exp(-(System.Math.PI / 2.0) * MathMethods.IntPow((xL / carrierRef.d), 2) * info.k * info.HSPartial[0] * info.HSPartial[2] * DislocationMethods.WilkensFunction(xL / info.HSPartial[1])), 0);

			// A nonzero Split moves the peak by multiplying with exp(-i·2π·Split·L), the Fourier
			// shift theorem.
			if (info.Split != 0)
			{
				Complex CS = new Complex(System.Math.Cos(info.Split * 2 * System.Math.PI * xL), -System.Math.Sin(info.Split * 2 * System.Math.PI * xL));
				return FS * CS;
			}

			return FS;
		}

		/// <summary>
		/// Replaces the base check on HSPartial, so only the sign of the contrast factor is tested
		/// here. Any error is attached to the fourth parameter node.
		/// </summary>
		protected override void VerifyInfo(ProfileInfo info)
		{
			if (info.k < 0)
				pools.AddErrorNode(TerminalLevel, Line, 2210, ObjectClass,
					"Contrast factor can not be negative. Current " + info.k.ToString("G4", CultureInfo.InvariantCulture) +
					" for peak " + info.xPeak.ToString("G5", CultureInfo.InvariantCulture), Parameters?[3]?.ValueDecimal);
		}

		#endregion
	}
}
