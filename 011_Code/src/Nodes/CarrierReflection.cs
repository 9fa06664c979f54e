using System.Collections.Generic;
using System.Globalization;

namespace Pelrenia
{
    /// <summary>
    /// Reflections
    /// </summary>
    public class CarrierReflection
    {
        /// <summary>
        /// Position of the peak carrier.
        /// </summary>
        public double xPeak = 0;
        public double IPeak = 0;
        public double d;
        /// <summary>
        /// PeakToString reads three entries, so a non-null HKL needs at least 3.
        /// </summary>
        public int[]? HKL = null;
        public int[][] AllHKL;
        public List<(int[] HKL, double[] Angles, double[] Direction)> AnglesDirection;
        /// <summary>
        /// Status whether value has been calculated
        /// </summary>
        public bool isCalculeNC = false;

        public string PeakToString()
        {
            // The position uses 6 significant digits in the invariant culture. For example, HKL
            // [1,1,0] and xPeak 28.44219 give "Reflection (1 1 0) at 28.4422".
            if (HKL != null)
                return string.Create(CultureInfo.InvariantCulture, $"Reflection ({HKL[0]} {HKL[1]} {HKL[2]}) at {xPeak:G6}");
            return string.Create(CultureInfo.InvariantCulture, $"Peak at {xPeak:G6}");
        }
    }
}
