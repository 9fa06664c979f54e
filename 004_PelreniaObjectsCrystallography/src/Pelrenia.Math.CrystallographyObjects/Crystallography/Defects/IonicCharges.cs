using System.Globalization;
using System.Text.RegularExpressions;
using Pelrenia.Math;
using Pelrenia.Results;

namespace Pelrenia.Objects.Crystallography.Defects {
    /// <summary>
    /// The charge of each site. A charge the reader gives comes first. Next
    /// comes the Nox the site valence declares, and last the ion the atom's
    /// type carries. A site left without a charge is reported. The charges
    /// of the cell are checked to be neutral before they are returned.
    /// </summary>
    internal static class IonicCharges {
        /// <summary>The charge is the Nox the site valence declares, and no ion agrees with it.</summary>
        public const string FromNox = "Nox";

        /// <summary>
        /// The charge is the ion the atom's type carries ('O2-', 'Ti4+'), or
        /// a declared Nox the ion agrees with.
        /// </summary>
        public const string FromIon = "ion";

        /// <summary>The reader gave the charge: O=-2;Na=+1, one site per entry.</summary>
        public const string Given = "given";

        /// <summary>How far the sum of the charges may stray from zero.</summary>
        private const double NeutralTolerance = 1e-3;

        /// <summary>
        /// The charge of each lattice site. Returns null, with the problem, when a
        /// charge is missing or not whole, or when the cell is not neutral.
        /// </summary>
        public static IReadOnlyList<IonicSiteCharge>? TryRead(
            ResultsCell cell,
            DefectLattice lattice,
            string overrides,
            out string? problem) {
            if (!TryParseOverrides(overrides, out var given, out problem)) {
                return null;
            }

            var charges = new List<IonicSiteCharge>();
            var unknown = new List<string>();
            foreach (var atom in cell.Atoms
                         ?? new List<ResultsAtom>()) {
                var element = DefectLattice.ElementOf(atom.Type);
                var positions = DefectLattice.PositionCount(atom);
                // An atom with no element or no positions is skipped: it gets no charge and is not
                // reported as missing.
                if (element.Length == 0 || positions == 0) {
                    continue;
                }

                // A given charge is looked up under this label first and the element second, so
                // the fallback label keeps entries by element working.
                var label = string.IsNullOrWhiteSpace(atom.Label) ? element : atom.Label;
                var charge = Resolve(atom, label, element, cell, given, out var source);
                if (charge is null) {
                    unknown.Add($"{label} ({element})");
                    continue;
                }

                // A Nox may be fractional. Within 1e-6 it is rounded, so 3.0000001 is kept as 3
                // and 2.5 is refused.
                var whole = (int)System.Math.Round(charge.Value);
                if (System.Math.Abs(charge.Value - whole) > 1e-6) {
                    problem = $"The charge of site {label} ({element}) is "
                        + $"{charge.Value.ToString("+0.###;-0.###", CultureInfo.InvariantCulture)}: "
                        + "give a whole charge for the site.";
                    return null;
                }

                charges.Add(new IonicSiteCharge(
                    label, element, whole, positions, Occupancy(atom), source));
            }

            // Every site without a charge is named at once, not only the first.
            if (unknown.Count > 0) {
                problem = unknown.Count == 1
                    ? $"Give the charge of site {unknown[0]}: the inscription declares no ion or Nox."
                    : $"Give the charge of sites {string.Join(", ", unknown)}: the inscription declares no ion or Nox.";
                return null;
            }

            // Each term is (charge, positions, occupancy). A sum within ±0.001 of zero counts as
            // neutral.
            var balance = CrystallographyMethods.FormalChargeSum(
                charges.Select(a => ((double)a.Charge, (double)a.Positions, a.Occupancy)));
            if (System.Math.Abs(balance) > NeutralTolerance) {
                problem = $"The cell is not neutral: the charges add up to "
                    + $"{balance.ToString("+0.##;-0.##", CultureInfo.InvariantCulture)} per cell "
                    + $"({string.Join(", ", charges.Select(Describe))}). Check the ions of the sites.";
                return null;
            }

            // One entry per lattice site, in the order of the lattice.
            var siteCharges = new List<IonicSiteCharge>();
            // Neutrality was checked on the cell's atom positions. The returned entries take their
            // counts from the lattice.
            foreach (var site in lattice.Sites) {
                // The match by label and element comes first; the match by
                // element is the fallback.
                var match = charges.FirstOrDefault(a => a.Label == site.Label
                    && a.Element == site.Element)
                    ?? charges.FirstOrDefault(a => a.Element == site.Element);
                // A lattice site whose element no atom carried is refused here, even though the
                // cell was neutral.
                if (match is null) {
                    problem = $"Give the charge of site {(string.IsNullOrWhiteSpace(site.Label) ? site.Element : site.Label)} "
                        + $"({site.Element}): the inscription declares no ion or Nox.";
                    return null;
                }
                // The positions are counted on the lattice site.
                siteCharges.Add(match with { Positions = site.Positions.Count });
            }

            problem = null;
            return siteCharges;
        }

        /// <summary>
        /// The charge of the ion a type may declare, or null when there is none:
        /// an `Na1+`, an `O2-`.
        /// </summary>
        public static int? FromType(string? type) {
            var match = type is null ? Match.Empty : IonPattern.Match(type.Trim());
            if (!match.Success) {
                return null;
            }

            // No digits means a magnitude of 1: "O-" gives -1, "O2-" gives -2 and "Ti4+" gives +4.
            // "Fe" has no sign and gives null.
            var magnitude = match.Groups[1].Value.Length == 0 ? 1 : int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            return match.Groups[2].Value == "-" ? -magnitude : magnitude;
        }

        /// <summary>The charges a request lists, written for the record of a request.</summary>
        public static string Format(IEnumerable<KeyValuePair<string, int>> charges) =>
            string.Join(";", charges.Select(c => c.Key + "=" + c.Value.ToString("+0;-0;0", CultureInfo.InvariantCulture)));

        private static double? Resolve(
            ResultsAtom atom,
            string label,
            string element,
            ResultsCell cell,
            Dictionary<string, int> given,
            out string source) {
            // The dictionary ignores case, and a label entry wins over an element entry.
            if (given.TryGetValue(label, out var charge) || given.TryGetValue(element, out charge)) {
                source = Given;
                return charge;
            }

            // The Nox declared at the site is the charge used. An ion at the
            // same site says the same; one declaring a different Nox is
            // recorded as coming from the Nox.
            var declared = FromType(atom.Type);
            // Mixed sites are never used. The first valence that lists the label decides.
            var valence = cell.SiteValences?.FirstOrDefault(s => !s.IsMixedSite
                && s.Labels.Contains(label));
            // A Nox of zero or one that is not finite counts as undeclared, so the ion of the type
            // is used.
            if (valence is not null && double.IsFinite(valence.Nox) && valence.Nox != 0) {
                source = declared.HasValue && declared.Value == valence.Nox ? FromIon : FromNox;
                return valence.Nox;
            }

            // When the type declares no ion, this returns null and the caller reports the site.
            source = FromIon;
            return declared;
        }

        /// <summary>
        /// A missing or non-finite occupation counts as a full site.
        /// </summary>
        private static double Occupancy(ResultsAtom atom) =>
            atom.Occupation.HasValue && double.IsFinite(atom.Occupation.Value)
                ? atom.Occupation.Value
                : 1.0;

        private static string Describe(IonicSiteCharge a) {
            var text = $"{a.Label} {a.Charge.ToString("+0;-0;0", CultureInfo.InvariantCulture)} x {a.Positions}";
            return System.Math.Abs(a.Occupancy - 1.0) > 1e-9
                ? text + " x " + a.Occupancy.ToString("0.###", CultureInfo.InvariantCulture)
                : text;
        }

        private static bool TryParseOverrides(string text, out Dictionary<string, int> given, out string? problem) {
            // Keys ignore case. A later entry replaces an earlier one, so "O=-2;o=-1" leaves O at
            // -1.
            given = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            problem = null;
            if (string.IsNullOrWhiteSpace(text)) {
                return true;
            }

            // Empty entries are dropped, so a trailing ";" is accepted.
            foreach (var part in text.Split(';', System.StringSplitOptions.TrimEntries |
                                                System.StringSplitOptions.RemoveEmptyEntries)) {
                var match = OverridePattern.Match(part);
                if (!match.Success) {
                    problem = $"The charge '{part}' is not read: write the site and a whole charge, as Na=+1.";
                    return false;
                }

                given[match.Groups[1].Value] = int.Parse(match.Groups[2].Value, NumberStyles.AllowLeadingSign,
                                                         CultureInfo.InvariantCulture);
            }

            return true;
        }

        private static readonly Regex IonPattern = new(@"^[A-Za-z]+(\d*)([+-])$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// A site name starts with a letter and may go on with digits, '_' and '\''. The charge is
        /// whole and may carry a sign.
        /// </summary>
        private static readonly Regex OverridePattern = new(@"^\s*([A-Za-z][A-Za-z0-9_']*)\s*=\s*([+-]?\d+)\s*$",
            RegexOptions.CultureInvariant);
    }
}
