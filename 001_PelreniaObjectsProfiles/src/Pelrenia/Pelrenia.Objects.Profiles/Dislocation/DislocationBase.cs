/*
 * Holds the parts shared by dislocation profiles. These profiles are symmetric and are computed
 * only in Fourier space. They can have one DislocationShift child that moves the peak.
 * PreCalculeConv stores the shift and the d-spacing in the ProfileInfo, and NeedRecomputeShape
 * later compares those values, with the contrast factor and the HSPartial values, against the last
 * ones used. Area, integral breadth and FWHM are left as NaN. For visualisation, a derived class
 * gives a StrainModel through GetStrainModel. StrainImages turns it into RMSS and RMSD images by
 * direction, and GetResultsChartData turns it into RMSS and RMSD charts against Fourier length,
 * one series per reflection family.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrenia.Math;
using Pelrenia.Enumerators;
using Pelrenia;
using Pelrenia.Math.Nodes;
using Pelrenia.Results;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.ObjectsBase;

namespace Pelrenia.Objects.Profiles
{
	public class DislocationBase : ProfileBase, IChartResults
	{
		/// <summary>Default Fourier length L (Å) for strain calculations.</summary>
		internal const double DefaultFourierLength = 100;

		/// <summary>Label of the Fourier-length argument.</summary>
		internal const string FourierLengthLabel = "Fourier length L (Å)";

		/// <summary>Upper bound for the chart Fourier-length arguments.</summary>
		internal const double MaxChartFourierLength = 10000;

		/// <summary>Default initial L (Å) of the chart sweeps.</summary>
		internal const double DefaultChartInitialLength = 1;
		#region Sets

		/// <summary>
		/// The single child slot, Children[0], holds the DislocationShift.
		/// </summary>
		protected override int TotalChildren => 1;
		internal DislocationShift? DislocationShift
		{
			// The 'as' cast yields null when the slot is empty or holds another type.
			get => Children[0] as DislocationShift;
			set => Children[0] = value;
		}

		/// <summary>True when the profile is cut off at zero.</summary>
		public override bool IsCutoff => false;

		/// <summary>True when the profile can be calculate in real space.</summary>
		public override bool CanRealSpace => false;

		/// <summary>True when the profile can be calculate in FFT space.</summary>
		public override bool CanFFTSpace => true;

		internal override bool IsSymmetric => true;

		public override bool HasSpecialNumConv => false;


		protected override bool? SpaceDefault => true;

		#endregion

		#region Constructor
		/// <summary>
		/// Constructor
		/// </summary>
		public DislocationBase(ObjectFields fields, ProfileLevel level) : base(fields, level)
		{
		}
		#endregion

		#region Push functions

		protected override bool ProcessChildren(ObjectFields field)
		{
			// The class name is matched without regard to case. The first DislocationShift creates
			// the child, or updates the existing one. Each later one is reported as error 1160 but
			// still counts as handled.
			if (field.ObjectClass.ToUpperInvariant() == "DISLOCATIONSHIFT")
			{
				CountChildren[0]++;
				if (CountChildren[0] == 1)
				{
					if (DislocationShift == null)
						DislocationShift = new DislocationShift(field);
					else
						DislocationShift.Update(field);
				}
				else
				{
					pools.ErrorsWrite(field.Line, 1160, field.ObjectClass, "");
				}
				return true;
			}

			return false;
		}

		#endregion

		#region Math Functions

		public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
		{
			base.PreCalcule(carrierCalc, carrierRef);

			// The shift child is prepared after the base step, so that it works with the
			// reflection the base has already set up.
			DislocationShift?.PreCalcule(carrierCalc, carrierRef);
			if (!CanCalculateBefore)
				return;
		}

		public override void PreCalculeConv(CarrierExperimental carrierExp, CarrierPhase carrierPha,
			CarrierReflection? carrierRef, ProfileInfo info)
		{
			base.PreCalculeConv(carrierExp, carrierPha, carrierRef, info);

			// The shift is written into info first. The d-spacing is NaN when no reflection is
			// given.
			DislocationShift?.CalculeShift(info);

			info.DSpacing = carrierRef?.d ?? double.NaN;
		}

		/// <summary>
		/// Any change in k, Split, d or the three HSPartial values forces the shape to be
		/// recomputed. A missing HSPartial entry is fed in as NaN. stackalloc keeps the six-value
		/// buffer off the heap.
		/// </summary>
		protected override bool NeedRecomputeShape(ProfileInfo info)
		{
			Span<double> input = stackalloc double[6];
			input[0] = info.k;
			input[1] = info.Split;
			input[2] = info.DSpacing;
			input[3] = info.HSPartial != null && info.HSPartial.Length > 0 ? info.HSPartial[0] : double.NaN;
			input[4] = info.HSPartial != null && info.HSPartial.Length > 1 ? info.HSPartial[1] : double.NaN;
			input[5] = info.HSPartial != null && info.HSPartial.Length > 2 ? info.HSPartial[2] : double.NaN;
			return info.ShapeInputsChanged(input);
		}

		/// <summary>
		/// Left empty because the Wilkens parameters are filled by CalculeHS in the derived
		/// profile.
		/// </summary>
		protected override void CalculeH(CarrierExperimental carrierExp,
			CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
		{
		}

		#region Strain image (RMSS / RMSD — 3D visualisation)

		/// <summary>
		/// meanSquareStrain takes (theta, phi, L). Without a model, symmetry or metric matrix, no
		/// image is built.
		/// </summary>
		protected Results3DData[] BuildStrainImages(
			Func<double, double, double, double>? meanSquareStrain, ISphericalHarmonic? sh,
			string modelDescription,
			Pelrenia.Math.Matrix.iMatrix? G, byte lattice, byte axisChoice)
		{
			if (meanSquareStrain == null || sh == null || G == null)
				return Array.Empty<Results3DData>();

			// Quick validity probe based on the [001] direction.
			double mss001 = meanSquareStrain(0.0, 0.0, DefaultFourierLength);
			// The second probe, at theta = π/2 with phi = 0, must also be a number before any
			// image is built.
			double mss100 = meanSquareStrain(System.Math.PI / 2.0, 0.0, DefaultFourierLength);
			if (double.IsNaN(mss001) || double.IsNaN(mss100))
				return Array.Empty<Results3DData>();

			// RMSS = sqrt(mss). A zero, negative or NaN mss gives 0 because the comparison fails,
			// and mss = 1e-6 gives 1e-3.
			var r = new Results3DData((theta, phi, argument) =>
			{
				double mss = meanSquareStrain(theta, phi, FourierLengthFromArgument(argument));
				return mss > 0 ? System.Math.Sqrt(mss) : 0.0;
			})
			{
				Label = ObjectClass + " RMSS",
				Description = ObjectClass + ". Root mean square strain <eps_hkl^2(L)>^1/2 by direction, at Fourier length L. " + modelDescription,
				TypeData = Pelrenia.Results.ResultsEnumerators.Data3DType.RmsStrain,
				Quantity = Results3DQuantity.RmsStrain,
				Argument = DefaultFourierLength,
				ArgumentLabel = FourierLengthLabel,
			};

			r.SetLatticeInfo(G, lattice, axisChoice, sh);

			// RMSD = L·sqrt(mss). For example, L = 100 Å and mss = 1e-6 give 0.1 Å.
			var rd = new Results3DData((theta, phi, argument) =>
			{
				double L = FourierLengthFromArgument(argument);
				double mss = meanSquareStrain(theta, phi, L);
				return mss > 0 ? L * System.Math.Sqrt(mss) : 0.0;
			})
			{
				Label = ObjectClass + " RMSD",
				Description = ObjectClass + ". Root mean square displacement <dL_hkl^2(L)>^1/2 = L <eps_hkl^2(L)>^1/2 by direction, in A. " + modelDescription,
				TypeData = Pelrenia.Results.ResultsEnumerators.Data3DType.RmsDisplacement,
				Quantity = Results3DQuantity.RmsDisplacement,
				Argument = DefaultFourierLength,
				ArgumentLabel = FourierLengthLabel,
			};

			rd.SetLatticeInfo(G, lattice, axisChoice, sh);

			return [r, rd];
		}

		/// <summary>Strain model used for the strain images and charts. Null when the model
		/// can not be used.</summary>
		protected virtual StrainModel? GetStrainModel(Pelrenia.Math.Matrix.iMatrix G, Pelrenia.Math.Matrix.iMatrix GS,
			byte lattice, byte axisChoice, byte laue)
		{
			// The base returns null, so images and charts stay empty unless a derived class
			// overrides this.
			return null;
		}

		/// <summary>RMSS and RMSD images by direction of the strain model.</summary>
		protected Results3DData[] StrainImages(Pelrenia.Math.Matrix.iMatrix G, Pelrenia.Math.Matrix.iMatrix GS,
			byte lattice, byte axisChoice, byte laue)
		{
			// Each direction (theta, phi) is changed into an hkl through the metric matrix G
			// before the model is evaluated.
			var model = GetStrainModel(G, GS, lattice, axisChoice, laue);
			if (model == null)
				return Array.Empty<Results3DData>();
			return BuildStrainImages(
				(theta, phi, L) => model.MeanSquareStrainHkl(
					DislocationMethods.HklFromCartesianDirection(theta, phi, G, lattice), L),
				model.Sh, model.Description, G, lattice, axisChoice);
		}

		#endregion

		#region Strain lc (RMSS / RMSD vs L — chart visualisation)

		/// <summary>
		/// Chart Fourier lengths must be above 0 and at most 10000 Å.
		/// </summary>
		private static ResultsChartNumberArgument FourierLengthArgument(string label, double value) =>
			new()
			{
				Label = label,
				Unit = "Å",
				Default = value,
				Min = 0,
				MinExclusive = true,
				Max = MaxChartFourierLength,
			};

		public ResultsChartData[] GetResultsChartData(CarrierToCalcule carrierCalc, Pelrenia.Math.Matrix.iMatrix G, Pelrenia.Math.Matrix.iMatrix GS,
			byte lattice, byte axisChoice, byte laue, IReadOnlyList<int[]> phaseReflections)
		{
			// With no reflections there are no families to plot, so no charts are returned.
			if (phaseReflections == null || phaseReflections.Count == 0)
				return Array.Empty<ResultsChartData>();

			var model = GetStrainModel(G, GS, lattice, axisChoice, laue);
			if (model == null)
				return Array.Empty<ResultsChartData>();

			Func<double[], double, double> ms = model.MeanSquareStrainHkl;

			// Reflections are grouped into families. Each family has a key, labels and a
			// representative hkl that stands in for it.
			var families = StrainChartFamilies.Build(phaseReflections, ms);
			if (families.Count == 0)
				return Array.Empty<ResultsChartData>();

			var seriesArgument = new ResultsChartSeriesArgument
			{
				Label = "Reflection family",
				Options = families.Select(f => new ResultsChartSeriesOption(f.Key, f.ShortLabel, f.LongLabel)).ToArray(),
				DefaultSelection = StrainChartFamilies.DefaultSelection(families, ms, laue, lattice),
				MaxSelected = 15,
			};

			// Keys are compared ordinally and map to the representative hkl as doubles, for lookup
			// inside the chart closures.
			var representative = families.ToDictionary(f => f.Key, f => StrainChartFamilies.ToDouble(f.Representative), StringComparer.Ordinal);

			// The X range of the RMSS chart runs from argument 0 ("Initial L", default 1) to
			// argument 1 ("Final L", default 100), with exponential spacing. An unknown series key
			// gives NaN.
			ResultsChartData rs = new ResultsChartData((L, seriesKey, args) =>
			{
				double mss = FamilyMeanSquareStrain(seriesKey, L);
				if (double.IsNaN(mss))
					return double.NaN;
				return mss > 0 ? System.Math.Sqrt(mss) : 0.0;
			})
			{
				Label = ObjectClass + " RMSS",
				Description = ObjectClass + ". Root mean square strain <eps_hkl^2(L)>^1/2 against Fourier length L, by reflection family. " + model.Description,
				XAxisLabel = FourierLengthLabel,
				YAxisLabel = "RMSS <eps^2(L)>^1/2",
				NumberArguments = [FourierLengthArgument("Initial L", 1), FourierLengthArgument("Final L", DefaultFourierLength)],
				XStartArgument = 0,
				XEndArgument = 1,
				XSpacing = ChartXSpacing.Exponential,
				SeriesArgument = seriesArgument,
			};

			// The RMSD chart starts at a fixed L of 0 and has only a "Final L" argument. L ≤ 0
			// returns 0 because the displacement there is zero.
			ResultsChartData rd = new ResultsChartData((L, seriesKey, args) =>
			{
				if (L <= 0)
					return 0.0;
				double mss = FamilyMeanSquareStrain(seriesKey, L);
				if (double.IsNaN(mss))
					return double.NaN;
				return mss > 0 ? L * System.Math.Sqrt(mss) : 0.0;
			})
			{
				Label = ObjectClass + " RMSD",
				Description = ObjectClass + ". Root mean square displacement <dL_hkl^2(L)>^1/2 = L <eps_hkl^2(L)>^1/2 against Fourier length L, in A, by reflection family. " + model.Description,
				XAxisLabel = FourierLengthLabel,
				YAxisLabel = "RMSD (Å)",
				NumberArguments = [FourierLengthArgument("Final L", DefaultFourierLength)],
				XStartFixed = 0,
				XEndArgument = 0,
				XSpacing = ChartXSpacing.Exponential,
				SeriesArgument = seriesArgument,
			};

			return [rs, rd];

			// Mean square strain of the representative reflection of the family; NaN for an unknown family.
			double FamilyMeanSquareStrain(object? key, double L)
			{
				// Only string keys found in the dictionary give a value; any other key returns
				// NaN.
				return key is string s && representative.TryGetValue(s, out double[]? hkl) ? ms(hkl, L) : double.NaN;
			}
		}

		#endregion

		/// <summary>Mean square strain by reflection and Fourier length, with the symmetry
		/// and a description of the model.</summary>
		protected sealed record StrainModel(Func<double[], double, double> MeanSquareStrainHkl, ISphericalHarmonic Sh, string Description);

		#endregion

		internal override void CalculeArea(CarrierExperimental carrierExp, CarrierPhase carrierPha,
			CarrierReflection carrierRef, ProfileInfo info)
		{
			// This profile gives no closed-form area; NaN marks the value as not computed, as do
			// CalculeBeta and CalculeFwhm below.
			info.Area = double.NaN;
		}

		protected override void CalculeBeta(CarrierExperimental carrierExp, CarrierPhase carrierPha,
			CarrierReflection carrierRef, ProfileInfo info)
		{
			info.Beta = double.NaN;
		}

		protected override void CalculeFwhm(CarrierExperimental carrierExp, CarrierPhase carrierPha,
			CarrierReflection carrierRef, ProfileInfo info)
		{
			info.Fwhm = double.NaN;
		}

		protected override void VerifyInfo(ProfileInfo info)
		{
			// HSPartial must already hold at least two entries. Index 0 (density) and index 1
			// (cut-off radius) must not be negative.
			if (info.HSPartial[0] < 0)
				pools.AddErrorNode(TerminalLevel, Line, 2220, ObjectClass,
					$"The first parameter of {ObjectClass} must be greater than or equal to zero.",
					Parameters?[0]?.ValueDecimal);
			if (info.HSPartial[1] < 0)
				pools.AddErrorNode(TerminalLevel, Line, 2220, ObjectClass,
					$"The second parameter of {ObjectClass} must be greater than or equal to zero.",
					Parameters?[1]?.ValueDecimal);
		}

		internal static double FourierLengthFromArgument(object argument)
		{
			// Returns the default of 100 when the argument can't be converted or isn't above 0.
			// The !(v > 0) test also catches NaN. For example, -5 gives 100 and 250 gives 250.
			return !Results3DData.TryArgumentToDouble(argument, out double v) || !(v > 0)
				? DefaultFourierLength : v;
		}
	}
}
