using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Reflection.Metadata;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Pelrenia.Objects.Atoms
{
	/// <summary>
	/// Actual object: <b>SiteElement</b><br />
	/// Object Family: Atoms
	/// </summary>
	/// <remarks>
	/// An element occupying an atomic site: its scattering factor, its fraction and its occupancy.
	/// </remarks>
	public class SiteElement : ObjectBase
    {
		protected override int TerminalLevel => 6;
		protected override Enumerators.PropertyType[][] ParametersType => _parametersType;
		private static readonly Enumerators.PropertyType[][] _parametersType = [
			[Enumerators.PropertyType.Number],
		];

		protected override (int, object, bool)[][] ParameterMin => _parameterMin;
		private static (int Min, object Value, bool Mandatory)[][] _parameterMin = [
				// Default
				[
					(0, 0, true),
				],
		];

		#region PUBLIC PROPERTIES
		/// <summary>
		/// The <see cref="TypeObject.SiteElement"/> object.
		/// </summary>
		public SiteElement(ObjectFields fields) : base(fields)
		{ }

		/// <summary>
		/// Syntax name of the object used in the Pelrenia language commands
		/// </summary>
		public override string SyntaxName
		{
			get { return "SiteElement"; }
		}

		private (string Ion, short Atomic, short Valence, double[] a, double[] b, double c) _scateringFactor;

		private double _fn1;
		private double _fn2;

		private double _fraction = 0;
		public double Fraction => _fraction;
		public Math.Nodes.Node nFraction => Parameters[0].ValueDecimal;

		private AtomInfo _atomInfo;

		/// <summary>
		/// The occupancy of the atomic site.
		/// This value is calculated on  the percentage of free site yet occupied by this atom.
		/// </summary>
		/// <remarks>
		/// <para>The Occupancy is calculated using the following formula:<br />Occ(<i>type</i>(<i>i</i>)) = Frac(<i>i</i>) <b>/</b> Sum{for j := 1 to N}Frac(<i>j</i>) <b>/</b> Mult(<i>Atomic Site</i>)<br />
		/// where N is the number of <see cref="SiteElement"/> whose <b>AtomType</b> is the same as in the <i>Atomic Site</i>, and <b>Mult</b> is the multiplicity of the Wyckoff position where the atom is.</para> 
		/// </remarks>
		public double Occupation
		{ get; internal set; } = 0;

		/// <summary>
		/// The scattering factor of this element.
		/// </summary>
		public (string IonType, short AtomicNumber, short Valence, double[] a, double[] b, double c) ScateringFactor
		{
			get => _scateringFactor;
			private set {
				_scateringFactor = value;
				_fn1 = 0;
				_fn2 = 0;
			}
		}

		public string IonType => _scateringFactor.Ion;
		public short AtomicNumber => _scateringFactor.Atomic;

		public double Fn1
		{
			get => _fn1;
		}
		public double Fn2
		{
			get => _fn2;
		}

		/// <summary>
		/// The <see cref="AtomInfo"/> of this atom, if it is known.
		/// </summary>
		/// <remarks>
		/// It can be <b>null</b>.
		/// </remarks>
		public AtomInfo AtomInfo
		{ 
			get => _atomInfo; 
		}
		/// <summary>
		/// The atomic absortion.
		/// </summary>
		public double AtomicAbsorption
		{
			get => _atomInfo?.Abs ?? 0;
		}
		/// <summary>
		/// The atomic mass.
		/// </summary>
		public double AtomicMass
		{
			get
			{
				AtomInfo atomInfo = _atomInfo;

				if (atomInfo == null || atomInfo.AtomicNumber == 0)
				{
					if (_scateringFactor.Atomic <= 0)
					{
						return double.NaN;
					}
					return AtomicWeight.AtomicInfos[_scateringFactor.Atomic - 1].Weigth;
				}
				return atomInfo.Weight;
			}
		}
		internal bool ScatteringChanged { get; set; }

		/// <summary>
		/// Sets the scattering parameters.
		/// </summary>
		/// <param name="value"></param>
		public void SetScattering((string Ion, short Atomic, short Valence, double[] a, double[] b, double c) value)
		{
			if (_scateringFactor.Ion != value.Ion || _scateringFactor.Atomic != value.Atomic || _scateringFactor.Valence != value.Valence || _scateringFactor.a != value.a || _scateringFactor.b != value.b || _scateringFactor.c != value.c)
			{
				ScateringFactor = value;
				ScatteringChanged = true;
			}
		}

		/// <summary>
		/// Sets the <see cref="AtomInfo"/> associate with this element. 
		/// </summary>
		/// <param name="atomInfo"></param>
		/// <param name="isASF"></param>
		/// <exception cref="ArgumentNullException"></exception>
		public void SetASF(AtomInfo atomInfo, bool isASF)
		{
			if (atomInfo is null)
			{
				throw new ArgumentNullException(nameof(atomInfo));
			}
			if (_atomInfo == null || _atomInfo != atomInfo)
			{
				if (atomInfo.IsClean && _atomInfo != null && !_atomInfo.IsClean)
				{
					_atomInfo.ClearAllData();
				}
				_atomInfo = atomInfo;
			}
			if (!isASF || _atomInfo.Fns is null || _atomInfo.Fns.xy is null)
			{
				if (_fn1 != 0)
				{
					_fn1 = 0;
				}
				if (_fn2 != 0)
				{
					_fn2 = 0;
				}
			}
			else
			{
				_fn1 = atomInfo.Fns.xy.X;
				_fn2 = atomInfo.Fns.xy.Y;
			}
		}

		/// <summary>
		/// Evaluates the fraction of this element.
		/// </summary>
		/// <param name="carrierCalc">The calculation carrier.</param>
		/// <param name="carrierRef">The reflection carrier.</param>
		public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
		{
			base.PreCalcule(carrierCalc, null);
			if (pools.IsCancel || pools.isCancelOptimiation)
			{
				return;
			}
			this._fraction = pools.EvaluateNode(nFraction, carrierCalc, null, null);
		}

		#endregion
	}
    /// <summary>
    /// Actual object: <b>Uanis</b><br />
    /// Object Family: Atoms
    /// </summary>
    /// <remarks>
    /// The <see cref="Uanis"/> object describes the anisotropic thermal motion.
    /// The tensor of anisotropic displacement parameters, which is symmetric, used in this object has the form
    /// U(index) = exp{-2<i>π</i><sup>2</sup>(h<sup>2</sup>a*<sup>2</sup>U11 + k<sup>2</sup>b*<sup>2</sup>U22 + l<sup>2</sup>c*<sup>2</sup>U33 + 2hka*b*U12 + 2hla*c*U13 + 2klb*c*U23)}.
    /// This object represents all six independent components of the tensor Uij, which are U11, U22, U33, U12, U13, U23.
    /// The tensor in the crystal reference frame coincides with the tensor written in the reciprocal space (i.e., U(Xij) = U(Cij)).
    /// </remarks>
    public class Uanis : ObjectBase
	{
		private static readonly Enumerators.PropertyType[][] _parametersType = [
			[Enumerators.PropertyType.Number,
			Enumerators.PropertyType.Number,
			Enumerators.PropertyType.Number,
			Enumerators.PropertyType.Number,
			Enumerators.PropertyType.Number,
			Enumerators.PropertyType.Number],
		];
		private double[] dParameters;

		protected override int TerminalLevel => 6;
		protected override Enumerators.PropertyType[][] ParametersType => _parametersType;

        /// <summary>
        /// The value of the U11 (as understood in the CIF standard).
        /// </summary>
        internal double U11 => dParameters is not null ? dParameters[0] : double.NaN;

		/// <summary>
		/// The value of the U22 (as understood in the CIF standard).
		/// </summary>
		internal double U22 => dParameters is not null ? dParameters[1] : double.NaN;

		/// <summary>
		/// The value of the U33 (as understood in the CIF standard).
		/// </summary>
		internal double U33 => dParameters is not null ? dParameters[2] : double.NaN;

		/// <summary>
		/// The value of the U12 (as understood in the CIF standard).
		/// </summary>
		internal double U12 => dParameters is not null ? dParameters[3] : double.NaN;

		/// <summary>
		/// The value of the U13 (as understood in the CIF standard).
		/// </summary>
		internal double U13 => dParameters is not null ? dParameters[4] : double.NaN;

		/// <summary>
		/// The value of the U23 (as understood in the CIF standard).
		/// </summary>
		internal double U23 => dParameters is not null ? dParameters[5] : double.NaN;

		public Uanis(ObjectFields fields) : base(fields)
		{ }
		public double[] EvaluateComponents()
		{
			double[] components = new double[Parameters?.Count ?? 0];
			for (int i = 0; i < components.Length; i++)
			{
				components[i] = pools.EvaluateNode(Parameters[i].ValueDecimal, null, null, null);
			}
			return components;
		}
		internal IReadOnlyList<Math.Nodes.Node> ComponentNodes => 
			Parameters is not null ? [.. Parameters.Select(p => p.ValueDecimal)] : [];
        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
		{
			base.PreCalcule(carrierCalc, carrierRef);
			if (dParameters == null || dParameters.Length != Parameters.Count)
			{
				dParameters = new double[Parameters.Count];
			}
			for (int i = 0; i < Parameters.Count; i++)
			{
				dParameters[i] = pools.EvaluateNode(Parameters[i].ValueDecimal, carrierCalc, carrierRef, null);
			}
			VerifyPreCalcule(carrierCalc, carrierRef, null);
		}
		protected override void VerifyPreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
		{
			if (U11 < 0)
			{
				pools.AddErrorNode(TerminalLevel, Line, 2220, ObjectClass, "The U11 parameter can not be negative. Current value: " + U11.ToString("G5", CultureInfo.InvariantCulture), Parameters[0].ValueDecimal);
			}
			if (U22 < 0)
			{
				pools.AddErrorNode(TerminalLevel, Line, 2220, ObjectClass, "The U22 parameter can not be negative. Current value: " + U22.ToString("G5", CultureInfo.InvariantCulture), Parameters[1].ValueDecimal);
			}
			if (U33 < 0)
			{
				pools.AddErrorNode(TerminalLevel, Line, 2220, ObjectClass, "The U33 parameter can not be negative. Current value: " + U33.ToString("G5", CultureInfo.InvariantCulture), Parameters[2].ValueDecimal);
			}
			if (U11 * U22 <= System.Math.Pow(U12, 2))
			{
				pools.AddErrorNode(TerminalLevel, Line, 2220, ObjectClass, "The U11 * U22 must be more than U12 ^ 2", [Parameters[0].ValueDecimal, Parameters[1].ValueDecimal, Parameters[3].ValueDecimal], false);
			}
			if (U11 * U33 <= System.Math.Pow(U13, 2))
			{
				pools.AddErrorNode(TerminalLevel, Line, 2220, ObjectClass, "The U11 * U33 must be more than U13 ^ 2", [Parameters[0].ValueDecimal, Parameters[2].ValueDecimal, Parameters[4].ValueDecimal], false);
			}
			if (U22 * U33 <= System.Math.Pow(U23, 2))
			{
				pools.AddErrorNode(TerminalLevel, Line, 2220, ObjectClass, "The U22 * U33 must be more than U23 ^ 2", [Parameters[1].ValueDecimal, Parameters[2].ValueDecimal, Parameters[5].ValueDecimal], false);
			}
            // Verifica se os valores de U obedecem a seguinte relação:
            // U11 * U22 * U33 + 2 * U12 * U13 * U23 > U11 * U23 ^ 2 + U22 * U13 ^ 2 + U33 * U12 ^ 2
            if (U11 * U22 * U33 + 2 * U12 * U13 * U23 <= U11 * System.Math.Pow(U23, 2) + U22 * System.Math.Pow(U13, 2) + U33 * System.Math.Pow(U12, 2))
            {
				pools.AddErrorNode(TerminalLevel, Line, 2220, ObjectClass, "The values of Uij violate the following physical relation: U11*U22*U33 + 2*U12*U13*U23 > U11*U23^2 + U22*U13^2 + U33*U12^2", [.. Parameters.Select(x => x.ValueDecimal)], false);
			}
		}
	}
	/// <summary>
	/// Holds information about a specific Wyckoff position in a crystallographic space group.
	/// </summary>
	/// <remarks>
	/// In crystallography, Wyckoff positions define the symmetry constraints applied to atom coordinates.
	/// Each <see cref="WyckoffInfo"/> instance describes a single Wyckoff position, including its letter designation, 
	/// multiplicity, and the symmetry operations acting on the x, y, and z coordinates.
	/// </remarks>
	public class WyckoffInfo
	{
		public enum WyckPosOper : byte
		{
			x,
			y,
			z,
			minus,
			plus,
			mult,
			f0,
			f2,
			f1b2,
			f1b3,
			f2b3,
			f1b4,
			f3b4,
			f1b6,
			f5b6,
			f1b8,
			f3b8,
			f5b8,
			f7b8,
			// Word names of the operators above (WyckoffDerivation)
			zero = f0, two = f2, half = f1b2, third = f1b3, twothird = f2b3, quart = f1b4, threequart = f3b4, sixth = f1b6,
			fivesixth = f5b6, oneeighth = f1b8, threeeighth = f3b8, fiveeighth = f5b8, seveneighth = f7b8, product = mult,
		}

        public char Letter { get; }
		public byte Multiplicity { get; }
		public string Symmetry { get; }
		public WyckPosOper[] X { get; }
		public WyckPosOper[] Y { get; }
		public WyckPosOper[] Z { get; }
		public AdpSiteSymmetryCode AdpSymmetry { get; }

		public WyckoffInfo(char letter, byte multiplicity, string symmetry, WyckPosOper[] x, WyckPosOper[] y, WyckPosOper[] z, AdpSiteSymmetryCode adpSymmetry = AdpSiteSymmetryCode.None)
		{
			Letter = letter;
			Multiplicity = multiplicity;
			Symmetry = symmetry;
			X = x;
			Y = y;
			Z = z;
			AdpSymmetry = adpSymmetry;
		}
	}

    public class WyckoffServices : IWyckoffServices
    {
        public static readonly double Tolerance = 1e-12;

        /// <summary>
        /// Calculates the (x, y, z) position of an atom based on a specified Wyckoff position.
        /// </summary>
        /// <param name="wyck">The Wyckoff position descriptor containing coordinate transformation rules.</param>
        /// <param name="x">The x-coordinate to transform.</param>
        /// <param name="y">The y-coordinate to transform.</param>
        /// <param name="z">The z-coordinate to transform.</param>
        /// <returns>
        /// A tuple containing the transformed and interval-bounded (x, y, z) coordinates of the atom.
        /// </returns>
        /// <remarks>
        /// The method applies the specific Wyckoff transformations to each coordinate and then
        /// bounds the resulting coordinates within the [0, 1) interval according to crystallographic convention.
        /// </remarks>
        public (double x, double y, double z) CalculePosition(WyckoffInfo wyck, double x, double y, double z)
        {
            double xa = ApplyOperation(wyck.X, x, y, z);
            double ya = ApplyOperation(wyck.Y, x, y, z);
            double za = ApplyOperation(wyck.Z, x, y, z);
            xa = AtomMethods.BoundAtomPosition(xa);
            ya = AtomMethods.BoundAtomPosition(ya);
            za = AtomMethods.BoundAtomPosition(za);
            return (xa, ya, za);
        }
        /// <summary>
        /// Determines the Wyckoff position letter for an atom at a given (x, y, z) position.
        /// </summary>
        /// <param name="wycks">An array of <see cref="WyckoffInfo"/> objects defining the Wyckoff positions to check.</param>
        /// <param name="x">The x-coordinate of the atom.</param>
        /// <param name="y">The y-coordinate of the atom.</param>
        /// <param name="z">The z-coordinate of the atom.</param>
        /// <param name="tolX">Tolerance in the x-direction when comparing positions.</param>
        /// <param name="tolY">Tolerance in the y-direction when comparing positions.</param>
        /// <param name="tolZ">Tolerance in the z-direction when comparing positions.</param>
        /// <returns>
        /// The letter representing the matching Wyckoff position, or <c>\0</c> if no match is found.
        /// </returns>
        /// <remarks>
        /// This method checks all applicable Wyckoff positions by computing their effect on (x, y, z),
        /// and returns the letter of the first matching position within the given tolerances.
        /// </remarks>
        public char GetWyckLetter(WyckoffInfo[] wycks, double x, double y, double z, double tolX, double tolY, double tolZ)
        {
            if (GetWyckoffInfo(wycks, x, y, z, tolX, tolY, tolZ) is WyckoffInfo wyck)
            {
                return wyck.Letter;
            }
            return '\0';
        }
		/// <summary>
		/// Determines the Wyckoff position letter for an atom at the given position (x, y, z)
		/// by evaluating all available Wyckoff positions and checking for positional equivalence
		/// within a tolerance derived from each coordinate.
		/// </summary>
		/// <param name="wycks">
		/// An array of Wyckoff positions to evaluate, usually in descending multiplicity order.
		/// </param>
		/// <param name="x">The x coordinate of the atom.</param>
		/// <param name="y">The y coordinate of the atom.</param>
		/// <param name="z">The z coordinate of the atom.</param>
		/// <returns>
		/// The Wyckoff letter corresponding to the matching position, or <c>\0</c> if no match is found.
		/// </returns>
		public char GetWyckLetter(WyckoffInfo[] wycks, double x, double y, double z)
		{
			if (GetWyckoffInfo(wycks, x, y, z) is WyckoffInfo wyck)
			{
				return wyck.Letter;
			}
			return '\0';
		}

		public WyckoffInfo GetWyckoffInfo(WyckoffInfo[] wycks, double x, double y, double z, double tolX, double tolY, double tolZ)
		{
			if (wycks is null)
			{
				return null;
			}
			// Define default Tolerance if zero.
			if (tolX == 0)
			{
				tolX = Tolerance;
			}

			if (tolY == 0)
			{
				tolY = Tolerance;
			}

			if (tolZ == 0)
			{
				tolZ = Tolerance;
			}
			x = AtomMethods.BoundAtomPosition(x);
			y = AtomMethods.BoundAtomPosition(y);
			z = AtomMethods.BoundAtomPosition(z);
			for (int i = wycks.Length - 1; i >= 0; i--)
			{
				var (xa, ya, za) = CalculePosition(wycks[i], x, y, z);
				xa = AtomMethods.BoundAtomPosition(xa);
				ya = AtomMethods.BoundAtomPosition(ya);
				za = AtomMethods.BoundAtomPosition(za);
				if (System.Math.Abs(xa - x) < tolX && System.Math.Abs(ya - y) < tolY && System.Math.Abs(za - z) < tolZ)
				{
					return wycks[i];
				}
			}
			return null;
		}
		/// <summary>
		/// Determines the Wyckoff position type corresponding to the given atomic (x, y, z) coordinates among the available Wyckoff positions for a space group.
		/// A tolerance is derived for each coordinate, and the Wyckoff position whose transformed coordinates lie within these tolerances is returned.
		/// </summary>
		/// <param name="wycks">Array of <see cref="WyckoffInfo"/> objects representing all possible Wyckoff positions for the Space Group, typically in descending multiplicity order.</param>
		/// <param name="x">X coordinate of the atom (as a fractional coordinate, normally between 0 and 1).</param>
		/// <param name="y">Y coordinate of the atom (as a fractional coordinate, normally between 0 and 1).</param>
		/// <param name="z">Z coordinate of the atom (as a fractional coordinate, normally between 0 and 1).</param>
		/// <returns>
		/// Returns the matching <see cref="WyckoffInfo"/> object if atomic (x, y, z) matches one of the defined Wyckoff positions within the positional tolerance; 
		/// otherwise, returns <c>null</c> if no match is found.
		/// </returns>
		/// <remarks>
		/// This method checks all provided Wyckoff positions by calling
		/// <see cref="GetWyckoffInfo(WyckoffInfo[], double, double, double, double, double, double)"/>. A
		/// custom tolerance value can be defined calling that overload directly.
		/// </remarks>
		public WyckoffInfo GetWyckoffInfo(WyckoffInfo[] wycks, double x, double y, double z)
		{
			double tolX = AtomMethods.GetToleranceForPosition(x);
			double tolY = AtomMethods.GetToleranceForPosition(y);
			double tolZ = AtomMethods.GetToleranceForPosition(z);
			return GetWyckoffInfo(wycks, x, y, z, tolX, tolY, tolZ);
		}

		public (string xs, string ys, string zs) GetPelreniaTextFromWyckoff(WyckoffInfo wyckoff, double x, double y, double z)
		{
			string xs, ys, zs;
			string xsInput = WritePelreniaTextFromWyckoff(wyckoff.X);
			string ysInput = WritePelreniaTextFromWyckoff(wyckoff.Y);
			string zsInput = WritePelreniaTextFromWyckoff(wyckoff.Z);
			string sxs = "x";
			string sys = "y";
			string szs = "z";
			bool usesX = false;
			bool usesY = false;
			bool usesZ = false;
			string sxf = AtomMethods.DoubleCloseToStringFraction(x, true);
			string syf = AtomMethods.DoubleCloseToStringFraction(y, true);
			string szf = AtomMethods.DoubleCloseToStringFraction(z, true);
			NumberStyles numberStyles = NumberStyles.Float | NumberStyles.AllowThousands;

			xs = xsInput;
			if (xs.Contains("x"))
			{
				xs = xs.Replace("x", sxf);
			}
			bool xisNumber = double.TryParse(xs, numberStyles, CultureInfo.InvariantCulture, out double _);
			bool xisPureSymbol = false;
			if (xs.Contains('y'))
			{
				if (xs.Length == 1 && xs[0] == 'y')
				{
					xisPureSymbol = true;
				}
				usesY = true;
				if (xs[0] == '-' && xs[1] == 'y')
				{
					xs = xs.Replace("y", $"1 * {sys}");
				}
				else
				{
					xs = xs.Replace("y", sys);
				}
			}
			if (xs.Contains('z'))
			{
				if (xs.Length == 1 && xs[0] == 'z')
				{
					xisPureSymbol = true;
				}
				usesZ = true;
				if (xs[0] == '-' && xs[1] == 'z')
				{
					xs = xs.Replace("z", $"1 * {szs}");
				}
				else
				{
					xs = xs.Replace("z", szs);
				}
			}
			ys = ysInput;
			if (ys.Contains('y'))
			{
				ys = ys.Replace("y", syf);
			}
			bool yisNumber = double.TryParse(ys, numberStyles, CultureInfo.InvariantCulture, out double _);
			bool yisPureSymbol = false;
			if (ys.Contains('x'))
			{
				if (ys.Length == 1 && ys[0] == 'x')
				{
					yisPureSymbol = true;
				}
				usesX = true;
				if (ys[0] == '-' && ys[1] == 'x')
				{
					ys = ys.Replace("x", $"1 * {sxs}");
				}
				else
				{
					ys = ys.Replace("x", sxs);
				}
			}
			if (ys.Contains('z'))
			{
				if (ys.Length == 1 && ys[0] == 'z')
				{
					yisPureSymbol = true;
				}
				usesZ = true;
				if (ys[0] == '-' && ys[1] == 'z')
				{
					ys = ys.Replace("z", $"1 * {szs}");
				}
				else
				{
					ys = ys.Replace("z", szs);
				}
			}
			zs = zsInput;
			if (zs.Contains('z'))
			{
				zs = zs.Replace("z", szf);
			}
			bool zisNumber = double.TryParse(zs, numberStyles, CultureInfo.InvariantCulture, out double _);
			bool zisPureSymbol = false;
			if (zs.Contains('x'))
			{
				if (zs.Length == 1 && zs[0] == 'x')
				{
					zisPureSymbol = true;
				}
				usesX = true;
				if (zs[0] == '-' && zs[1] == 'x')
				{
					zs = zs.Replace("x", $"1 * {sxs}");
				}
				else
				{
					zs = zs.Replace("x", sxs);
				}
			}
			if (zs.Contains('y'))
			{
				if (zs.Length == 1 && zs[0] == 'y')
				{
					zisPureSymbol = true;
				}
				usesY = true;
				if (zs[0] == '-' && zs[1] == 'y')
				{
					zs = zs.Replace("y", $"1 * {sys}");
				}
				else
				{
					zs = zs.Replace("y", sys);
				}
			}

			if (usesX)
			{
				xs = $"({sxs} = {xs})";
			}
			else if (!xisNumber && !xisPureSymbol)
			{
				xs = $"({xs})";
			}

			if (usesY)
			{
				ys = $"({sys} = {ys})";
			}
			else if (!yisNumber && !yisPureSymbol)
			{
				ys = $"({ys})";
			}

			if (usesZ)
			{
				zs = $"({szs} = {zs})";
			}
			else if (!zisNumber && !zisPureSymbol)
			{
				zs = $"({zs})";
			}

			if (xsInput == "0")
			{
				xs = "#0";
			}
			if (ysInput == "0")
			{
				ys = "#0";
			}
			if (zsInput == "0")
			{
				zs = "#0";
			}

			return (xs, ys, zs);
		}



		private double ApplyOperation(WyckoffInfo.WyckPosOper[] operations, double x, double y, double z)
		{
			double res = 0;
			double v;
			WyckoffInfo.WyckPosOper lastOperation = WyckoffInfo.WyckPosOper.plus;
			for (int i = 0; i < operations.Length; i++)
			{
				v = 0;
				switch (operations[i])
				{
					case WyckoffInfo.WyckPosOper.x:
						v = x;
						break;
					case WyckoffInfo.WyckPosOper.y:
						v = y;
						break;
					case WyckoffInfo.WyckPosOper.z:
						v = z;
						break;
					case WyckoffInfo.WyckPosOper.f0:
						v = 0;
						break;
					case WyckoffInfo.WyckPosOper.f2:
						v = 2;
						break;
					case WyckoffInfo.WyckPosOper.f1b2:
						v = 1.0 / 2;
						break;
					case WyckoffInfo.WyckPosOper.f1b3:
						v = 1.0 / 3;
						break;
					case WyckoffInfo.WyckPosOper.f2b3:
						v = 2.0 / 3;
						break;
					case WyckoffInfo.WyckPosOper.f1b4:
						v = 1.0 / 4;
						break;
					case WyckoffInfo.WyckPosOper.f3b4:
						v = 3.0 / 4;
						break;
					case WyckoffInfo.WyckPosOper.f1b6:
						v = 1.0 / 6;
						break;
					case WyckoffInfo.WyckPosOper.f5b6:
						v = 5.0 / 6;
						break;
					case WyckoffInfo.WyckPosOper.f1b8:
						v = 1.0 / 8;
						break;
					case WyckoffInfo.WyckPosOper.f3b8:
						v = 3.0 / 8;
						break;
					case WyckoffInfo.WyckPosOper.f5b8:
						v = 5.0 / 8;
						break;
					case WyckoffInfo.WyckPosOper.f7b8:
						v = 7.0 / 8;
						break;
					case WyckoffInfo.WyckPosOper.minus:
					case WyckoffInfo.WyckPosOper.plus:
					case WyckoffInfo.WyckPosOper.mult:
						lastOperation = operations[i];
						continue;
					default:
						throw new ArgumentException($"Unknown operation: {operations[i]}");
				}
				if (lastOperation == WyckoffInfo.WyckPosOper.minus)
				{
					res -= v;
					lastOperation = WyckoffInfo.WyckPosOper.plus;
				}
				else if (lastOperation == WyckoffInfo.WyckPosOper.mult)
				{
					res *= v;
					lastOperation = WyckoffInfo.WyckPosOper.plus;
				}
				else if (lastOperation == WyckoffInfo.WyckPosOper.plus)
				{
					res += v;
				}
			}
			return res;
		}

		private string WritePelreniaTextFromWyckoff(WyckoffInfo.WyckPosOper[] operations)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < operations.Length; i++)
			{
				switch (operations[i])
				{
					case WyckoffInfo.WyckPosOper.x:
						sb.Append("x");
						break;
					case WyckoffInfo.WyckPosOper.y:
						sb.Append("y");
						break;
					case WyckoffInfo.WyckPosOper.z:
						sb.Append("z");
						break;
					case WyckoffInfo.WyckPosOper.f0:
						sb.Append("0");
						break;
					case WyckoffInfo.WyckPosOper.f2:
						sb.Append("2");
						break;
					case WyckoffInfo.WyckPosOper.f1b2:
						sb.Append("1 / 2");
						break;
					case WyckoffInfo.WyckPosOper.f1b3:
						sb.Append("1 / 3");
						break;
					case WyckoffInfo.WyckPosOper.f2b3:
						sb.Append($"2 / 3");
						break;
					case WyckoffInfo.WyckPosOper.f1b4:
						sb.Append($"1 / 4");
						break;
					case WyckoffInfo.WyckPosOper.f3b4:
						sb.Append($"3 / 4");
						break;
					case WyckoffInfo.WyckPosOper.f1b6:
						sb.Append("1 / 6");
						break;
					case WyckoffInfo.WyckPosOper.f5b6:
						sb.Append("5 / 6");
						break;
					case WyckoffInfo.WyckPosOper.f1b8:
						sb.Append("1 / 8");
						break;
					case WyckoffInfo.WyckPosOper.f3b8:
						sb.Append("3 / 8");
						break;
					case WyckoffInfo.WyckPosOper.f5b8:
						sb.Append("5 / 8");
						break;
					case WyckoffInfo.WyckPosOper.f7b8:
						sb.Append("7 / 8");
						break;
					case WyckoffInfo.WyckPosOper.minus:
						if (i == 0)
						{
							sb.Append($"-");
						}
						else
						{
							sb.Append($" - ");
						}
						break;
					case WyckoffInfo.WyckPosOper.plus:
						if (i == 0)
						{
							sb.Append($"+");
						}
						else
						{
							sb.Append($" + ");
						}
						break;
					case WyckoffInfo.WyckPosOper.mult:
						sb.Append($" * ");
						break;
					default:
						throw new ArgumentException($"Unknown operation: {operations[i]}");
				}
			}
			return sb.ToString();
		}

		static readonly WyckoffInfo.WyckPosOper[] NonFixedPosition = [WyckoffInfo.WyckPosOper.x, WyckoffInfo.WyckPosOper.y, WyckoffInfo.WyckPosOper.z];

		/// <summary>
		/// Determines whether the specified array of Wyckoff position operators
		/// corresponds to a fixed position within a symmetry group, meaning it does not depend 
		/// on variable coordinates (such as x, y, or z).
		/// </summary>
		/// <param name="posOper"></param>
		/// <returns></returns>
		public bool IsFixedPosition(WyckoffInfo.WyckPosOper[] posOper)
		{
			return !posOper.Any(op => NonFixedPosition.Contains(op));
		}

    }
}
