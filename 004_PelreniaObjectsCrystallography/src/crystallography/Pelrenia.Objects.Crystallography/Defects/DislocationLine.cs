using System.Collections.Generic;

namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>A straight line defect at (X, Y) with signed edge and screw
/// Burgers components.</summary>
internal readonly record struct DislocationLine(double X, double Y, double EdgeB, double ScrewB);

/// <summary>
/// The linearised elastic fields of an array of line defects, summed linearly.
/// The line runs along z; EdgeB is its Burgers component along x, ScrewB along z.
/// </summary>
internal static class DislocationSuperposition
{
    public static DefectVector Displacement(IReadOnlyList<DislocationLine> lines, double x, double y,
        double poisson, double coreRadius)
    {
        var u = DefectVector.Zero;

        foreach (var line in lines)
        {
            // A zero component is skipped, so a line with both components zero adds nothing. An
            // empty list yields the zero vector.
            if (line.EdgeB != 0)
            {
                // Each field is evaluated relative to its own line's position and then added.
                u += DefectFields.Edge(x - line.X, y - line.Y, line.EdgeB, poisson, coreRadius);
            }

            if (line.ScrewB != 0)
            {
                u += DefectFields.Screw(x - line.X, y - line.Y, line.ScrewB);
            }
        }

        return u;
    }

    /// <summary>The superposition of the lines' relative dilatations.</summary>
    public static double Dilatation(IReadOnlyList<DislocationLine> lines, double x, double y,
        double poisson, double coreRadius)
    {
        double total = 0;

        foreach (var line in lines)
        {
            // Only the edge component enters the dilatation. The screw component never contributes
            // here.
            if (line.EdgeB != 0)
            {
                total += DefectFields.EdgeDilatation(x - line.X, y - line.Y, line.EdgeB, poisson, coreRadius);
            }
        }

        return total;
    }

    /// <summary>The superposition of the lines' rotation fields.</summary>
    public static double Rotation(IReadOnlyList<DislocationLine> lines, double x, double y, double coreRadius)
    {
        double total = 0;

        foreach (var line in lines)
        {
            // As with dilatation, only edge components add rotation.
            if (line.EdgeB != 0)
            {
                total += DefectFields.EdgeRotation(x - line.X, y - line.Y, line.EdgeB, coreRadius);
            }
        }

        return total;
    }
}
