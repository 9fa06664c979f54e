using System;
using Pelrenia.Agent.Plotting;

namespace Pelrenia.Results
{
    /// <summary>
    /// Shared scale controls for spherical 3D plots.
    /// </summary>
    public static class Results3DScale
    {
        /// <summary>
        /// Angular sampling for range scan and surface.
        /// </summary>
        public const int ScaleResolution = 90;

        /// <summary>
        /// Relative buffer above scene maximum.
        /// </summary>
        public const double Inflation = 0.01;

        /// <summary>
        /// Scanned scene maximum, with small positive buffer.
        /// </summary>
        public static double MaxAbsCoordinate(
            Results3DData data,
            object? argument,
            bool negativeIsZero)
        {
            ArgumentNullException.ThrowIfNull(data);

            var function = data.GetSphericalFunctionWithArgument();
            var max = 0d;

            // Same layout as ProcessSphericalFunction at 2° steps, except that non-pole rows also
            // sample φ = 2π (2n+1 points).
            for (var i = 0; i <= ScaleResolution; i++)
            {
                var theta = System.Math.PI * i / ScaleResolution;
                var phiCount = i == 0 || i == ScaleResolution ?
                    1 :
                    ScaleResolution * 2 + 1;

                for (var j = 0; j < phiCount; j++)
                {
                    var phi = System.Math.PI * j / ScaleResolution;
                    var value = function(theta, phi, argument);
                    // Skipped because Math.Max would return NaN and spoil the whole maximum.
                    if (!double.IsFinite(value)) continue;
                    max = System.Math.Max(
                        max,
                        System.Math.Abs(negativeIsZero ? System.Math.Max(0, value) : value));
                }
            }

            // A function that is zero everywhere still yields 0.
            return max * (1 + Inflation);
        }

        /// <summary>
        /// Odd symmetric limits and linear step.
        /// </summary>
        public static (double End, double Step) SymmetricLimits(double maxAbs)
        {
            // A zero, negative or non-finite maximum falls back to 1, so the limits never collapse
            // to an empty range.
            if (!double.IsFinite(maxAbs) || maxAbs <= 0) maxAbs = 1;

            var ticks = NiceTicks.Compute(-maxAbs, maxAbs, maxCount: 5);
            return (ticks.End, ticks.Step);
        }

        /// <summary>
        /// Axis title: name plus unit when known.
        /// </summary>
        public static string AxisTitle(string axis, string? unit)
        {
            return unit is null ? axis : $"{axis} ({unit})";
        }
    }
}
