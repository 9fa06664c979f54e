/*
 * Exposes bond-valence lookups as thin forwards to the shared embedded table, plus a loader that
 * parses an IUCr CIF text into its own table. It also holds the helpers that such tables can use
 * internally: a symbol normaliser, a row record and a fixed array of R0 rows per cation and
 * oxidation state. Each public member only delegates and keeps no state of its own, so lookups and
 * loading can be called in any order.
 */
namespace Pelrenia.Objects.Atoms
{
    using System.Linq;

    /// <summary>
    /// Empirical bond-valence parameters (R0, in angstrom) of Brese and O'Keeffe, keyed by the
    /// element and oxidation state of the cation, with oxygen, fluorine and chlorine as anions.
    /// </summary>
    public static class BondValenceParameters
    {
        /// <summary>
        /// The bond-valence exponent B, in angstrom, of the embedded pairs.
        /// </summary>
        public const double DefaultB = 0.37;

        /// <summary>
        /// Looks up the embedded parameters of a (cation, oxidation state) and an (anion, oxidation
        /// state) pair.
        /// </summary>
        public static bool TryGet(string cation, int cationNox, string anion, int anionNox, out double r0, out double b)
            => BondValenceTable.Embedded.TryGet(cation, cationNox, anion, anionNox, out r0, out b);

        /// <summary>
        /// Looks up the most permissive embedded parameters of a cation and an anion whose
        /// oxidation states are not given.
        /// </summary>
        public static bool TryGetMostPermissive(string cation, string anion, out double r0, out double b)
            => BondValenceTable.Embedded.TryGetMostPermissive(cation, anion, out r0, out b);

        /// <summary>
        /// Loads a table from the text of an IUCr bond-valence parameter CIF file.
        /// </summary>
        public static BondValenceTable LoadIucrCif(string text) => BondValenceTable.FromIucrCif(text);

        /// <summary>
        /// Reduces a species label to a bare element symbol, so labels that carry charges or mixed
        /// case match the element names used in the rows.
        /// </summary>
        internal static string Normalize(string symbol)
        {
            // Leading whitespace is trimmed and only the first run of letters is kept, so a label
            // such as " fe3+" gives "fe" and "O2-" gives "O"; a label that starts with a digit or
            // sign keeps no letters at all.
            string letters = new(symbol.Trim().TakeWhile(char.IsLetter).ToArray());
            // An empty run is returned as it is; otherwise the first letter is upper-cased and the
            // rest lower-cased, so "fe" becomes "Fe" and "CL" becomes "Cl".
            return letters.Length == 0
                ? letters
                : char.ToUpperInvariant(letters[0]) + letters[1..].ToLowerInvariant();
        }

        /// <summary>
        /// One row holds one cation element at one oxidation state, with three R0 values: against
        /// oxygen (RO), fluorine (RF) and chlorine (RCl). No B column is stored, so B for these
        /// rows has to come from elsewhere.
        /// </summary>
        internal sealed record Entry(
            string Element,
            int Nox,
            // R0 in angstrom, sorted by element and nox
            double RO, double RF, double RCl);

        /// <summary>
        /// An element with several oxidation states has one row per state. For example, Fe has rows
        /// for 2 and 3, whose R0 against oxygen are 1.734 and 1.759. A lookup therefore needs both
        /// the element and the oxidation state to pick a single row.
        /// </summary>
        internal static readonly Entry[] BreseOKeeffe =
        {
            new("Ac", 3, 2.24, 2.13, 2.63), new("Ag", 1, 1.805, 1.8, 2.09), new("Al", 3, 1.651, 1.545, 2.03),
            new("Am", 3, 2.11, 2.0, 2.48), new("As", 3, 1.789, 1.7, 2.16), new("As", 5, 1.767, 1.62, 2.14),
            new("Au", 3, 1.833, 1.81, 2.17), new("B", 3, 1.371, 1.31, 1.74), new("Ba", 2, 2.29, 2.19, 2.69),
            new("Be", 2, 1.381, 1.28, 1.76), new("Bi", 3, 2.09, 1.99, 2.48), new("Bi", 5, 2.06, 1.97, 2.44),
            new("Bk", 3, 2.08, 1.96, 2.46), new("Br", 7, 1.81, 1.72, 2.19), new("C", 4, 1.39, 1.32, 1.76),
            new("Ca", 2, 1.967, 1.842, 2.37), new("Cd", 2, 1.904, 1.811, 2.23), new("Ce", 3, 2.151, 2.036, 2.52),
            new("Ce", 4, 2.028, 1.995, 2.41), new("Cf", 3, 2.07, 1.95, 2.45), new("Cl", 7, 1.632, 1.55, 2.0),
            new("Cm", 3, 2.23, 2.12, 2.62), new("Co", 2, 1.692, 1.64, 2.01), new("Co", 3, 1.700, 1.62, 2.05),
            new("Cr", 2, 1.73, 1.67, 2.09), new("Cr", 3, 1.724, 1.64, 2.08), new("Cr", 6, 1.794, 1.74, 2.12),
            new("Cs", 1, 2.42, 2.33, 2.79), new("Cu", 1, 1.593, 1.60, 1.85), new("Cu", 2, 1.679, 1.6, 2.0),
            new("Dy", 3, 2.036, 1.922, 2.41), new("Er", 3, 2.010, 1.906, 2.39), new("Eu", 2, 2.147, 2.04, 2.53),
            new("Eu", 3, 2.076, 1.961, 2.455), new("Fe", 2, 1.734, 1.65, 2.06), new("Fe", 3, 1.759, 1.67, 2.09),
            new("Ga", 3, 1.730, 1.62, 2.07), new("Gd", 3, 2.065, 1.95, 2.445), new("Ge", 4, 1.748, 1.66, 2.14),
            new("H", 1, 0.950, 0.92, 1.28), new("Hf", 4, 1.923, 1.85, 2.30), new("Hg", 1, 1.900, 1.81, 2.28),
            new("Hg", 2, 1.930, 1.9, 2.25), new("Ho", 3, 2.023, 1.908, 2.401), new("I", 5, 2.0, 1.9, 2.38),
            new("I", 7, 1.93, 1.83, 2.31), new("In", 3, 1.902, 1.79, 2.28), new("Ir", 5, 1.916, 1.82, 2.30),
            new("K", 1, 2.13, 1.99, 2.52), new("La", 3, 2.172, 2.057, 2.545), new("Li", 1, 1.466, 1.36, 1.91),
            new("Lu", 3, 1.971, 1.876, 2.361), new("Mg", 2, 1.693, 1.581, 2.08), new("Mn", 2, 1.790, 1.698, 2.13),
            new("Mn", 3, 1.760, 1.66, 2.14), new("Mn", 4, 1.753, 1.71, 2.13), new("Mn", 7, 1.790, 1.72, 2.17),
            new("Mo", 6, 1.907, 1.81, 2.28), new("N", 3, 1.361, 1.37, 1.75), new("N", 5, 1.432, 1.36, 1.80),
            new("Na", 1, 1.800, 1.677, 2.15), new("Nb", 5, 1.911, 1.87, 2.27), new("Nd", 3, 2.117, 2.008, 2.492),
            new("Ni", 2, 1.654, 1.599, 2.02), new("Os", 4, 1.811, 1.72, 2.19), new("P", 5, 1.604, 1.521, 1.99),
            new("Pb", 2, 2.112, 2.03, 2.53), new("Pb", 4, 2.042, 1.94, 2.43), new("Pd", 2, 1.792, 1.74, 2.05),
            new("Pr", 3, 2.135, 2.022, 2.50), new("Pt", 2, 1.768, 1.68, 2.05), new("Pt", 4, 1.879, 1.759, 2.17),
            new("Pu", 3, 2.11, 2.0, 2.48), new("Rb", 1, 2.26, 2.16, 2.65), new("Re", 7, 1.97, 1.86, 2.23),
            new("Rh", 3, 1.791, 1.71, 2.17), new("Ru", 4, 1.834, 1.74, 2.21), new("S", 4, 1.644, 1.6, 2.02),
            new("S", 6, 1.624, 1.56, 2.03), new("Sb", 3, 1.973, 1.9, 2.35), new("Sb", 5, 1.942, 1.8, 2.30),
            new("Sc", 3, 1.849, 1.76, 2.23), new("Se", 4, 1.811, 1.73, 2.22), new("Se", 6, 1.788, 1.69, 2.16),
            new("Si", 4, 1.624, 1.58, 2.03), new("Sm", 3, 2.088, 1.977, 2.466), new("Sn", 2, 1.984, 1.925, 2.36),
            new("Sn", 4, 1.905, 1.84, 2.28), new("Sr", 2, 2.118, 2.019, 2.51), new("Ta", 5, 1.920, 1.88, 2.30),
            new("Tb", 3, 2.049, 1.936, 2.427), new("Te", 4, 1.977, 1.87, 2.37), new("Te", 6, 1.917, 1.82, 2.30),
            new("Th", 4, 2.167, 2.07, 2.55), new("Ti", 3, 1.791, 1.723, 2.17), new("Ti", 4, 1.815, 1.760, 2.19),
            new("Tl", 1, 2.172, 2.15, 2.56), new("Tl", 3, 2.003, 1.88, 2.32), new("Tm", 3, 2.0, 1.842, 2.38),
            new("U", 4, 2.112, 2.034, 2.48), new("U", 6, 2.075, 1.966, 2.46), new("V", 3, 1.743, 1.702, 2.19),
            new("V", 4, 1.784, 1.70, 2.16), new("V", 5, 1.803, 1.71, 2.16), new("W", 6, 1.921, 1.83, 2.27),
            new("Y", 3, 2.014, 1.904, 2.40), new("Yb", 3, 1.985, 1.875, 2.371), new("Zn", 2, 1.704, 1.62, 2.01),
            new("Zr", 4, 1.937, 1.854, 2.33)
        };
    }
}
