/*
 * Evaluates a real spherical-harmonic series as a weighted sum of terms chosen by a Laue class
 * code. SetSymmetry stores the Laue, lattice and axis codes. ProcessIndexFromLaue then fills the
 * shared list of (l, m, parity) terms, raising the even order until the term count equals the
 * requested number of coefficients. CalculeSH turns an hkl into cosTheta and phi through the
 * lattice matrices and passes them to CalculeSHFromAngles, which weights each term by the
 * coefficient at the same position. Lattice code 6 switches to the cubic polynomial path and
 * allows order 8; other codes use associated Legendre functions times cos or sin of m phi.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Pelrenia.Math
{
	public class SHJarvinen : ISphericalHarmonic
	{
		/// <summary>
		/// Laue class code read by the switch in ProcessIndexFromLaue, which labels its cases 0 to
		/// 10.
		/// </summary>
		private byte laue;
		/// <summary>
		/// Lattice code; 6 selects the cubic polynomials in SphericalHarmonic and raises the
		/// highest order tried from 6 to 8.
		/// </summary>
		private byte lattice;
		private byte axisChoice;
		/// <summary>
		/// Terms as (l, m, parity), in the same order as the coefficient array cs; cleared and
		/// rebuilt by each ProcessIndexFromLaue call.
		/// </summary>
		private readonly List<(byte, byte, bool)> indices = [];
		/// <summary>
		/// Stays 255 until ProcessIndexFromLaue succeeds, then holds the even order at which the
		/// term count matched.
		/// </summary>
		private byte order = 255;

		public int IndicesCount
		{
			get { return indices.Count; }
		}

		/// <summary>
		/// Returns the field itself, so callers see the list that later ProcessIndexFromLaue calls
		/// clear and refill.
		/// </summary>
		public List<(byte, byte, bool)> GetIndices()
		{
			return indices;
		}

		public byte Order
		{
			get { return order; }
		}

		/// <summary>
		/// Must precede ProcessIndexFromLaue, which reads laue and lattice; lattice also steers the
		/// harmonic evaluation.
		/// </summary>
		public void SetSymmetry(byte laue, byte lattice, byte axisChoice)
		{
			this.laue = laue;
			this.lattice = lattice;
			this.axisChoice = axisChoice;
		}

		/// <summary>
		/// Fails, reporting the term count and last order, when parametersCount cannot be hit
		/// exactly or is below 2. Example for laue 2: order 0 gives 1 term, order 2 adds (2,0) and
		/// (2,2) for 3, order 4 adds three more for 6. So parametersCount 3 succeeds with order 2,
		/// while 4 overshoots at order 4 and fails with (6, 4).
		/// </summary>
		public BaseLibrary.GOSResult ProcessIndexFromLaue(int parametersCount)
		{
			indices.Clear();
			byte evenOrder = 0;
			bool finish = false;
			// Terms accumulate across orders rather than being reset per order.
			while (!finish && ((lattice == 6 && evenOrder <= 8) || evenOrder <= 6))
			{
				// m advances inside each case by the step of the Laue class: 1, 2, 3, 4 or 6.
				for (byte m = 0; m <= evenOrder && !finish;)
				{
					// select based on Laue group
					switch (laue)
					{
						// For m above zero both parity entries are added, so each such m costs two
						// coefficients and m = 0 costs one.
						case 0:  // -1
							indices.Add((evenOrder, m, false));
							if (m != 0)
							{
								indices.Add((evenOrder, m, true));
							}

							m++;
							break;
						case 1:  // 2/m
							indices.Add((evenOrder, m, false));
							if (m != 0)
							{
								indices.Add((evenOrder, m, true));
							}

							m += 2;
							break;
						// One entry per m: parity false at m = 0, true (the cosine branch)
						// otherwise.
						case 2:  // mmm
							indices.Add((evenOrder, m, (m == 0) ? false : true));
							m += 2;
							break;
						case 3:  // 4/m
							indices.Add((evenOrder, m, false));
							if (m != 0)
							{
								indices.Add((evenOrder, m, true));
							}

							m += 4;
							break;
						case 4:  // 4/mmm
							indices.Add((evenOrder, m, (m == 0) ? false : true));
							m += 4;
							break;
						case 5:    // trigonal
							indices.Add((evenOrder, m, false));
							if (m != 0)
							{
								indices.Add((evenOrder, m, true));
							}

							m += 3;
							break;
						case 6:    // trigonal: -3m1
							// Every entry here, m = 0 included, has parity true.
							indices.Add((evenOrder, m, true));
							m += 3;
							break;
						case 7:    // hexagonal: 6/m
							indices.Add((evenOrder, m, false));
							if (m != 0)
							{
								indices.Add((evenOrder, m, true));
							}

							m += 6;
							break;
						case 8:    // hexagonal: 6/mmm
							indices.Add((evenOrder, m, (m == 0) ? false : true));
							m += 6;
							break;
						case 9: // cubic: m3
						case 10: // cubic: m3m
							// At most one term per order, plus (6, 2) at order 6 for laue 9; order
							// 2 adds nothing. Here m is a selector of 1 or 2, not an azimuthal
							// step.
							if (evenOrder == 0)
							{
								indices.Add((evenOrder, 0, false));
							}
							else if ((evenOrder == 4) || (evenOrder == 6) || (evenOrder == 8))
							{
								indices.Add((evenOrder, 1, false));
							}

							// redundancy
							if ((evenOrder == 6) && (laue == 9))
							{
								indices.Add((evenOrder, 2, false));
							}

							// 255 exceeds every even order, so the inner loop ends after this
							// single pass.
							m = 255;
							break;
					} // switch (laue)
				} // for m

				// An exact match ends the search at the current order, which becomes Order.
				if (indices.Count == parametersCount)
				{
					break;
				}

				if (indices.Count > parametersCount)
				{
					finish = true;
				}
				else
				{
					evenOrder += 2;
				}

			} // while (!finish)
			// Leaving the while loop at its order limit without a match steps evenOrder back to
			// the last order actually tried.
			if (!finish && indices.Count != parametersCount)
			{
				evenOrder -= 2;
				finish = true;
			}
			if (finish || parametersCount < 2)
			{
				return new BaseLibrary.GOSResult(false, null, null, 1, (indices.Count, (int)evenOrder));
			}
			order = evenOrder;
			return new BaseLibrary.GOSResult(true);

		}

		/// <summary>
		/// Returns 0 for a malformed hkl and 1 for no coefficients; otherwise cs must hold at least
		/// IndicesCount values in term order. The axisChoice argument, not the stored field, goes
		/// to the angle calculation.
		/// </summary>
		public double CalculeSH(int[] hkl, double[] cs, double alphaDeg, double d, Matrix.iMatrix G, Matrix.iMatrix GS, byte axisChoice)
		{
			if (hkl == null || hkl.Length != 3)
			{
				return 0;
			}
			if (cs == null || cs.Length == 0)
			{
				return 1;
			}
			var angles = CalculeSphericalAngles(hkl, d, G, GS, lattice, axisChoice);
			double cosTheta = angles.cosTheta, phi = angles.phi;
			return CalculeSHFromAngles(cosTheta, phi, cs, alphaDeg);
		}

		public double CalculeSHFromAngles(double cosTheta, double phi, double[] cs, double alphaDeg)
		{
			double sh = 0;
			// cosTheta from GetSphericalAngles is clamped to [-1, 1], so the root is real.
			double sinTheta = System.Math.Sqrt(1 - System.Math.Pow(cosTheta, 2));
			if (BaseLibrary.Numbers.NumbersMethods.IsNaN(alphaDeg) || alphaDeg == 0)
			{
				for (int i = 0; i < indices.Count; i++)
				{
					sh += cs[i] * SphericalHarmonic(indices[i].Item1, indices[i].Item2, indices[i].Item3, cosTheta, sinTheta, phi, lattice == 6);
				}
			}
			else
			{
				// Rounding to 12 places makes cos 90° exactly 0 instead of about 6e-17. Each term
				// is then scaled by the m = 0 Legendre value of its own l at alpha.
				double cosAlpha = System.Math.Round(System.Math.Cos(BaseLibrary.Math.MathMethods.Radians(alphaDeg)), 12);
				double sinAlpha = System.Math.Round(System.Math.Sin(BaseLibrary.Math.MathMethods.Radians(alphaDeg)), 12);
				for (int i = 0; i < indices.Count; i++)
				{
					sh += cs[i] * SphericalHarmonic(indices[i].Item1, indices[i].Item2, indices[i].Item3, cosTheta, sinTheta, phi, lattice == 6) * Legendre(indices[i].Item1, 0, cosAlpha, sinAlpha);
				}
			}
			return sh;
		}
		/// <summary>
		/// Returns NaN for any (l, m) it has no formula for, and one NaN term turns the whole sum
		/// NaN.
		/// </summary>
		private double SphericalHarmonic(byte l, byte m, bool parity, double cosTheta, double sinTheta, double phi, bool isCubic)
		{
			double y = double.NaN;

			// Lower symmetry: Y_lm(theta, phi) = P_lm(cosTheta) cos/sin(m phi)
			if (!isCubic)
			{
				y = Legendre(l, m, cosTheta, sinTheta);
				// With m = 0 or NaN phi the bare Legendre value is kept; parity true takes cos(m
				// phi), false sin(m phi).
				if (m != 0 && !double.IsNaN(phi))
				{
					if (parity)
					{
						y *= System.Math.Cos(m * phi);
					}
					else
					{
						y *= System.Math.Sin(m * phi);
					}
				}
				return y;
			}

			// Cubic: harmonic polynomials of the direction (x, y, z)
			// at direction (cosTheta, sinTheta, phi) in the crystal frame.
			double px = sinTheta * System.Math.Cos(phi);
			double py = sinTheta * System.Math.Sin(phi);
			double pz = cosTheta;
			// Built from the Cartesian unit direction. At (0, 0, 1) the l = 4 form gives 2.5 - 1.5
			// = 1 and the l = 8 form (97.5 - 182 + 105 - 17.5)/3 = 1; at (1, 1, 1)/sqrt3 the l = 4
			// form gives 2.5/3 - 1.5 ≈ -0.667.
			switch (l)
			{
				case 0:
					y = 1.0;
					break;
				case 4:
					y = 2.5 * (System.Math.Pow(px, 4) + System.Math.Pow(py, 4) + System.Math.Pow(pz, 4)) - 1.5;
					break;
				case 6:
					// At (0, 0, 1), T_6^1 gives 21.65625 - 29.53125 + 8.4375 = 0.5625 and T_6^2
					// gives 0.
					switch (m)
					{
						case 1: // T_6^1
							y = 21.65625 * (System.Math.Pow(px, 6) + System.Math.Pow(py, 6) + System.Math.Pow(pz, 6))
								- 29.53125 * (System.Math.Pow(px, 4) + System.Math.Pow(py, 4) + System.Math.Pow(pz, 4))
								+ 8.4375;
							break;
						case 2: // T_6^2
							y = 6.0 * System.Math.Sqrt(3)
								* (System.Math.Pow(px, 4) * System.Math.Pow(py, 2) - System.Math.Pow(py, 4) * System.Math.Pow(px, 2)
									+ (System.Math.Pow(py, 4) * System.Math.Pow(pz, 2) - System.Math.Pow(pz, 4) * System.Math.Pow(py, 2))
									+ (System.Math.Pow(pz, 4) * System.Math.Pow(px, 2) - System.Math.Pow(px, 4) * System.Math.Pow(pz, 2)));
							break;
						default:
							y = double.NaN;
							break;
					}
					break;
				case 8:
					y = (1.0 / 3.0) * (97.5 * (System.Math.Pow(px, 8) + System.Math.Pow(py, 8) + System.Math.Pow(pz, 8))
						- 182.0 * (System.Math.Pow(px, 6) + System.Math.Pow(py, 6) + System.Math.Pow(pz, 6))
						+ 105.0 * (System.Math.Pow(px, 4) + System.Math.Pow(py, 4) + System.Math.Pow(pz, 4))
						- 17.5);
					break;
				default:
					y = double.NaN;
					break;
			}
			return y;
		}

		/// <summary>
		/// Covers l = 0, 2, 4, 6 with m up to l, and l = 8 with m = 0 only; anything else stays
		/// NaN. The m = 0 rows are the Legendre polynomials, each 1 at cosTheta = 1, e.g. 0.125(35
		/// - 30 + 3) for l = 4.
		/// </summary>
		private double Legendre(byte l, byte m, double cosTheta, double sinTheta)
		{
			double legendre = double.NaN;
			switch (l)
			{
				case 0:
					legendre = 1;
					break;
				case 2:
					switch (m)
					{
						case 0:
							legendre = 0.5 * (3 * System.Math.Pow(cosTheta, 2) - 1);
							break;
						case 1:
							legendre = 2 * cosTheta * sinTheta;
							break;
						case 2:
							legendre = System.Math.Pow(sinTheta, 2);
							break;
					}
					break;
				case 4:
					switch (m)
					{
						case 0:
							legendre = 0.125 * (35 * System.Math.Pow(cosTheta, 4) - 30 * System.Math.Pow(cosTheta, 2) + 3);
							break;
						case 1:
							legendre = 0.94695 * (7 * System.Math.Pow(cosTheta, 2) - 3) * cosTheta * sinTheta;
							break;
						case 2:
							legendre = 0.77778 * (7 * System.Math.Pow(cosTheta, 2) - 1) * System.Math.Pow(sinTheta, 2);
							break;
						case 3:
							legendre = 3.0792 * cosTheta * System.Math.Pow(sinTheta, 3);
							break;
						case 4:
							legendre = System.Math.Pow(sinTheta, 4);
							break;
					}
					break;
				case 6:
					switch (m)
					{
						case 0:
							legendre = 0.0625 * (231 * System.Math.Pow(cosTheta, 6) - 315 * System.Math.Pow(cosTheta, 4) + 105 * System.Math.Pow(cosTheta, 2) - 5);
							break;
						case 1:
							legendre = 0.6914 * (33 * System.Math.Pow(cosTheta, 4) - 30 * System.Math.Pow(cosTheta, 2) + 5) * cosTheta * sinTheta;
							break;
						case 2:
							legendre = 0.64549 * (33 * System.Math.Pow(cosTheta, 4) - 18 * System.Math.Pow(cosTheta, 2) + 1) * System.Math.Pow(sinTheta, 2);
							break;
						case 3:
							legendre = 1.41685 * (11 * System.Math.Pow(cosTheta, 2) - 3) * cosTheta * System.Math.Pow(sinTheta, 3);
							break;
						case 4:
							legendre = 0.81675 * (11 * System.Math.Pow(cosTheta, 2) - 1) * System.Math.Pow(sinTheta, 4);
							break;
						case 5:
							legendre = 3.86393 * cosTheta * System.Math.Pow(sinTheta, 5);
							break;
						case 6:
							legendre = System.Math.Pow(sinTheta, 6);
							break;
					}
					break;
				case 8:
					if (m == 0)
					{
						legendre = 0.0078125 * (6435 * System.Math.Pow(cosTheta, 8) - 12012 * System.Math.Pow(cosTheta, 6) + 6930 * System.Math.Pow(cosTheta, 4) - 1260 * System.Math.Pow(cosTheta, 2) + 35);
					}
					break;
			}
			return legendre;
		}

		/// <summary>
		/// Return spherical angles (theta and phi) from the HKL.
		/// </summary>
		/// <param name="hkl">The hkl indice.</param>
		/// <param name="d">d-spacing, or nan</param>
		/// <param name="G">direct matrix</param>
		/// <param name="GS">reciprocal matrix</param>
		/// <param name="lattice">the crystallographic lattice</param>
		/// <param name="axisChoice">the description to use</param>
		/// <returns>cosTheta and phi</returns>
		/// <exception cref="ArgumentException"></exception>
		public (double cosTheta, double phi) CalculeSphericalAngles(int[] hkl, double d, Matrix.iMatrix G, Matrix.iMatrix GS, byte lattice, byte axisChoice)
		{
			// Unlike CalculeSH, a malformed hkl throws here rather than returning a value.
			if (hkl == null || hkl.Length != 3)
			{
				throw new ArgumentException("hkl must be an array of three integers.");
			}
			var (cosTheta, phi) = GetSphericalAngles(hkl, d, G, GS, lattice, axisChoice);
			return (cosTheta, phi);
		}

		/// <summary>
		/// Return angle theta and phi from the bare vector of hkl (not related to the definition
		/// of symmetry and of lattice description) without test
		/// Used for SH calculation
		/// </summary>
		/// <param name="hkl">The index array of required direction</param>
		/// <param name="d">d spacing, lattice spacing or nan</param>
		/// <param name="G">Matrix in angstroem</param>
		/// <param name="GS">Matrix in angstroem-1</param>
		/// <returns>angles theta and phi</returns>
		private static (double cosTheta, double phi) GetSphericalAngles(int[] hkl, double d, Matrix.iMatrix G, Matrix.iMatrix GS, byte lattice, byte axisChoice)
		{
			// Returns a NaN pair rather than throwing.
			if (hkl == null || hkl.Length != 3)
			{
				return (double.NaN, double.NaN);
			}

			// direction according to the lattice
			double[] dummy = CrystallographyMethods.DirectionByLattice(hkl, GS, lattice);

			// double d means lattice spacing or fake d spacing
			if (double.IsNaN(d) || d == 0)
			{
				// Without a usable d, the length of hkl measured with GS gives 1/d.
				d = 1 / BaseLibrary.Math.GeometryMethods.Length(hkl, GS);
			}
			// find cartesian coordinate of the reciprocal space (not normalized)
			CrystallographyMethods.LatticeToCartesian(dummy[0], dummy[1], dummy[2], G, lattice, out double xr, out double yr, out double zr);

			//in cartesian dimensionless, cosTheta must be in [-1, 1]
			double cosTheta = System.Math.Round(zr / (1 / d), 12);
			// cosTheta is the Cartesian z component divided by 1/d. phi stays 0 when cosTheta is
			// exactly 1, where the direction lies on the z axis; otherwise atan2 is mapped to a
			// non-negative angle.
			double phi = 0;
			if (cosTheta != 1)
			{
				phi = BaseLibrary.Math.GeometryMethods.PositiveAngle(System.Math.Round(System.Math.Atan2(yr, xr), 12));
			}
			// Clamping keeps a rounding excess above 1 from making sqrt(1 - cos²) NaN later, and
			// keeps phi within [0, 2π].
			return (System.Math.Clamp(cosTheta, -1, 1), System.Math.Clamp(phi, 0, 2 * System.Math.PI));
		}
	}
}
