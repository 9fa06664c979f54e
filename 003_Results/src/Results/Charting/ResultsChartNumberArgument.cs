/*
 * Describes one numeric chart argument: its label, optional unit, default value and optional
 * bounds. TryValidate turns a supplied value into a double through
 * Results3DData.TryArgumentToDouble, then checks it against the bounds. Both of its error messages
 * begin with Label. The out-of-range message reuses LimitText.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Pelrenia.Results
{
    public sealed class ResultsChartNumberArgument
    {
        public required string Label { get; init; }
        public string? Unit { get; init; }
        public double Default { get; init; }
        /// <summary>
        /// Infinite bounds mean no limit on that side, and LimitText then omits that side.
        /// </summary>
        public double Min { get; init; } = double.NegativeInfinity;
        public double Max { get; init; } = double.PositiveInfinity;
        public bool MinExclusive { get; init; } = false;
        public bool MaxExclusive { get; init; } = false;

        public string LimitText
        {
            get
            {
                var parts = new List<string>(2);
                if (!double.IsNegativeInfinity(Min)) parts.Add((MinExclusive ? "> " : ">= ") + Format(Min));
                if (!double.IsPositiveInfinity(Max)) parts.Add((MaxExclusive ? "< " : "<= ") + Format(Max));
                // Example: Min 0 exclusive and Max 1 give "must be > 0 and <= 1". With neither
                // bound it reads "must be a number".
                return parts.Count == 0 ? "must be a number" : "must be " + string.Join(" and ", parts);
            }
        }

        public bool TryValidate(object? value, out double x, out string? error)
        {
            // Null, NaN, infinite or unparsable input fails here.
            if (!Results3DData.TryArgumentToDouble(value, out x))
            {
                error = Label + " must be a number.";
                return false;
            }

            // Against an infinite bound the check always passes, because x is finite after
            // conversion.
            var lowerOk = MinExclusive ? x > Min : x >= Min;
            var upperOk = MaxExclusive ? x < Max : x <= Max;
            if (!lowerOk || !upperOk)
            {
                error = Label + " " + LimitText + ".";
                return false;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// G6 keeps six significant digits, so 0.1234567 prints as 0.123457.
        /// </summary>
        internal static string Format(double value) =>
            value.ToString("G6", CultureInfo.InvariantCulture);
    }
}
