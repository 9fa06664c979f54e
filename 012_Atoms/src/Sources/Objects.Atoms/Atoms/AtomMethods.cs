/*
 * Builds and refreshes a list of AtomBase objects from parsed fields, matches element and ion
 * names against XrayScattering.Infos, and turns fractional coordinates into exact special-position
 * values or fraction strings. AtomConstructor treats a one-based count as a cursor into the
 * caller's list: it reuses the entry under the cursor when its kind matches, and otherwise
 * replaces or appends. The coordinate helpers compare the absolute value with the shared
 * specialPosition table, take the first entry within tolerance, restore the sign and read fraction
 * text at the same index. Their tolerance comes from GetToleranceForPosition, which departs from
 * the default 1e-12 only for values near a third or a sixth.
 */
using BaseLibrary.Numbers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelrenia.Basic;
using Pelrenia.Objects;

namespace Pelrenia.Objects.Atoms
{
    using Math = System.Math;

    public static class AtomMethods
    {
        /// <summary>
        /// The four specialPosition values that have no finite decimal form;
        /// IsRepeatingDecimalPosition checks only these.
        /// </summary>
        static readonly double[] dizimaSpecialPosition = { 1.0 / 3, 2.0 / 3, 1.0 / 6, 5.0 / 6 };
        static readonly double[] specialPosition = { 0, 1.0 / 8, 1.0 / 4, 3.0 / 8, 1.0 / 2, 5.0 / 8, 3.0 / 4, 7.0 / 8, 1.0 / 6, 1.0 / 3, 2.0 / 3, 5.0 / 6 };
        /// <summary>
        /// Entry i in both sign tables is the text for specialPosition[i], so all three arrays must
        /// keep the same order and length. Both tables hold "0" at index 0, so a match on zero
        /// prints without a sign.
        /// </summary>
        static readonly string[] stringSpecialPositionPositive = { "0", "(1 / 8)", "(1 / 4)", "(3 / 8)", "(1 / 2)", "(5 / 8)", "(3 / 4)", "(7 / 8)", "(1 / 6)", "(1 / 3)", "(2 / 3)", "(5 / 6)" };
        static readonly string[] stringSpecialPositionNegative = { "0", "(-1 / 8)", "(-1 / 4)", "(-3 / 8)", "(-1 / 2)", "(-5 / 8)", "(-3 / 4)", "(-7 / 8)", "(-1 / 6)", "(-1 / 3)", "(-2 / 3)", "(-5 / 6)" };

        /// <summary>
        /// Its arrays are created once, and AtomConstructor passes this same tuple to every void
        /// atom.
        /// </summary>
        public static readonly (string, short, short, double[], double[], double) VoidScattering = ("VA", 0, 0, new double[5], new double[5], 0d);

        /// <summary>
        /// As extension methods, these also run on a null receiver, since the call does not
        /// dereference it.
        /// </summary>
        public static bool IsNull(this object value) => value is null;
        public static bool IsNotNull(this object value) => value is not null;

        /// <summary>
        /// These return the static arrays themselves, so writing into a returned array changes the
        /// tables that every method here reads.
        /// </summary>
        public static double[] GetDizimaSpecialPositions() => dizimaSpecialPosition;
        public static double[] GetSpecialPositions() => specialPosition;
        public static string[] GetStringSpecialPositionPositive() => stringSpecialPositionPositive;
        public static string[] GetStringSpecialPositionNegative() => stringSpecialPositionNegative;

        /// <summary>
        /// Returns false only for a field that is neither a site word, nor a void symbol, nor a
        /// resolvable ion, and in that case leaves count and atoms untouched. Otherwise count goes
        /// up by one and atoms[count - 1] holds this field's entry. Example: with atoms = [site,
        /// ion] and count = 0, a site field updates atoms[0], a resolvable ion field then updates
        /// atoms[1], and a third field appends a new atom at index 2.
        /// </summary>
        public static bool AtomConstructor(ObjectFields field, ref List<AtomBase> atoms, ref int count, WyckoffInfo[] wyckoffInfos, IWyckoffServices wyckoffServices)
        {
            if (AtomBase.IsSiteWord(field.ObjectClass) == true)
            {
                count++;
                // The null-coalescing assignment creates the list through the ref parameter, so
                // the caller receives it. An existing entry is reused only if it is also a site;
                // otherwise a new atom replaces it.
                if (count <= (atoms ?? (atoms = new List<AtomBase>())).Count && atoms[count - 1].IsSite)
                {
                    atoms[count - 1].Update(field);
                }
                else
                {
                    var atom = new AtomBase(field, wyckoffServices);
                    atom.SetWyckoffInfos(wyckoffInfos);
                    PlaceAt(atoms, count, atom);
                }
                return true;
            }

            var isVoid = Pelrenia.Basic.Atoms.IsVoidSymbol(field.ObjectClass);
            var info = VoidScattering;
            // On failure, info is left at default, so returning here keeps that empty tuple away
            // from SetScattering.
            if (!isVoid && !TryResolveIon(field.ObjectClass, out info))
                return false;

            count++;
            // Reuse also needs the stored entry's void flag to match, so switching a slot between
            // void and ion builds a new AtomBase instead of updating the old one.
            if (count <= (atoms ?? (atoms = new List<AtomBase>())).Count && !atoms[count - 1].IsSite && atoms[count - 1].IsVoid == isVoid)
            {
                atoms[count - 1].Update(field);
                atoms[count - 1].SetScattering(info);
            }
            else
            {
                var atom = new AtomBase(field, wyckoffServices);
                atom.SetScattering(info);
                atom.SetWyckoffInfos(wyckoffInfos);
                PlaceAt(atoms, count, atom);
            }
            return true;
        }

        /// <summary>
        /// Replaces the slot at count - 1 when it exists and appends otherwise. The cursor
        /// therefore matches the list index only while count never exceeds atoms.Count + 1.
        /// </summary>
        static void PlaceAt(List<AtomBase> atoms, int count, AtomBase atom)
        {
            if (count <= atoms.Count)
                atoms[count - 1] = atom;
            else
                atoms.Add(atom);
        }

        internal
        static
        bool
        TryResolveIon(string objectClass, out (string, short, short, double[], double[], double) info)
        {
            info = default;
            if (string.IsNullOrWhiteSpace(objectClass))
                return false;

            // Unlike TryCorrectAtomName, this upper-cases the text before CorrectNOXSignOrder and
            // then compares the result as returned, without upper-casing it again.
            var name = Pelrenia.Basic.Atoms.CorrectNOXSignOrder(objectClass.ToUpperInvariant(), true);
            if (string.IsNullOrWhiteSpace(name))
                return false;

            for (int i = 0; i < XrayScattering.Infos.Length; i++)
            {
                if (name == XrayScattering.Infos[i].Item1)
                {
                    info = XrayScattering.Infos[i];
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Strips the trailing run of digits, '+' and '-': "Fe3+" and "Fe+3" both give "Fe", and
        /// "O2-" gives "O". The scan stops at the first other character from the right, so "2+Fe"
        /// is unchanged, while a name made only of such characters, e.g. "2+", becomes the empty
        /// string. Null or blank input comes back as given.
        /// </summary>
        public static string GetNeutralElement(this string atomName)
        {
            if (string.IsNullOrWhiteSpace(atomName))
                return atomName;

            int end = atomName.Length;
            for (int i = atomName.Length - 1; i >= 0; i--)
            {
                if (atomName[i] == '+' || atomName[i] == '-')
                    end--;
                else if (char.IsDigit(atomName[i]))
                    end--;
                else
                    break;
            }

            if (end < atomName.Length)
                return atomName.Remove(end, atomName.Length - end);

            return atomName;
        }

        /// <summary>
        /// Tries three forms in order, each compared upper-cased: the name as given, the
        /// CorrectNOXSignOrder form, and that form with its charge stripped. A match on the first
        /// form returns the caller's own casing; a later match returns the transformed text. Blank
        /// input is returned unchanged, and null is returned when nothing matches.
        /// </summary>
        public
        static
        string
        TryCorrectAtomName(this string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return name;

            var found = false;
            for (int i = 0; i < XrayScattering.Infos.Length; i++)
            {
                if (XrayScattering.Infos[i].Item1 == name.ToUpperInvariant())
                {
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                // name is overwritten even when this step fails, so the next step strips the
                // normalised form. If normalisation yields null, GetNeutralElement passes it
                // through and CheckName rejects it.
                name = Pelrenia.Basic.Atoms.CorrectNOXSignOrder(name, true);
                found = CheckName(name);
            }

            if (!found)
            {
                name = GetNeutralElement(name);
                found = CheckName(name);
            }

            return found ? name : null;
        }

        private
        static
        bool
        CheckName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            for (int i = 0; i < XrayScattering.Infos.Length; i++)
            {
                if (XrayScattering.Infos[i].Item1 == name.ToUpperInvariant())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True only for a name that is in the table and contains no '+', '-' or digit, so "Fe3+"
        /// is rejected even when the table lists it.
        /// </summary>
        public
        static
        bool
        VerifyElementName(this string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;
            var found = false;
            for (int i = 0; i < XrayScattering.Infos.Length; i++)
            {
                if (XrayScattering.Infos[i].Item1 == name.ToUpperInvariant())
                {
                    found = true;
                    break;
                }
            }
            if (found && (name.Contains('-') || name.Contains('+') || name.Any(char.IsDigit)))
                found = false;
            return found;
        }

        /// <summary>
        /// Counts a match when the difference rounds to zero at 12 decimals, i.e. is below about
        /// 5e-13. So 0.333333333333333 becomes exactly 1.0 / 3, while 0.3333 is returned unchanged.
        /// </summary>
        public static double RoundSpecialPosition(double value)
        {
            var precision = 12;
            for (int i = 0; i < specialPosition.Length; i++)
            {
                if (Math.Round(Math.Abs(Math.Abs(value) - specialPosition[i]), precision) == 0)
                {
                    if (value < 0)
                        return -specialPosition[i];
                    return specialPosition[i];
                }
            }
            return value;
        }

        /// <summary>
        /// Takes the first entry strictly within tolerance in table order, not the nearest one.
        /// With tolerance 0.05, 0.16 is 0.035 from 1/8 and returns 0.125, even though 1/6 is
        /// closer. A tolerance of zero or less never matches.
        /// </summary>
        public static double RoundSpecialPosition(double value, double tolerance)
        {
            for (int i = 0; i < specialPosition.Length; i++)
            {
                if (Math.Abs(Math.Abs(value) - specialPosition[i]) < tolerance)
                {
                    if (value < 0)
                        return -specialPosition[i];
                    return specialPosition[i];
                }
            }
            return value;
        }

        public static string DoubleCloseToStringFraction(this double value, bool withoutParenteses)
        {
            // The fallback below runs only with tolerance 1e-12, because any value that changes
            // the tolerance lies within it of a third or a sixth and so matches in the loop.
            double tolerance = value.GetToleranceForPosition();
            var stringValue = String.Empty;
            for (int i = 0; i < specialPosition.Length; i++)
            {
                if (Math.Abs(Math.Abs(value) - specialPosition[i]) < tolerance)
                {
                    if (value < 0)
                    {
                        stringValue = stringSpecialPositionNegative[i];
                        break;
                    }
                    else
                    {
                        stringValue = stringSpecialPositionPositive[i];
                        break;
                    }
                }
            }

            if (String.IsNullOrEmpty(stringValue))
            {
                // The digit count of the G format is -log10 of the tolerance.
                string tol = (-Math.Log10(tolerance)).ToString(CultureInfo.InvariantCulture);
                return value.ToString("G" + tol, CultureInfo.InvariantCulture);
            }
            else
            {
                // Trimming turns "(-1 / 8)" into "-1 / 8"; "0" has no parentheses and stays as is.
                if (withoutParenteses)
                    stringValue = stringValue.TrimStart('(').TrimEnd(')');
            }

            return stringValue;
        }

        public static string StringToStringFraction(string value)
        {
            // With AllowThousands a comma is read as a group separator, so "0,5" parses as 5,
            // finds no match and is returned as given. Text that does not parse is also returned
            // unchanged.
            if (!double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double x))
                return value;

            double tolerance = x.GetToleranceForPosition();

            for (int i = 0; i < specialPosition.Length; i++)
            {
                if (Math.Abs(Math.Abs(x) - specialPosition[i]) < tolerance)
                {
                    if (x < 0)
                        return stringSpecialPositionNegative[i];
                    else
                        return stringSpecialPositionPositive[i];
                }
            }
            return value;
        }

        public static double StringDecimalToDoubleExatly(string value)
        {
            // AllowTrailingSign also accepts "0.5-", which snaps to exactly -0.5. Text that fails
            // to parse gives NaN rather than an exception.
            if (!double.TryParse(value, NumberStyles.Float | NumberStyles.AllowTrailingSign | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double result))
                return double.NaN;

            double tolerance = result.GetToleranceForPosition();
            for (int i = 0; i < specialPosition.Length; i++)
            {
                if (Math.Abs(Math.Abs(result) - specialPosition[i]) < tolerance)
                {
                    if (result < 0)
                        return -specialPosition[i];
                    else
                        return specialPosition[i];
                }
            }
            return result;
        }

        public static bool IsSpecialPosition(string value)
        {
            if (!double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double result))
                return false;

            double tolerance = result.GetToleranceForPosition();
            for (int i = 0; i < specialPosition.Length; i++)
            {
                if (Math.Abs(Math.Abs(result) - specialPosition[i]) < tolerance)
                    return true;
            }
            return false;
            
        }

        public static bool IsSpecialPosition(double value)
        {
            double tolerance = value.GetToleranceForPosition();
            for (int i = 0; i < specialPosition.Length; i++)
            {
                if (Math.Abs(Math.Abs(value) - specialPosition[i]) < tolerance)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The tolerance comes from the value's own digit count. If CountDecimal gives 4 for
        /// 0.3333, tol is 1e-4, and 0.3333 lies 3.3e-5 from 1/3, so it counts as repeating. Counts
        /// below 3 give a tolerance above 1e-3 and never count as repeating.
        /// </summary>
        public static bool IsRepeatingDecimalPosition(this double value)
        {
            double tol = GetToleranceFromDouble(value);
            if (tol > 1e-3)
                return false;
            for (int i = 0; i < dizimaSpecialPosition.Length; i++)
            {
                if (Math.Abs(Math.Abs(value) - dizimaSpecialPosition[i]) < tol)
                    return true;
            }
            return false;
        }

        public static double GetToleranceFromDouble(this double value)
        {
            int significant = BaseLibrary.Numbers.NumbersMethods.CountDecimal(value);
            return Math.Pow(10, -significant);
        }

        /// <summary>
        /// Values that are not near a third or a sixth get 1e-12. Values near one get the looser
        /// digit-based tolerance, floored at 1e-12.
        /// </summary>
        public static double GetToleranceForPosition(this double value)
        {
            if (!IsRepeatingDecimalPosition(value))
                return 1e-12;
            double tolerance = GetToleranceFromDouble(value);
            return (tolerance < 1e-12) ? 1e-12 : tolerance;
        }

        /// <summary>
        /// Fold a fractional coordinate into [0, 1).
        /// </summary>
        public static double BoundAtomPosition(this double x)
        {
            // -0.25 % 1 is -0.25, and the increment gives 0.75. -1 % 1 is -0, the increment gives
            // 1, and the next check folds that to 0, which is why that check is not an else
            // branch.
            if (x < 0)
            {
                x %= 1;
                x++;
            }
            // 2.5 becomes 0.5. A tiny negative such as -1e-17 becomes 1 after the increment and is
            // folded to 0 here. NaN passes through because both comparisons are false, and an
            // infinity becomes NaN through the remainder.
            if (x >= 1)
                x %= 1;
            return x;
        }

        /// <summary>
        /// bounded stored Uiso
        /// </summary>
        public static double BoundUiso(this double x)
        {
            // Clamps to [0, 1]. NaN is returned as is, because both comparisons are false.
            if (x < 0)
                x = 0;
            if (x > 1)
                x = 1;
            return x;
        }
    }
}
