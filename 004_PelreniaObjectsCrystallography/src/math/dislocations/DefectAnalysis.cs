using Pelrenia.Objects.Atoms;
using Pelrenia.Objects.Profiles;
using BaseLibrary.Collections;
using BaseLibrary.Math;

namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>Builds an FS/RH Burgers circuit through the atoms of a defect and reads its Burgers vector.</summary>
/// <remarks>
/// The circuit starts at the atom whose reference position is nearest a corner of the
/// measurement block, follows the lattice leg by leg, and is then closed by greedy steps
/// toward the start. The Burgers vector is the negated sum of the lattice steps taken.
/// </remarks>
internal static class BurgersCircuitBuilder
{
    /// <summary>How far the atom reached by a step may stand from the step's target, as a fraction of the step length.</summary>
    public const double MaxStepError = 0.3;

    /// <summary>Builds the circuit around the origin; see the overload with a centre.</summary>
    /// <param name="atoms">The atoms.</param>
    /// <param name="a">The lattice parameter.</param>
    /// <param name="halfSize">The measurement-block half-size c — the circuit starts at the corner (−(c−½)a, −(c−½)a) and each leg takes 2c−1 lattice steps.</param>
    /// <param name="problem">What went wrong, if the circuit cannot be built.</param>
    public static BurgersCircuit? Build(IReadOnlyList<DefectAtom> atoms, double a, int halfSize, out string? problem)
        => Build(atoms, a, halfSize, DefectVector.Zero, out problem);

    /// <summary>As <see cref="Build(IReadOnlyList{DefectAtom},double,int,out string)"/>, but with the circuit centred on <paramref name="center"/>. The legs run along +x, +y, −x and −y before the closing walk.</summary>
    /// <param name="center">The point the circuit's centre lands on.</param>
    public static BurgersCircuit? Build(IReadOnlyList<DefectAtom> atoms, double a, int halfSize, DefectVector center, out string? problem)
    {
        problem = null;
        // With halfSize < 1 the legs would take no steps, and Nearest needs at least one atom.
        if (atoms.Count == 0 || halfSize < 1)
        {
            problem = "The Burgers circuit needs a larger block.";
            return null;
        }
        // Each leg takes 2c − 1 steps of a, spanning 2p, so the square is centred on center. For
        // example, c = 2 and a = 4 give p = 6: the corner is at (−6, −6) and each leg is 12 long.
        double p = (halfSize - 0.5) * a;
        // The start is chosen by reference position, the ideal lattice site; every later step
        // follows the displaced positions.
        int start = Nearest(atoms, center + new DefectVector(-p, -p, 0), byReference: true);
        var reference = atoms[start].Reference;
        var steps = new List<BurgersStep> { new(start, atoms[start].Position, reference, DefectVector.Zero) };
        var total = new int[3];
        int current = start;
        int[][] legs = [[1, 0, 0], [0, 1, 0], [-1, 0, 0], [0, -1, 0]];
        foreach (var leg in legs)
        {
            for (int s = 0; s < halfSize * 2 - 1; s++)
            {
                if (!Step(atoms, a, leg, ref current, total, reference, steps, out problem)) return null;
            }
        }
        var target = atoms[start].Position;
        // The greedy closing walk is capped at 4c steps so it cannot loop forever. If it has not
        // returned by then, the build fails.
        int closing = 4 * halfSize;
        for (int s = 0; current != start && s < closing; s++)
        {
            var position = atoms[current].Position;
            int[] best = Directions[0];
            double bestDistance = double.PositiveInfinity;
            foreach (var direction in Directions)
            {
                double d = (position + a * Vector(direction)).DistanceTo(target);
                // The 1e-12 margin makes ties keep the earlier entry of Directions, so the choice
                // is deterministic.
                if (d < bestDistance - 1e-12) { best = direction; bestDistance = d; }
            }
            if (!Step(atoms, a, best, ref current, total, reference, steps, out problem)) return null;
        }
        if (current != start)
        {
            problem = "The Burgers circuit does not close; choose a larger block.";
            return null;
        }
        // Steps are counted in whole lattice units, and a closed circuit in a perfect crystal sums
        // to zero. The negated sum is the closure failure.
        var borgers = new DefectVector(-total[0] * a, -total[1] * a, -total[2] * a);
        return new BurgersCircuit(steps, borgers, new DefectVector(0, 0, 1), "FS/RH");
    }

    /// <summary>Builds the circuit from explicit step cycles around the origin: <paramref name="xCycle"/> repeated <paramref name="xCycles"/> times, <paramref name="yCycle"/> repeated <paramref name="yCycles"/> times, then both walked back in reverse, before a closing walk chosen from <paramref name="closingSteps"/>.</summary>
    public static BurgersCircuit? Build(IReadOnlyList<DefectAtom> atoms, IReadOnlyList<DefectVector> xCycle, int xCycles, IReadOnlyList<DefectVector> yCycle, int yCycles, IReadOnlyList<DefectVector> closingSteps, out string? problem)
        => Build(atoms, xCycle, xCycles, yCycle, yCycles, closingSteps, DefectVector.Zero, out problem);

    /// <param name="center">The point the circuit's centre lands on.</param>
    public static BurgersCircuit? Build(IReadOnlyList<DefectAtom> atoms, IReadOnlyList<DefectVector> xCycle, int xCycles, IReadOnlyList<DefectVector> yCycle, int yCycles, IReadOnlyList<DefectVector> closingSteps, DefectVector center, out string? problem)
    {
        problem = null;
        if (atoms.Count == 0 || xCycles < 1 || yCycles < 1 || xCycle.Count == 0 || yCycle.Count == 0)
        {
            problem = "The Burgers circuit needs a larger block.";
            return null;
        }
        var xSum = Sum(xCycle);
        var ySum = Sum(yCycle);
        // The start sits half the combined x and y excursion back from center, which centres the
        // traced parallelogram.
        int start = Nearest(atoms, center + -0.5 * (xCycles * xSum + yCycles * ySum), byReference: true);
        var reference = atoms[start].Reference;
        var steps = new List<BurgersStep> { new(start, atoms[start].Position, reference, DefectVector.Zero) };
        var walk = new List<DefectVector>();
        for (int k = 0; k < xCycles; k++) walk.AddRange(xCycle);
        for (int k = 0; k < yCycles; k++) walk.AddRange(yCycle);
        // The return legs repeat the cycles in reverse order with negated steps. Without a defect
        // the whole walk therefore sums to zero.
        for (int k = 0; k < xCycles; k++)
        {
            for (int s = xCycle.Count - 1; s >= 0; s--) walk.Add(-xCycle[s]);
        }
        for (int k = 0; k < yCycles; k++)
        {
            for (int s = yCycle.Count - 1; s >= 0; s--) walk.Add(-yCycle[s]);
        }
        var total = DefectVector.Zero;
        int current = start;
        foreach (var step in walk)
        {
            if (!Step(atoms, step, ref current, ref total, reference, steps, out problem)) return null;
        }
        var target = atoms[start].Position;
        for (int s = 0; current != start && s < walk.Count; s++)
        {
            var position = atoms[current].Position;
            // closingSteps must hold at least one step whenever the walk ends away from the start.
            var best = closingSteps[0];
            double bestDistance = double.PositiveInfinity;
            foreach (var candidate in closingSteps)
            {
                double d = (position + candidate).DistanceTo(target);
                if (d < bestDistance - 1e-12) { best = candidate; bestDistance = d; }
            }
            if (!Step(atoms, best, ref current, ref total, reference, steps, out problem)) return null;
        }
        if (current != start)
        {
            problem = "The Burgers circuit does not close; choose a larger block.";
            return null;
        }
        return new BurgersCircuit(steps, -total, new DefectVector(0, 0, 1), "FS/RH");
    }

    private static bool Step(IReadOnlyList<DefectAtom> atoms, DefectVector v, ref int current, ref DefectVector total, DefectVector startReference, List<BurgersStep> steps, out string? problem)
    {
        var position = atoms[current].Position + v;
        int next = Nearest(atoms, position, byReference: false);
        // The allowed miss scales with the step length. For example, a step of length 2.5 may land
        // at most 0.75 away.
        if (atoms[next].Position.DistanceTo(position) > MaxStepError * v.Length)
        {
            problem = "The Burgers circuit could not follow the lattice; choose a larger block.";
            return false;
        }
        total = total + v;
        // A step's reference is the start reference plus the ideal steps so far, not the reference
        // stored on the atom reached.
        steps.Add(new BurgersStep(next, atoms[next].Position, startReference + total, v));
        current = next;
        problem = null;
        return true;
    }

    private static DefectVector Sum(IReadOnlyList<DefectVector> vectors)
    {
        var sum = DefectVector.Zero;
        foreach (var v in vectors)
        {
            sum = sum + v;
        }
        return sum;
    }

    private static bool Step(IReadOnlyList<DefectAtom> atoms, double a, int[] direction, ref int current, int[] total, DefectVector startReference, List<BurgersStep> steps, out string? problem)
    {
        var step = a * Vector(direction);
        var target = atoms[current].Position + step;
        int next = Nearest(atoms, target, byReference: false);
        if (atoms[next].Position.DistanceTo(target) > MaxStepError * a)
        {
            problem = "The Burgers circuit could not follow the lattice; choose a larger block.";
            return false;
        }
        // Integer counts keep the sum exact; they are scaled by a only when a reference or the
        // Burgers vector is formed.
        for (int axis = 0; axis < 3; axis++) total[axis] += direction[axis];
        var reference = startReference + new DefectVector(total[0] * a, total[1] * a, total[2] * a);
        steps.Add(new BurgersStep(next, atoms[next].Position, reference, step));
        current = next;
        problem = null;
        return true;
    }

    private static DefectVector Vector(int[] d) => new(d[0], d[1], d[2]);

    /// <summary>
    /// This is a linear scan in which ties keep the lowest index. With no atoms it returns 0, so
    /// callers must reject an empty list first.
    /// </summary>
    private static int Nearest(IReadOnlyList<DefectAtom> atoms, DefectVector target, bool byReference)
    {
        int best = 0;
        double bestDistance = double.PositiveInfinity;
        for (int i = 0; i < atoms.Count; i++)
        {
            double d = (byReference ? atoms[i].Reference : atoms[i].Position).DistanceTo(target);
            if (d < bestDistance - 1e-12) { best = i; bestDistance = d; }
        }

        return best;
    }

    /// <summary>
    /// The order sets tie-breaking in the closing walk, and ±z lets that walk leave the plane.
    /// </summary>
    private static readonly int[][] Directions =
    [
        [1, 0, 0], [-1, 0, 0], [0, 1, 0], [0, -1, 0], [0, 0, 1], [0, 0, -1],
    ];
}
