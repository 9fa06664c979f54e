/*
 * Looks up tabulated crystal and ionic radii by element, oxidation state, coordination label and
 * spin state, and derives a cation–anion distance from two such lookups. All data sit in one
 * static array, and every lookup goes through TryGet, which scans that array linearly; nothing in
 * the class writes to its arrays after initialisation. IonicRadius turns an integer coordination
 * number into the Roman label the table uses and calls TryGet with no spin so the spin preference
 * applies. For four-coordinate ions it retries with the square-planar label. ExpectedDistance
 * calls IonicRadius once for the cation and then for the anion over a fixed list of coordination
 * numbers, summing the first pair found. Missing data surface as false from TryGet and as NaN from
 * the other two methods.
 */
using System;
using System.Linq;

namespace Pelrenia.Objects.Atoms {
	/// <summary>
	/// Shannon effective ionic radii (Acta Cryst. A32, 751, 1976) for the most common oxidation
	/// states. Radii depend on oxidation state, coordination number and spin state, so they are keyed on all of them.
	/// Values are in Ångström.
	/// </summary>
	public static class ShannonRadii {
		/// <summary>
		/// Indexed directly by coordination number, so element 1 is "I" and element 12 is "XII".
		/// The empty string at index 0 only keeps the indices aligned, since ToRoman rejects 0. The
		/// array length (13) sets the upper bound ToRoman accepts, so a coordination number of 13
		/// or more yields "" and IonicRadius returns NaN without reading the table. Adding a label
		/// at the end widens that range.
		/// </summary>
		private static readonly string[] Romans = { "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI", "XII" };

		/// <summary>
		/// One table row. Nox is the signed oxidation state, negative for anions (O at -2).
		/// Coordination is the Roman label, sometimes with a geometry suffix such as "IVSQ" or
		/// "IIIPY", and TryGet matches it by exact, case-sensitive equality. Spin is "", "High
		/// Spin" or "Low Spin", and "" marks rows with no spin distinction. In rows such as Ac 3+
		/// VI (1.26 vs 1.12) and O 2- II (1.21 vs 1.35), the two radii differ by 0.14. The crystal
		/// radius is the larger value for cations and the smaller one for anions.
		/// </summary>
		private sealed record Entry(string Element, int Nox, string Coordination, string Spin, double CrystalRadius, double IonicRadius);

		/// <summary>
		/// Element symbols must be written in the capitalisation Normalize produces (first letter
		/// upper, rest lower), or the row can never match. Grouping by element and alphabetical
		/// order only help reading, because lookups scan the whole array. Order still matters in
		/// one case: for two rows with the same element, oxidation state, label and spin, TryGet
		/// returns the first one. Some radii are negative (H 1+, C 4+ III, N 5+ III) and are
		/// returned as they are, so only NaN, never a negative value, means missing.
		/// </summary>
		private static readonly Entry[] Table = {
			// Ac
			new Entry("Ac", 3, "VI", "", 1.26, 1.12),
			// Ag
			new Entry("Ag", 1, "II", "", 0.81, 0.67), new Entry("Ag", 1, "IV", "", 1.14, 1.00),
			new Entry("Ag", 1, "IVSQ", "", 1.16, 1.02), new Entry("Ag", 1, "V", "", 1.23, 1.09),
			new Entry("Ag", 1, "VI", "", 1.29, 1.15), new Entry("Ag", 1, "VII", "", 1.36, 1.22),
			new Entry("Ag", 1, "VIII", "", 1.42, 1.28), new Entry("Ag", 2, "IVSQ", "", 0.93, 0.79),
			new Entry("Ag", 2, "VI", "", 1.08, 0.94), new Entry("Ag", 3, "IVSQ", "", 0.81, 0.67),
			new Entry("Ag", 3, "VI", "", 0.89, 0.75),
			// Al
			new Entry("Al", 3, "IV", "", 0.53, 0.39), new Entry("Al", 3, "V", "", 0.62, 0.48),
			new Entry("Al", 3, "VI", "", 0.675, 0.535),
			// Am
			new Entry("Am", 2, "IX", "", 1.45, 1.31), new Entry("Am", 2, "VII", "", 1.35, 1.21),
			new Entry("Am", 2, "VIII", "", 1.40, 1.26), new Entry("Am", 3, "VI", "", 1.115, 0.975),
			new Entry("Am", 3, "VIII", "", 1.23, 1.09), new Entry("Am", 4, "VI", "", 0.99, 0.85),
			new Entry("Am", 4, "VIII", "", 1.09, 0.95),
			// As
			new Entry("As", 3, "VI", "", 0.72, 0.58), new Entry("As", 5, "IV", "", 0.475, 0.335),
			new Entry("As", 5, "VI", "", 0.60, 0.46),
			// At
			new Entry("At", 7, "VI", "", 0.76, 0.62),
			// Au
			new Entry("Au", 1, "VI", "", 1.51, 1.37), new Entry("Au", 3, "IVSQ", "", 0.82, 0.68),
			new Entry("Au", 3, "VI", "", 0.99, 0.85), new Entry("Au", 5, "VI", "", 0.71, 0.57),
			// B
			new Entry("B", 3, "III", "", 0.15, 0.01), new Entry("B", 3, "IV", "", 0.25, 0.11),
			new Entry("B", 3, "VI", "", 0.41, 0.27),
			// Ba
			new Entry("Ba", 2, "IX", "", 1.61, 1.47), new Entry("Ba", 2, "VI", "", 1.49, 1.35),
			new Entry("Ba", 2, "VII", "", 1.52, 1.38), new Entry("Ba", 2, "VIII", "", 1.56, 1.42),
			new Entry("Ba", 2, "X", "", 1.66, 1.52), new Entry("Ba", 2, "XI", "", 1.71, 1.57),
			new Entry("Ba", 2, "XII", "", 1.75, 1.61),
			// Be
			new Entry("Be", 2, "III", "", 0.30, 0.16), new Entry("Be", 2, "IV", "", 0.41, 0.27),
			new Entry("Be", 2, "VI", "", 0.59, 0.45),
			// Bi
			new Entry("Bi", 3, "V", "", 1.10, 0.96), new Entry("Bi", 3, "VI", "", 1.17, 1.03),
			new Entry("Bi", 3, "VIII", "", 1.31, 1.17), new Entry("Bi", 5, "VI", "", 0.90, 0.76),
			// Bk
			new Entry("Bk", 3, "VI", "", 1.10, 0.96), new Entry("Bk", 4, "VI", "", 0.97, 0.83),
			new Entry("Bk", 4, "VIII", "", 1.07, 0.93),
			// Br
			new Entry("Br", -1, "VI", "", 1.82, 1.96), new Entry("Br", 3, "IVSQ", "", 0.73, 0.59),
			new Entry("Br", 5, "IIIPY", "", 0.45, 0.31), new Entry("Br", 7, "IV", "", 0.39, 0.25),
			new Entry("Br", 7, "VI", "", 0.53, 0.39),
			// C
			new Entry("C", 4, "III", "", 0.06, -0.08), new Entry("C", 4, "IV", "", 0.29, 0.15),
			new Entry("C", 4, "VI", "", 0.30, 0.16),
			// Ca
			new Entry("Ca", 2, "IX", "", 1.32, 1.18), new Entry("Ca", 2, "VI", "", 1.14, 1.00),
			new Entry("Ca", 2, "VII", "", 1.20, 1.06), new Entry("Ca", 2, "VIII", "", 1.26, 1.12),
			new Entry("Ca", 2, "X", "", 1.37, 1.23), new Entry("Ca", 2, "XII", "", 1.48, 1.34),
			// Cd
			new Entry("Cd", 2, "IV", "", 0.92, 0.78), new Entry("Cd", 2, "V", "", 1.01, 0.87),
			new Entry("Cd", 2, "VI", "", 1.09, 0.95), new Entry("Cd", 2, "VII", "", 1.17, 1.03),
			new Entry("Cd", 2, "VIII", "", 1.24, 1.10), new Entry("Cd", 2, "XII", "", 1.45, 1.31),
			// Ce
			new Entry("Ce", 3, "IX", "", 1.336, 1.196), new Entry("Ce", 3, "VI", "", 1.15, 1.01),
			new Entry("Ce", 3, "VII", "", 1.21, 1.07), new Entry("Ce", 3, "VIII", "", 1.283, 1.143),
			new Entry("Ce", 3, "X", "", 1.39, 1.25), new Entry("Ce", 3, "XII", "", 1.48, 1.34),
			new Entry("Ce", 4, "VI", "", 1.01, 0.87), new Entry("Ce", 4, "VIII", "", 1.11, 0.97),
			new Entry("Ce", 4, "X", "", 1.21, 1.07), new Entry("Ce", 4, "XII", "", 1.28, 1.14),
			// Cf
			new Entry("Cf", 3, "VI", "", 1.09, 0.95), new Entry("Cf", 4, "VI", "", 0.961, 0.821),
			new Entry("Cf", 4, "VIII", "", 1.06, 0.92),
			// Cl
			new Entry("Cl", -1, "VI", "", 1.67, 1.81), new Entry("Cl", 5, "IIIPY", "", 0.26, 0.12),
			new Entry("Cl", 7, "IV", "", 0.22, 0.08), new Entry("Cl", 7, "VI", "", 0.41, 0.27),
			// Cm
			new Entry("Cm", 3, "VI", "", 1.11, 0.97), new Entry("Cm", 4, "VI", "", 0.99, 0.85),
			new Entry("Cm", 4, "VIII", "", 1.09, 0.95),
			// Co
			new Entry("Co", 2, "IV", "High Spin", 0.72, 0.58), new Entry("Co", 2, "V", "", 0.81, 0.67),
			new Entry("Co", 2, "VI", "High Spin", 0.885, 0.745), new Entry("Co", 2, "VI", "Low Spin", 0.79, 0.65),
			new Entry("Co", 2, "VIII", "", 1.04, 0.90), new Entry("Co", 3, "VI", "High Spin", 0.75, 0.61),
			new Entry("Co", 3, "VI", "Low Spin", 0.685, 0.545), new Entry("Co", 4, "IV", "", 0.54, 0.40),
			new Entry("Co", 4, "VI", "High Spin", 0.67, 0.53),
			// Cr
			new Entry("Cr", 2, "VI", "High Spin", 0.94, 0.80), new Entry("Cr", 2, "VI", "Low Spin", 0.87, 0.73),
			new Entry("Cr", 3, "VI", "", 0.755, 0.615), new Entry("Cr", 4, "IV", "", 0.55, 0.41),
			new Entry("Cr", 4, "VI", "", 0.69, 0.55), new Entry("Cr", 5, "IV", "", 0.485, 0.345),
			new Entry("Cr", 5, "VI", "", 0.63, 0.49), new Entry("Cr", 5, "VIII", "", 0.71, 0.57),
			new Entry("Cr", 6, "IV", "", 0.40, 0.26), new Entry("Cr", 6, "VI", "", 0.58, 0.44),
			// Cs
			new Entry("Cs", 1, "IX", "", 1.92, 1.78), new Entry("Cs", 1, "VI", "", 1.81, 1.67),
			new Entry("Cs", 1, "VIII", "", 1.88, 1.74), new Entry("Cs", 1, "X", "", 1.95, 1.81),
			new Entry("Cs", 1, "XI", "", 1.99, 1.85), new Entry("Cs", 1, "XII", "", 2.02, 1.88),
			// Cu
			new Entry("Cu", 1, "II", "", 0.60, 0.46), new Entry("Cu", 1, "IV", "", 0.74, 0.60),
			new Entry("Cu", 1, "VI", "", 0.91, 0.77), new Entry("Cu", 2, "IV", "", 0.71, 0.57),
			new Entry("Cu", 2, "IVSQ", "", 0.71, 0.57), new Entry("Cu", 2, "V", "", 0.79, 0.65),
			new Entry("Cu", 2, "VI", "", 0.87, 0.73), new Entry("Cu", 3, "VI", "Low Spin", 0.68, 0.54),
			// Dy
			new Entry("Dy", 2, "VI", "", 1.21, 1.07), new Entry("Dy", 2, "VII", "", 1.27, 1.13),
			new Entry("Dy", 2, "VIII", "", 1.33, 1.19), new Entry("Dy", 3, "IX", "", 1.223, 1.083),
			new Entry("Dy", 3, "VI", "", 1.052, 0.912), new Entry("Dy", 3, "VII", "", 1.11, 0.97),
			new Entry("Dy", 3, "VIII", "", 1.167, 1.027),
			// Er
			new Entry("Er", 3, "IX", "", 1.202, 1.062), new Entry("Er", 3, "VI", "", 1.03, 0.89),
			new Entry("Er", 3, "VII", "", 1.085, 0.945), new Entry("Er", 3, "VIII", "", 1.144, 1.004),
			// Eu
			new Entry("Eu", 2, "IX", "", 1.44, 1.30), new Entry("Eu", 2, "VI", "", 1.31, 1.17),
			new Entry("Eu", 2, "VII", "", 1.34, 1.20), new Entry("Eu", 2, "VIII", "", 1.39, 1.25),
			new Entry("Eu", 2, "X", "", 1.49, 1.35), new Entry("Eu", 3, "IX", "", 1.26, 1.12),
			new Entry("Eu", 3, "VI", "", 1.087, 0.947), new Entry("Eu", 3, "VII", "", 1.15, 1.01),
			new Entry("Eu", 3, "VIII", "", 1.206, 1.066),
			// F
			new Entry("F", -1, "II", "", 1.145, 1.285), new Entry("F", -1, "III", "", 1.16, 1.30),
			new Entry("F", -1, "IV", "", 1.17, 1.31), new Entry("F", -1, "VI", "", 1.19, 1.33),
			new Entry("F", 7, "VI", "", 0.22, 0.08),
			// Fe
			new Entry("Fe", 2, "IV", "High Spin", 0.77, 0.63), new Entry("Fe", 2, "IVSQ", "High Spin", 0.78, 0.64),
			new Entry("Fe", 2, "VI", "High Spin", 0.92, 0.78), new Entry("Fe", 2, "VI", "Low Spin", 0.75, 0.61),
			new Entry("Fe", 2, "VIII", "High Spin", 1.06, 0.92), new Entry("Fe", 3, "IV", "High Spin", 0.63, 0.49),
			new Entry("Fe", 3, "V", "", 0.72, 0.58), new Entry("Fe", 3, "VI", "High Spin", 0.785, 0.645),
			new Entry("Fe", 3, "VI", "Low Spin", 0.69, 0.55), new Entry("Fe", 3, "VIII", "High Spin", 0.92, 0.78),
			new Entry("Fe", 4, "VI", "", 0.725, 0.585), new Entry("Fe", 6, "IV", "", 0.39, 0.25),
			// Fr
			new Entry("Fr", 1, "VI", "", 1.94, 1.80),
			// Ga
			new Entry("Ga", 3, "IV", "", 0.61, 0.47), new Entry("Ga", 3, "V", "", 0.69, 0.55),
			new Entry("Ga", 3, "VI", "", 0.76, 0.62),
			// Gd
			new Entry("Gd", 3, "IX", "", 1.247, 1.107), new Entry("Gd", 3, "VI", "", 1.078, 0.938),
			new Entry("Gd", 3, "VII", "", 1.14, 1.00), new Entry("Gd", 3, "VIII", "", 1.193, 1.053),
			// Ge
			new Entry("Ge", 2, "VI", "", 0.87, 0.73), new Entry("Ge", 4, "IV", "", 0.53, 0.39),
			new Entry("Ge", 4, "VI", "", 0.67, 0.53),
			// H
			new Entry("H", 1, "I", "", -0.24, -0.38), new Entry("H", 1, "II", "", -0.04, -0.18),
			// Hf
			new Entry("Hf", 4, "IV", "", 0.72, 0.58), new Entry("Hf", 4, "VI", "", 0.85, 0.71),
			new Entry("Hf", 4, "VII", "", 0.90, 0.76), new Entry("Hf", 4, "VIII", "", 0.97, 0.83),
			// Hg
			new Entry("Hg", 1, "III", "", 1.11, 0.97), new Entry("Hg", 1, "VI", "", 1.33, 1.19),
			new Entry("Hg", 2, "II", "", 0.83, 0.69), new Entry("Hg", 2, "IV", "", 1.10, 0.96),
			new Entry("Hg", 2, "VI", "", 1.16, 1.02), new Entry("Hg", 2, "VIII", "", 1.28, 1.14),
			// Ho
			new Entry("Ho", 3, "IX", "", 1.212, 1.072), new Entry("Ho", 3, "VI", "", 1.041, 0.901),
			new Entry("Ho", 3, "VIII", "", 1.155, 1.015), new Entry("Ho", 3, "X", "", 1.26, 1.12),
			// I
			new Entry("I", -1, "VI", "", 2.06, 2.20), new Entry("I", 5, "IIIPY", "", 0.58, 0.44),
			new Entry("I", 5, "VI", "", 1.09, 0.95), new Entry("I", 7, "IV", "", 0.56, 0.42),
			new Entry("I", 7, "VI", "", 0.67, 0.53),
			// In
			new Entry("In", 3, "IV", "", 0.76, 0.62), new Entry("In", 3, "VI", "", 0.94, 0.80),
			new Entry("In", 3, "VIII", "", 1.06, 0.92),
			// Ir
			new Entry("Ir", 3, "VI", "", 0.82, 0.68), new Entry("Ir", 4, "VI", "", 0.765, 0.625),
			new Entry("Ir", 5, "VI", "", 0.71, 0.57),
			// K
			new Entry("K", 1, "IV", "", 1.51, 1.37), new Entry("K", 1, "IX", "", 1.69, 1.55),
			new Entry("K", 1, "VI", "", 1.52, 1.38), new Entry("K", 1, "VII", "", 1.60, 1.46),
			new Entry("K", 1, "VIII", "", 1.65, 1.51), new Entry("K", 1, "X", "", 1.73, 1.59),
			new Entry("K", 1, "XII", "", 1.78, 1.64),
			// La
			new Entry("La", 3, "IX", "", 1.356, 1.216), new Entry("La", 3, "VI", "", 1.172, 1.032),
			new Entry("La", 3, "VII", "", 1.24, 1.10), new Entry("La", 3, "VIII", "", 1.30, 1.16),
			new Entry("La", 3, "X", "", 1.41, 1.27), new Entry("La", 3, "XII", "", 1.50, 1.36),
			// Li
			new Entry("Li", 1, "IV", "", 0.73, 0.59), new Entry("Li", 1, "VI", "", 0.90, 0.76),
			new Entry("Li", 1, "VIII", "", 1.06, 0.92),
			// Lu
			new Entry("Lu", 3, "IX", "", 1.172, 1.032), new Entry("Lu", 3, "VI", "", 1.001, 0.861),
			new Entry("Lu", 3, "VIII", "", 1.117, 0.977),
			// Mg
			new Entry("Mg", 2, "IV", "", 0.71, 0.57), new Entry("Mg", 2, "V", "", 0.80, 0.66),
			new Entry("Mg", 2, "VI", "", 0.86, 0.72), new Entry("Mg", 2, "VIII", "", 1.03, 0.89),
			// Mn
			new Entry("Mn", 2, "IV", "High Spin", 0.80, 0.66), new Entry("Mn", 2, "V", "High Spin", 0.89, 0.75),
			new Entry("Mn", 2, "VI", "High Spin", 0.97, 0.83), new Entry("Mn", 2, "VI", "Low Spin", 0.81, 0.67),
			new Entry("Mn", 2, "VII", "High Spin", 1.04, 0.90), new Entry("Mn", 2, "VIII", "", 1.10, 0.96),
			new Entry("Mn", 3, "V", "", 0.72, 0.58), new Entry("Mn", 3, "VI", "High Spin", 0.785, 0.645),
			new Entry("Mn", 3, "VI", "Low Spin", 0.72, 0.58), new Entry("Mn", 4, "IV", "", 0.53, 0.39),
			new Entry("Mn", 4, "VI", "", 0.67, 0.53), new Entry("Mn", 5, "IV", "", 0.47, 0.33),
			new Entry("Mn", 6, "IV", "", 0.395, 0.255), new Entry("Mn", 7, "IV", "", 0.39, 0.25),
			new Entry("Mn", 7, "VI", "", 0.60, 0.46),
			// Mo
			new Entry("Mo", 3, "VI", "", 0.83, 0.69), new Entry("Mo", 4, "VI", "", 0.79, 0.65),
			new Entry("Mo", 5, "IV", "", 0.60, 0.46), new Entry("Mo", 5, "VI", "", 0.75, 0.61),
			new Entry("Mo", 6, "IV", "", 0.55, 0.41), new Entry("Mo", 6, "V", "", 0.64, 0.50),
			new Entry("Mo", 6, "VI", "", 0.73, 0.59), new Entry("Mo", 6, "VII", "", 0.87, 0.73),
			// N
			new Entry("N", -3, "IV", "", 1.32, 1.46), new Entry("N", 3, "VI", "", 0.30, 0.16),
			new Entry("N", 5, "III", "", 0.044, -0.104), new Entry("N", 5, "VI", "", 0.27, 0.13),
			// Na
			new Entry("Na", 1, "IV", "", 1.13, 0.99), new Entry("Na", 1, "IX", "", 1.38, 1.24),
			new Entry("Na", 1, "V", "", 1.14, 1.00), new Entry("Na", 1, "VI", "", 1.16, 1.02),
			new Entry("Na", 1, "VII", "", 1.26, 1.12), new Entry("Na", 1, "VIII", "", 1.32, 1.18),
			new Entry("Na", 1, "XII", "", 1.53, 1.39),
			// Nb
			new Entry("Nb", 3, "VI", "", 0.86, 0.72), new Entry("Nb", 4, "VI", "", 0.82, 0.68),
			new Entry("Nb", 4, "VIII", "", 0.93, 0.79), new Entry("Nb", 5, "IV", "", 0.62, 0.48),
			new Entry("Nb", 5, "VI", "", 0.78, 0.64), new Entry("Nb", 5, "VII", "", 0.83, 0.69),
			new Entry("Nb", 5, "VIII", "", 0.88, 0.74),
			// Nd
			new Entry("Nd", 2, "IX", "", 1.49, 1.35), new Entry("Nd", 2, "VIII", "", 1.43, 1.29),
			new Entry("Nd", 3, "IX", "", 1.303, 1.163), new Entry("Nd", 3, "VI", "", 1.123, 0.983),
			new Entry("Nd", 3, "VIII", "", 1.249, 1.109), new Entry("Nd", 3, "XII", "", 1.41, 1.27),
			// Ni
			new Entry("Ni", 2, "IV", "", 0.69, 0.55), new Entry("Ni", 2, "IVSQ", "", 0.63, 0.49),
			new Entry("Ni", 2, "V", "", 0.77, 0.63), new Entry("Ni", 2, "VI", "", 0.83, 0.69),
			new Entry("Ni", 3, "VI", "High Spin", 0.74, 0.60), new Entry("Ni", 3, "VI", "Low Spin", 0.70, 0.56),
			new Entry("Ni", 4, "VI", "Low Spin", 0.62, 0.48),
			// No
			new Entry("No", 2, "VI", "", 1.24, 1.10),
			// Np
			new Entry("Np", 2, "VI", "", 1.24, 1.10), new Entry("Np", 3, "VI", "", 1.15, 1.01),
			new Entry("Np", 4, "VI", "", 1.01, 0.87), new Entry("Np", 4, "VIII", "", 1.12, 0.98),
			new Entry("Np", 5, "VI", "", 0.89, 0.75), new Entry("Np", 6, "VI", "", 0.86, 0.72),
			new Entry("Np", 7, "VI", "", 0.85, 0.71),
			// O
			new Entry("O", -2, "II", "", 1.21, 1.35), new Entry("O", -2, "III", "", 1.22, 1.36),
			new Entry("O", -2, "IV", "", 1.24, 1.38), new Entry("O", -2, "VI", "", 1.26, 1.40),
			new Entry("O", -2, "VIII", "", 1.28, 1.42),
			// Os
			new Entry("Os", 4, "VI", "", 0.77, 0.63), new Entry("Os", 5, "VI", "", 0.715, 0.575),
			new Entry("Os", 6, "V", "", 0.63, 0.49), new Entry("Os", 6, "VI", "", 0.685, 0.545),
			new Entry("Os", 7, "VI", "", 0.665, 0.525), new Entry("Os", 8, "IV", "", 0.53, 0.39),
			// P
			new Entry("P", 3, "VI", "", 0.58, 0.44), new Entry("P", 5, "IV", "", 0.31, 0.17),
			new Entry("P", 5, "V", "", 0.43, 0.29), new Entry("P", 5, "VI", "", 0.52, 0.38),
			// Pa
			new Entry("Pa", 3, "VI", "", 1.18, 1.04), new Entry("Pa", 4, "VI", "", 1.04, 0.9),
			new Entry("Pa", 4, "VIII", "", 1.15, 1.01), new Entry("Pa", 5, "IX", "", 1.09, 0.95),
			new Entry("Pa", 5, "VI", "", 0.92, 0.78), new Entry("Pa", 5, "VIII", "", 1.05, 0.91),
			// Pb
			new Entry("Pb", 2, "IVPY", "", 1.12, 0.98), new Entry("Pb", 2, "IX", "", 1.49, 1.35),
			new Entry("Pb", 2, "VI", "", 1.33, 1.19), new Entry("Pb", 2, "VII", "", 1.37, 1.23),
			new Entry("Pb", 2, "VIII", "", 1.43, 1.29), new Entry("Pb", 2, "X", "", 1.54, 1.40),
			new Entry("Pb", 2, "XI", "", 1.59, 1.45), new Entry("Pb", 2, "XII", "", 1.63, 1.49),
			new Entry("Pb", 4, "IV", "", 0.79, 0.65), new Entry("Pb", 4, "V", "", 0.87, 0.73),
			new Entry("Pb", 4, "VI", "", 0.915, 0.775), new Entry("Pb", 4, "VIII", "", 1.08, 0.94),
			// Pd
			new Entry("Pd", 1, "II", "", 0.73, 0.59), new Entry("Pd", 2, "IVSQ", "", 0.78, 0.64),
			new Entry("Pd", 2, "VI", "", 1.00, 0.86), new Entry("Pd", 3, "VI", "", 0.90, 0.76),
			new Entry("Pd", 4, "VI", "", 0.755, 0.615),
			// Pm
			new Entry("Pm", 3, "IX", "", 1.284, 1.144), new Entry("Pm", 3, "VI", "", 1.11, 0.97),
			new Entry("Pm", 3, "VIII", "", 1.233, 1.093),
			// Po
			new Entry("Po", 4, "VI", "", 1.08, 0.94), new Entry("Po", 4, "VIII", "", 1.22, 1.08),
			new Entry("Po", 6, "VI", "", 0.81, 0.67),
			// Pr
			new Entry("Pr", 3, "IX", "", 1.319, 1.179), new Entry("Pr", 3, "VI", "", 1.13, 0.99),
			new Entry("Pr", 3, "VIII", "", 1.266, 1.126), new Entry("Pr", 4, "VI", "", 0.99, 0.85),
			new Entry("Pr", 4, "VIII", "", 1.10, 0.96),
			// Pt
			new Entry("Pt", 2, "IVSQ", "", 0.74, 0.60), new Entry("Pt", 2, "VI", "", 0.94, 0.80),
			new Entry("Pt", 4, "VI", "", 0.765, 0.625), new Entry("Pt", 5, "VI", "", 0.71, 0.57),
			// Pu
			new Entry("Pu", 3, "VI", "", 1.14, 1.00), new Entry("Pu", 4, "VI", "", 1.00, 0.86),
			new Entry("Pu", 4, "VIII", "", 1.10, 0.96), new Entry("Pu", 5, "VI", "", 0.88, 0.74),
			new Entry("Pu", 6, "VI", "", 0.85, 0.71),
			// Ra
			new Entry("Ra", 2, "VIII", "", 1.62, 1.48), new Entry("Ra", 2, "XII", "", 1.84, 1.70),
			// Rb
			new Entry("Rb", 1, "IX", "", 1.77, 1.63), new Entry("Rb", 1, "VI", "", 1.66, 1.52),
			new Entry("Rb", 1, "VII", "", 1.70, 1.56), new Entry("Rb", 1, "VIII", "", 1.75, 1.61),
			new Entry("Rb", 1, "X", "", 1.80, 1.66), new Entry("Rb", 1, "XI", "", 1.83, 1.69),
			new Entry("Rb", 1, "XII", "", 1.86, 1.72), new Entry("Rb", 1, "XIV", "", 1.97, 1.83),
			// Re
			new Entry("Re", 4, "VI", "", 0.77, 0.63), new Entry("Re", 5, "VI", "", 0.72, 0.58),
			new Entry("Re", 6, "VI", "", 0.69, 0.55), new Entry("Re", 7, "IV", "", 0.52, 0.38),
			new Entry("Re", 7, "VI", "", 0.67, 0.53),
			// Rh
			new Entry("Rh", 3, "VI", "", 0.805, 0.665), new Entry("Rh", 4, "VI", "", 0.74, 0.60),
			new Entry("Rh", 5, "VI", "", 0.69, 0.55),
			// Ru
			new Entry("Ru", 3, "VI", "", 0.82, 0.68), new Entry("Ru", 4, "VI", "", 0.76, 0.62),
			new Entry("Ru", 5, "VI", "", 0.705, 0.565), new Entry("Ru", 7, "IV", "", 0.52, 0.38),
			new Entry("Ru", 8, "IV", "", 0.50, 0.36),
			// S
			new Entry("S", -2, "VI", "", 1.70, 1.84), new Entry("S", 4, "VI", "", 0.51, 0.37),
			new Entry("S", 6, "IV", "", 0.26, 0.12), new Entry("S", 6, "VI", "", 0.43, 0.29),
			// Sb
			new Entry("Sb", 3, "IVPY", "", 0.90, 0.76), new Entry("Sb", 3, "V", "", 0.94, 0.80),
			new Entry("Sb", 3, "VI", "", 0.90, 0.76), new Entry("Sb", 5, "VI", "", 0.74, 0.60),
			// Sc
			new Entry("Sc", 3, "VI", "", 0.885, 0.745), new Entry("Sc", 3, "VIII", "", 1.01, 0.87),
			// Se
			new Entry("Se", -2, "VI", "", 1.84, 1.98), new Entry("Se", 4, "VI", "", 0.64, 0.50),
			new Entry("Se", 6, "IV", "", 0.42, 0.28), new Entry("Se", 6, "VI", "", 0.56, 0.42),
			// Si
			new Entry("Si", 4, "IV", "", 0.40, 0.26), new Entry("Si", 4, "VI", "", 0.54, 0.40),
			// Sm
			new Entry("Sm", 2, "IX", "", 1.46, 1.32), new Entry("Sm", 2, "VII", "", 1.36, 1.22),
			new Entry("Sm", 2, "VIII", "", 1.41, 1.27), new Entry("Sm", 3, "IX", "", 1.272, 1.132),
			new Entry("Sm", 3, "VI", "", 1.098, 0.958), new Entry("Sm", 3, "VII", "", 1.16, 1.02),
			new Entry("Sm", 3, "VIII", "", 1.219, 1.079), new Entry("Sm", 3, "XII", "", 1.38, 1.24),
			// Sn
			new Entry("Sn", 4, "IV", "", 0.69, 0.55), new Entry("Sn", 4, "V", "", 0.76, 0.62),
			new Entry("Sn", 4, "VI", "", 0.83, 0.69), new Entry("Sn", 4, "VII", "", 0.89, 0.75),
			new Entry("Sn", 4, "VIII", "", 0.95, 0.81),
			// Sr
			new Entry("Sr", 2, "IX", "", 1.45, 1.31), new Entry("Sr", 2, "VI", "", 1.32, 1.18),
			new Entry("Sr", 2, "VII", "", 1.35, 1.21), new Entry("Sr", 2, "VIII", "", 1.40, 1.26),
			new Entry("Sr", 2, "X", "", 1.50, 1.36), new Entry("Sr", 2, "XII", "", 1.58, 1.44),
			// Ta
			new Entry("Ta", 3, "VI", "", 0.86, 0.72), new Entry("Ta", 4, "VI", "", 0.82, 0.68),
			new Entry("Ta", 5, "VI", "", 0.78, 0.64), new Entry("Ta", 5, "VII", "", 0.83, 0.69),
			new Entry("Ta", 5, "VIII", "", 0.88, 0.74),
			// Tb
			new Entry("Tb", 3, "IX", "", 1.235, 1.095), new Entry("Tb", 3, "VI", "", 1.063, 0.923),
			new Entry("Tb", 3, "VII", "", 1.12, 0.98), new Entry("Tb", 3, "VIII", "", 1.18, 1.04),
			new Entry("Tb", 4, "VI", "", 0.90, 0.76), new Entry("Tb", 4, "VIII", "", 1.02, 0.88),
			// Tc
			new Entry("Tc", 4, "VI", "", 0.785, 0.645), new Entry("Tc", 5, "VI", "", 0.74, 0.6),
			new Entry("Tc", 7, "IV", "", 0.51, 0.37), new Entry("Tc", 7, "VI", "", 0.70, 0.56),
			// Te
			new Entry("Te", -2, "VI", "", 2.07, 2.21), new Entry("Te", 4, "III", "", 0.66, 0.52),
			new Entry("Te", 4, "IV", "", 0.80, 0.66), new Entry("Te", 4, "VI", "", 1.11, 0.97),
			new Entry("Te", 6, "IV", "", 0.57, 0.43), new Entry("Te", 6, "VI", "", 0.70, 0.56),
			// Th
			new Entry("Th", 4, "IX", "", 1.23, 1.09), new Entry("Th", 4, "VI", "", 1.08, 0.94),
			new Entry("Th", 4, "VIII", "", 1.19, 1.05), new Entry("Th", 4, "X", "", 1.27, 1.13),
			new Entry("Th", 4, "XI", "", 1.32, 1.18), new Entry("Th", 4, "XII", "", 1.35, 1.21),
			// Ti
			new Entry("Ti", 2, "VI", "", 1.00, 0.86), new Entry("Ti", 3, "VI", "", 0.81, 0.67),
			new Entry("Ti", 4, "IV", "", 0.56, 0.42), new Entry("Ti", 4, "V", "", 0.65, 0.51),
			new Entry("Ti", 4, "VI", "", 0.745, 0.605), new Entry("Ti", 4, "VIII", "", 0.88, 0.74),
			// Tl
			new Entry("Tl", 1, "VI", "", 1.64, 1.50), new Entry("Tl", 1, "VIII", "", 1.73, 1.59),
			new Entry("Tl", 1, "XII", "", 1.84, 1.70), new Entry("Tl", 3, "IV", "", 0.89, 0.75),
			new Entry("Tl", 3, "VI", "", 1.025, 0.885), new Entry("Tl", 3, "VIII", "", 1.12, 0.98),
			// Tm
			new Entry("Tm", 2, "VI", "", 1.17, 1.03), new Entry("Tm", 2, "VII", "", 1.23, 1.09),
			new Entry("Tm", 3, "IX", "", 1.192, 1.052), new Entry("Tm", 3, "VI", "", 1.02, 0.88),
			new Entry("Tm", 3, "VIII", "", 1.134, 0.994),
			// U
			new Entry("U", 3, "VI", "", 1.165, 1.025), new Entry("U", 4, "IX", "", 1.19, 1.05),
			new Entry("U", 4, "VI", "", 1.03, 0.89), new Entry("U", 4, "VII", "", 1.09, 0.95),
			new Entry("U", 4, "VIII", "", 1.14, 1.00), new Entry("U", 4, "XII", "", 1.31, 1.17),
			new Entry("U", 5, "VI", "", 0.90, 0.76), new Entry("U", 5, "VII", "", 0.98, 0.84),
			new Entry("U", 6, "II", "", 0.59, 0.45), new Entry("U", 6, "IV", "", 0.66, 0.52),
			new Entry("U", 6, "VI", "", 0.87, 0.73), new Entry("U", 6, "VII", "", 0.95, 0.81),
			new Entry("U", 6, "VIII", "", 1.00, 0.86),
			// V
			new Entry("V", 2, "VI", "", 0.93, 0.79), new Entry("V", 3, "VI", "", 0.78, 0.64),
			new Entry("V", 4, "V", "", 0.67, 0.53), new Entry("V", 4, "VI", "", 0.72, 0.58),
			new Entry("V", 4, "VIII", "", 0.86, 0.72), new Entry("V", 5, "IV", "", 0.495, 0.355),
			new Entry("V", 5, "V", "", 0.60, 0.46), new Entry("V", 5, "VI", "", 0.68, 0.54),
			// W
			new Entry("W", 4, "VI", "", 0.80, 0.66), new Entry("W", 5, "VI", "", 0.76, 0.62),
			new Entry("W", 6, "IV", "", 0.56, 0.42), new Entry("W", 6, "V", "", 0.65, 0.51),
			new Entry("W", 6, "VI", "", 0.74, 0.6),
			// Xe
			new Entry("Xe", 8, "IV", "", 0.54, 0.40), new Entry("Xe", 8, "VI", "", 0.62, 0.48),
			// Y
			new Entry("Y", 3, "IX", "", 1.215, 1.075), new Entry("Y", 3, "VI", "", 1.04, 0.90),
			new Entry("Y", 3, "VII", "", 1.10, 0.96), new Entry("Y", 3, "VIII", "", 1.159, 1.019),
			// Yb
			new Entry("Yb", 2, "VI", "", 1.16, 1.02), new Entry("Yb", 2, "VII", "", 1.22, 1.08),
			new Entry("Yb", 2, "VIII", "", 1.28, 1.14), new Entry("Yb", 3, "IX", "", 1.182, 1.042),
			new Entry("Yb", 3, "VI", "", 1.008, 0.868), new Entry("Yb", 3, "VII", "", 1.065, 0.925),
			new Entry("Yb", 3, "VIII", "", 1.125, 0.985),
			// Zn
			new Entry("Zn", 2, "IV", "", 0.74, 0.6), new Entry("Zn", 2, "V", "", 0.82, 0.68),
			new Entry("Zn", 2, "VI", "", 0.88, 0.74), new Entry("Zn", 2, "VIII", "", 1.04, 0.90),
			// Zr
			new Entry("Zr", 4, "IV", "", 0.73, 0.59), new Entry("Zr", 4, "IX", "", 1.03, 0.89),
			new Entry("Zr", 4, "V", "", 0.80, 0.66), new Entry("Zr", 4, "VI", "", 0.86, 0.72),
			new Entry("Zr", 4, "VII", "", 0.92, 0.78), new Entry("Zr", 4, "VIII", "", 0.98, 0.84)
		};

		/// <summary>
		/// Orders candidates when no spin is requested, and the lower rank wins. Matching is exact
		/// and case-sensitive, so any other label ranks 2, including "Low Spin" and a differently
		/// cased "high spin". For Mn 2+ VI the table has High Spin (0.83) and Low Spin (0.67), so a
		/// lookup with no spin yields 0.83.
		/// </summary>
		private static int SpinRank(string spin) => spin switch {
			"High Spin" => 0,
			"" => 1,   // spin-unambiguous (d0 / d10 or no spin state)
			_ => 2,
		};

		/// <summary>
		/// Returns both radii for one exact key. The element is normalised first, and nox and
		/// coordination must match exactly. Spin has two modes: a non-null spin must match
		/// case-insensitively, while null lets SpinRank pick among the candidates. On no match both
		/// outputs are NaN and the result is false.
		/// </summary>
		public static bool TryGet(string element, int nox, string coordination, string spin, out double crystalRadius, out double ionicRadius) {
			// A null element throws here, from Trim. An element with no leading letters normalises
			// to "" and matches nothing.
			var symbol = Normalize(element);
			// Stays null until a row passes the key filter. A non-null value after the loop is the
			// success condition.
			Entry chosen = null;
			// Every call walks the full table, except when an explicit spin matches and breaks out
			// early.
			foreach (var e in Table) {
				// Cheap integer test first. A null coordination matches no row, because every row
				// has a label.
				if (e.Nox != nox || e.Element != symbol || e.Coordination != coordination) continue;
				// An explicit empty string is a real request, not "any spin": it matches only rows
				// whose spin is "". So TryGet("Co", 2, "VI", "", ...) fails, because both Co 2+ VI
				// rows carry a spin. Passing null instead returns the High Spin row (ionic 0.745).
				if (spin != null) {
					// Caller asked for a specific configuration.
					if (!string.Equals(e.Spin, spin, StringComparison.OrdinalIgnoreCase)) continue;
					// Spin is part of the match here, so a later row could only be an exact
					// duplicate. For example, "low spin" matches the Co 2+ VI "Low Spin" row and
					// returns 0.79 and 0.65.
					chosen = e;
					// Ending the scan keeps the earliest duplicate, which is the same rule the
					// null-spin branch follows through its strict comparison.
					break;
				}
				// No spin requested: prefer High Spin, then the spin-unambiguous entry, then any other
				// spin state (Low Spin) when the table has more than one entry for this nox+coordination.
				if (chosen == null || SpinRank(e.Spin) < SpinRank(chosen.Spin)) chosen = e;
			}
			// Reached after the scan in both modes. In the null-spin mode, the strict < in the
			// preference test kept the earliest row among equal ranks.
			if (chosen != null) {
				crystalRadius = chosen.CrystalRadius;
				ionicRadius = chosen.IonicRadius;
				return true;
			}
			// Outputs must be assigned on every path. NaN here matches the unavailable value that
			// IonicRadius and ExpectedDistance return, so a caller that ignores the bool still
			// sees NaN.
			crystalRadius = double.NaN;
			ionicRadius = double.NaN;
			return false;
		}

		/// <summary>Roman-numeral coordination label used internally. "" if the number is unsupported.</summary>
		public static string ToRoman(int coordinationNumber) =>
			(coordinationNumber >= 1 && coordinationNumber < Romans.Length) ? Romans[coordinationNumber] : "";

		/// <summary>
		/// Ionic radius (Å) for <paramref name="element"/>, oxidation state <paramref name="nox"/> and
		/// coordination number <paramref name="coordinationNumber"/>. NaN when the combination is not
		/// a Shannon reference value.
		/// </summary>
		public static double IonicRadius(string element, int nox, int coordinationNumber) {
			// Converts the count to the table's label. Only 1 to 12 produce a label.
			var r = ToRoman(coordinationNumber);
			// Zero, negative numbers and 13 or more stop here without scanning the table.
			if (r.Length == 0) return double.NaN;
			// A null spin applies the High Spin, then unspecified, then other preference, so Fe 3+
			// at 6 yields 0.645, not the Low Spin 0.55. The crystal radius is discarded.
			var ok = TryGet(element, nox, r, null, out _, out var ion);
			// The plain label is tried first, so when both rows exist the "IV" row wins: Ni 2+ at
			// 4 gives 0.55, not the "IVSQ" 0.49. Ag 3+ has only an "IVSQ" row at 4, so it resolves
			// through the retry below to 0.67.
			if (ok) return ion;
			// CN 4: fall back to the square-planar "IVSQ" entry.
			if (coordinationNumber == 4 && TryGet(element, nox, "IVSQ", null, out _, out ion)) return ion;
			// Reached when neither label matched. Only "IVSQ" is retried. Rows with other
			// suffixes, such as "IVPY" or "IIIPY", can be reached only through TryGet with that
			// exact label.
			return double.NaN;
		}

		/// <summary>
		/// Shannon-derived M–X distance estimate in Å: cation ionic radius at its coordination plus the
		/// anion radius taken at whatever coordination the reference table contains for it (6, 4, 3,
		/// 2 or 8 in that order). NaN if either radius is unavailable.
		/// </summary>
		public static double ExpectedDistance(string cation, int cationNox, int cationCoordination, string anion, int anionNox) {
			// The cation is resolved first. If its radius is unavailable, the anion is never
			// looked up.
			var rc = IonicRadius(cation, cationNox, cationCoordination);
			if (double.IsNaN(rc)) return double.NaN;
			// Anion coordination numbers are tried in this fixed order and the first available
			// radius is used; the cation's coordination plays no part in this choice. Oxide (O 2-)
			// is found at 6 (1.40), so Fe 3+ at 6 gives 0.645 + 1.40 = 2.045. N 3- has only a
			// 4-coordinate row, so 6 fails and 4 gives 1.46.
			foreach (var n in (int[])[6, 4, 3, 2, 8]) {
				// Goes through IonicRadius, so the square-planar retry at 4 and the spin
				// preference also apply to the anion. Nothing checks that the anion's oxidation
				// state is negative.
				var ra = IonicRadius(anion, anionNox, n);
				// Sums ionic radii, never crystal radii.
				if (!double.IsNaN(ra)) return rc + ra;
			}
			// None of the five coordination numbers has a row, either because the anion is absent
			// from the table or because it is listed only at other numbers.
			return double.NaN;
		}

		/// <summary>
		/// Reduces a caller-supplied symbol to the form the table uses.
		/// </summary>
		private static string Normalize(string symbol) {
			// Surrounding whitespace is trimmed, then only the first run of letters is kept, so
			// charge or digit suffixes are dropped: " fe3+" becomes "fe". A string that starts
			// with a non-letter, such as "2Fe", yields "". char.IsLetter accepts any Unicode
			// letter.
			var letters = new string(symbol.Trim().TakeWhile(char.IsLetter).ToArray());
			// Upper-cases the first letter and lower-cases the rest with invariant culture, so
			// "FE" and "fE" both become "Fe". An empty result is returned unchanged, because
			// letters[0] would throw. For a one-letter symbol, letters[1..] is just "".
			return letters.Length == 0 ? letters : char.ToUpperInvariant(letters[0]) + letters[1..].ToLowerInvariant();
		}
	}
}
