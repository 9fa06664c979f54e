using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BaseLibrary.Numbers;
using Pelrenia;
using Pelrenia.Crystallography;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.Crystallography;
using Pelrenia.Objects.Profiles;
using Pelrenia.Results;

namespace Pelrenia.Objects.Diffraction;

/// <summary>
/// A crystalline phase of an Experimental or Simulation: its Cell, Scale, preferred orientation, profile functions,
/// user reflections/peaks, internal standard and composition distribution. It computes its part of the pattern:
/// one <see cref="ReflectionXI"/> per reflection of the Cell and per ReflectionXI/PeakXI line.
/// </summary>
public class Phase : ObjectBase
{
    #region Define Parameters and Properties

    /// <summary>
    /// Entry 0 takes no parameter and entry 1 one string named label; Label reads that first
    /// parameter.
    /// </summary>
    private static readonly PropertyType[][] _parametersType = [null, [PropertyType.String]];
    private static readonly string[][] _parameterIdentifier = [null, ["label"]];
    private static readonly PropertyType[] _propertiesType = [PropertyType.Decimal];
    private static readonly string[] _propertyNames = ["Scale"];
    /// <summary>
    /// Property 0, the Scale, defaults to 1.0.
    /// </summary>
    private static readonly (int, object)[] _propertyDefault = [(0, 1.0)];

    protected override PropertyType[][] ParametersType => _parametersType;
    protected override string[][] ParametersIdentifier => _parameterIdentifier;
    protected override PropertyType[] PropertiesType => _propertiesType;
    protected override string[] PropertyNames => _propertyNames;
    protected override (int, object)[] PropertyDefault => _propertyDefault;
    /// <summary>
    /// The three children are Cell, InternalStandard and CompositionDistribution. The three lists
    /// count profiles, orientations and user reflections.
    /// </summary>
    protected override int TerminalLevel => 2;
    protected override int TotalChildren => 3;
    protected override int TotalChildrenList => 3;

    #endregion Define Parameters and Properties

    #region Object variables

    private readonly CarrierPhase carrierPha = new();
    private List<ProfileBase> profiles;
    private List<PreferredOrientationBase> orientations;
    private List<ReflectionXI> userReflections;
    /// <summary>
    /// Keys are the ReflectionHKL instances of the Cell's map, compared by reference, so each
    /// instance keeps one ReflectionXI and its state from pass to pass even when two instances hold
    /// equal values.
    /// </summary>
    private readonly Dictionary<ReflectionHKL, ReflectionXI> cellReflections = new(ReferenceEqualityComparer.Instance);
    private readonly List<ReflectionXI> reflections = new();
    private readonly CompositionSlices slices = new();
    private bool isCompositionSlice;
    private double scale;

    #endregion Object variables

    public Phase(ObjectFields fields) : base(fields) { }

    #region Uses variables

    public string Label => Parameters?.Count > 0 ? Parameters[0].ValueString : null;

    public Cell Cell { get => Children[0] as Cell; private set => Children[0] = value; }

    public InternalStandard InternalStandard { get => Children[1] as InternalStandard; private set => Children[1] = value; }

    public CompositionDistribution CompositionDistribution { get => Children[2] as CompositionDistribution; private set => Children[2] = value; }

    public Node ScaleNode => Properties[0].ValueDecimal;

    public IReadOnlyList<ProfileBase> Profiles => profiles;

    /// <summary>
    /// True for a Phase whose pattern is the sum of the slices of a valid CompositionDistribution.
    /// </summary>
    public bool IsCompositionPhase => !isCompositionSlice && CompositionDistribution is { IsValid: true };

    /// <summary>
    /// The Cell of the most weighted slice of a composition phase.
    /// </summary>
    public Cell CompositionHeaviestCell => IsCompositionPhase && slices.Count > 0 ? slices[slices.Heaviest].Cell : null;

    /// <summary>
    /// The memory of the profile shapes this phase retained in the last pass.
    /// </summary>
    public long ShapeEstimateBytes => carrierPha.LastShapeEstimateBytes;

    #endregion Uses variables

    #region Process object

    protected override bool ProcessChildren(ObjectFields field)
    {
        switch (field.ObjectClass.ToUpperInvariant())
        {
            case "CELL":
                CountChildren[0]++;
                // A second Cell in the same Phase raises error 1160 and is ignored. A Cell kept
                // from a previous pass is updated in place rather than replaced.
                if (CountChildren[0] > 1)
                    pools.ErrorsWrite(field.Line, 1160, field.ObjectClass, "");
                else if (Cell == null)
                    Cell = new Cell(field);
                else
                    Cell.Update(field);
                return true;
            case "INTERNALSTANDARD":
                CountChildren[1]++;
                if (CountChildren[1] > 1)
                    pools.ErrorsWrite(field.Line, 1160, field.ObjectClass, "");
                else if (InternalStandard == null)
                    InternalStandard = new InternalStandard(field);
                else
                    InternalStandard.Update(field);
                return true;
            case "COMPOSITIONDISTRIBUTION":
                CountChildren[2]++;
                if (CountChildren[2] > 1)
                    pools.ErrorsWrite(field.Line, 1160, field.ObjectClass, "");
                else if (CompositionDistribution == null)
                    CompositionDistribution = new CompositionDistribution(field);
                else
                    CompositionDistribution.Update(field);
                return true;
            case "REFLECTIONXI":
            case "PEAKXI":
                CountChildrenList[2]++;
                userReflections ??= [];
                // User lines are matched by position: the n-th ReflectionXI/PeakXI line updates
                // the n-th object, and only a surplus line creates one. Both keywords share one
                // counter and one list.
                if (userReflections.Count < CountChildrenList[2])
                    userReflections.Add(new ReflectionXI(new ReflectionXIUser(field), pools));
                else
                    userReflections[CountChildrenList[2] - 1].UpdateUser(field);
                return true;
            default:
                // Preferred orientation is tried before profiles; whatever neither recognises
                // returns false.
                if (PreferredOrientationBase.ProcessPOrientation(field, ref orientations, ref CountChildrenList[1]))
                    return true;
                return ProcessProfileMethods.ProfileConstruct(field, ref profiles, ref CountChildrenList[0], ProfileLevel.Phase);
        }
    }

    protected override void AssignChildrenList()
    {
        // The lists keep objects from earlier passes; anything beyond this pass's count is dropped
        // here, before the carrier and ChildrensList see the lists.
        if (profiles?.Count > CountChildrenList[0])
            profiles.RemoveRange(CountChildrenList[0], profiles.Count - CountChildrenList[0]);
        if (orientations?.Count > CountChildrenList[1])
            orientations.RemoveRange(CountChildrenList[1], orientations.Count - CountChildrenList[1]);
        if (userReflections?.Count > CountChildrenList[2])
            userReflections.RemoveRange(CountChildrenList[2], userReflections.Count - CountChildrenList[2]);
        // Only profiles and orientations go into ChildrensList; user reflections are kept apart.
        ChildrensList[0] = profiles?.Cast<ObjectBase>().ToList();
        ChildrensList[1] = orientations?.Cast<ObjectBase>().ToList();
        // The carrier takes the list only after the trim, so it never sees a profile removed in
        // this pass.
        carrierPha.SetProfileRef(profiles);
    }

    protected override void AllwaysAfterProcess()
    {
        // Slices are built before the base step and only for a composition phase; a slice never
        // builds its own slices.
        if (IsCompositionPhase)
            slices.Build(ObjectFields, CompositionDistribution.Slices, pools);
        base.AllwaysAfterProcess();
    }

    /// <summary>
    /// Marks this Phase as one slice of a composition phase: it never builds slices itself.
    /// </summary>
    public void MarkAsCompositionSlice()
    {
        // Both flags are needed: the Phase flag makes IsCompositionPhase false for a slice, which
        // stops it recursing into slices.
        isCompositionSlice = true;
        carrierPha.IsCompositionSlice = true;
    }

    #endregion Process object

    #region Calcule

    /// <summary>
    /// Evaluates the scale, the Cell (reflections and structure factors), the profiles and the preferred orientation,
    /// and pre-calculates every reflection.
    /// </summary>
    public void PreCalcule(CarrierExperimental carrierExp)
    {
        if (pools.IsCancel)
            return;

        base.PreCalcule(carrierExp.carrierCalc, null);
        // The scale is stored even for a composition phase, where GetMuTeoWeight still reads it.
        scale = pools.EvaluateNode(ScaleNode, carrierExp.carrierCalc);

        // A composition phase has no pattern of its own: its Cell, profiles and reflections are
        // skipped, and each slice brings them instead.
        if (IsCompositionPhase)
        {
            PreCalculeComposition(carrierExp);
            return;
        }

        // The Cell is pre-calculated first because FillCarrierPhase reads its lattice, and the
        // profiles and orientations below read lattice, Laue and axis choice from the carrier.
        Cell?.PreCalcule(carrierExp);
        if (pools.IsCancel)
            return;
        FillCarrierPhase();

        for (int i = 0; i < profiles?.Count; i++)
        {
            if (profiles[i] is INeedCellInfoPreCalcule cellInfo)
            {
                // Cell information goes in before both pre-calculations of the profile, so neither
                // sees the lattice of a previous pass.
                cellInfo.SetLatticeAndLaue(carrierPha.Lattice, carrierPha.Laue, carrierPha.AxisChoice);
                cellInfo.PreCalculeWithCellInfo(carrierExp.carrierCalc, null);
            }
            profiles[i].PreCalcule(carrierExp.carrierCalc, null);
        }
        InternalStandard?.PreCalcule(carrierExp.carrierCalc, null);
        for (int i = 0; i < orientations?.Count; i++)
        {
            // Spherical harmonics get their symmetry only when the Cell has a Laue class.
            if (orientations[i] is POSphericalHarmonic sh && Cell?.Laue is { } laue)
                sh.SetSymmetry(laue, carrierPha.Lattice, carrierPha.AxisChoice);
            orientations[i].PreCalcule(carrierExp.carrierCalc, null);
        }
        if (pools.IsCancel)
            return;

        // Reflections are rebuilt after the Cell pre-calculation, since the Cell's reflection map
        // can change between passes.
        UpdateReflections();
        for (int i = 0; i < reflections.Count; i++)
        {
            ReflectionXI reflection = reflections[i];
            // The order matters: the carrier reflection is prepared first because
            // PreferredOrientation reads its HKL and equivalents, and MultPO must be set before
            // PreCalcule applies the scale.
            reflection.ProcessCarrierRefBeforePreCalcule(carrierExp);
            reflection.MultPO = PreferredOrientation(reflection, carrierExp.carrierCalc);
            reflection.PreCalcule(carrierExp, carrierPha, scale);
            if (pools.IsCancel)
                return;
        }
    }

    /// <summary>
    /// Adds the pattern of this phase into <paramref name="yc"/>.
    /// </summary>
    public void CalculeYc(double[][] yc, CarrierExperimental carrierExp)
    {
        if (IsCompositionPhase)
        {
            CalculeYcComposition(yc, carrierExp);
            return;
        }
        for (int i = 0; i < reflections.Count; i++)
        {
            reflections[i].CalculeYc(in yc, carrierExp, carrierPha);
            if (pools.IsCancel)
                return;
        }
    }

    /// <summary>
    /// Adds only the white-radiation bands and the filter-edge step of the reflections into <paramref name="ys"/>.
    /// </summary>
    public void CalculeWhiteYc(double[][] ys, CarrierExperimental carrierExp)
    {
        if (IsCompositionPhase)
        {
            ReadOnlySpan<double> fractions = slices.Fractions;
            for (int k = 0; k < slices.Count; k++)
            {
                double fraction = fractions[k];
                // Zero and NaN fractions are skipped; each slice renders into its own cleared
                // buffer, which is added with its fraction. For example, fraction 0.25 and a
                // buffer value of 8 add 2.
                if (fraction == 0 || double.IsNaN(fraction))
                    continue;
                double[][] buffer = slices.ClearedBuffer(k, ys);
                CompositionDistribution.EnterSlice(k);
                // The finally makes sure the distribution leaves the slice even when the slice's
                // calculation throws.
                try
                {
                    slices[k].CalculeWhiteYc(buffer, carrierExp);
                }
                finally
                {
                    CompositionDistribution.ExitSlice();
                }
                for (int i = 0; i < ys.Length; i++)
                    for (int j = 0; j < ys[i].Length; j++)
                        ys[i][j] += fraction * buffer[i][j];
            }
            return;
        }
        for (int i = 0; i < reflections.Count; i++)
            reflections[i].CalculeWhiteYc(in ys, carrierExp, carrierPha);
    }

    /// <summary>
    /// The reflections of the Cell (kept in the order of the Cell) followed by the user ReflectionXI/PeakXI lines.
    /// </summary>
    private void UpdateReflections()
    {
        reflections.Clear();
        // With no map or a degenerate Cell, only user lines remain and the cached Cell reflections
        // are dropped.
        if (Cell?.Reflections is { } cellMap && !Cell.IsDegenerate)
        {
            var present = new HashSet<ReflectionHKL>(ReferenceEqualityComparer.Instance);
            foreach (var pair in cellMap)
            {
                // Null entries of the map produce no reflection.
                if (pair.Value == null)
                    continue;
                present.Add(pair.Value);
                // An existing ReflectionXI is reused for the same ReflectionHKL instance; a new
                // one is created only for an instance first seen in this pass.
                if (!cellReflections.TryGetValue(pair.Value, out ReflectionXI reflection))
                    cellReflections[pair.Value] = reflection = new ReflectionXI(pair.Value, pools);
                reflections.Add(reflection);
            }
            // ToList copies the stale keys first, because removing from the dictionary while
            // enumerating its keys would throw.
            foreach (ReflectionHKL gone in cellReflections.Keys.Where(k => !present.Contains(k)).ToList())
                cellReflections.Remove(gone);
        }
        else
            cellReflections.Clear();
        // User lines always follow the Cell reflections, so the index[3] of GetResultProfileXY
        // counts Cell reflections first.
        if (userReflections != null)
            reflections.AddRange(userReflections);
    }

    /// <summary>
    /// The lattice of the Cell into the phase carrier: parameters, metric tensors, Laue class, lattice system, axis
    /// choice and space group, and the linear absorption coefficient.
    /// </summary>
    private void FillCarrierPhase()
    {
        LatticeBase lattice = Cell?.Lattice;
        // Without a lattice the carrier keeps its values from the previous pass.
        if (lattice == null)
            return;
        double[] parameters = lattice.GetLatticeParameters();
        carrierPha.SetLatticeParameters(parameters);
        carrierPha.SetG(lattice.G);
        // The reciprocal metric is built from reciprocal lengths and angles in degrees; a cosine
        // of 0 gives 90.
        carrierPha.SetGS(CrystallographyMethods.Metric(lattice.AS, lattice.BS, lattice.CS,
            AngleFromCosine(lattice.CosAlphaS), AngleFromCosine(lattice.CosBetaS), AngleFromCosine(lattice.CosGammaS)));
        if (Cell.Laue is { } laue)
            carrierPha.SetLaue(SGMethods.GetLaueIndex(laue));
        // monoclinic by its unique axis, as the lattice-byte consumers read it: 10 b, 11 c, 12 a
        carrierPha.SetLattice((byte)(lattice is Monoclinic ? 10 + lattice.AxisChoice : SGMethods.GetLatticeEnum(lattice)));
        carrierPha.SetAxisChoice((byte)lattice.AxisChoice);
        // The cast is lossless for ITC numbers, which run from 1 to 230.
        carrierPha.SetSpaceGroupNumber((byte)Cell.SpaceGroup.ITCNumber);
        carrierPha.SetAbsortionCoefficient(CalculeMuTeo());
    }

    /// <summary>
    /// Acos returns radians in [0, π]; the result is in degrees, for example cos 0.5 gives 60. A
    /// cosine outside [-1, 1] gives NaN.
    /// </summary>
    private static double AngleFromCosine(double cos) => System.Math.Acos(cos) * 180 / System.Math.PI;

    /// <summary>
    /// The product of the preferred orientation corrections of a reflection (1 without preferred orientation). The
    /// cosines between each orientation direction and the equivalent reflections are given to the reflection first.
    /// </summary>
    private double PreferredOrientation(ReflectionXI reflection, CarrierToCalcule carrierCalc)
    {
        // 1 is the neutral factor for a phase without preferred orientation.
        if (orientations == null || orientations.Count == 0)
            return 1;
        CarrierReflection carrierRef = reflection.GetCarrierRef();
        if (carrierRef.HKL != null && carrierPha.G != null)
        {
            // Without the list of equivalent reflections, the reflection's own hkl stands as the
            // only one.
            IList<int[]> equivalents = carrierRef.AllHKL ?? [carrierRef.HKL];
            var directions = new List<(int[] HKL, double[] Angles, double[] Direction)>();
            for (int i = 0; i < orientations.Count; i++)
            {
                // Only March-Dollase orientations give a direction for the cosines.
                if (orientations[i] is not MarchDollase marchDollase)
                    continue;
                int[] uvw = marchDollase.Direction;
                double[] cosPhis = new double[equivalents.Count];
                for (int j = 0; j < cosPhis.Length; j++)
                    cosPhis[j] = CrystallographyMethods.CosPhiDirection(uvw, equivalents[j], carrierPha.G, carrierPha.GS);
                directions.Add((uvw, cosPhis, uvw.Select(u => (double)u).ToArray()));
            }
            reflection.SetCosPhi(directions);
        }
        double multPO = 1;
        // The corrections multiply; for example 0.8 and 1.25 give 1.0.
        for (int i = 0; i < orientations.Count; i++)
            multPO *= orientations[i].CalculeIntensity(carrierCalc, carrierPha, carrierRef);
        return multPO;
    }

    #endregion Calcule

    #region Composition distribution

    private void PreCalculeComposition(CarrierExperimental carrierExp)
    {
        CompositionDistribution distribution = CompositionDistribution;
        distribution.PreCalcule(carrierExp.carrierCalc, null);
        // When the weights can't be computed, the fractions of the previous pass are kept.
        if (!slices.ComputeWeights(distribution, carrierExp.carrierCalc))
            return;
        for (int k = 0; k < slices.Count; k++)
        {
            // A zero-weight slice is neither pre-calculated nor given a new volume.
            if (slices.Weights[k] == 0)
                continue;
            distribution.EnterSlice(k);
            try
            {
                slices[k].PreCalcule(carrierExp);
                // The volume is read between EnterSlice and ExitSlice, while the lattice reflects
                // this slice; it is NaN without a Cell.
                slices.SetVolume(k, slices[k].Cell?.GetVolume() ?? double.NaN);
            }
            finally
            {
                distribution.ExitSlice();
            }
            if (pools.IsCancel)
                return;
        }
        // Fractions need the volumes of every slice, so they are computed only after the loop; a
        // cancel returns before this.
        slices.ComputeFractions();
    }

    private void CalculeYcComposition(double[][] yc, CarrierExperimental carrierExp)
    {
        ReadOnlySpan<double> fractions = slices.Fractions;
        for (int k = 0; k < slices.Count; k++)
        {
            double fraction = fractions[k];
            if (fraction == 0 || double.IsNaN(fraction))
                continue;
            double[][] buffer = slices.ClearedBuffer(k, yc);
            CompositionDistribution.EnterSlice(k);
            try
            {
                slices[k].CalculeYc(buffer, carrierExp);
            }
            finally
            {
                CompositionDistribution.ExitSlice();
            }
            for (int i = 0; i < yc.Length; i++)
                for (int j = 0; j < yc[i].Length; j++)
                    yc[i][j] += fraction * buffer[i][j];
        }
    }

    /// <summary>
    /// Keeps the slices' patterns and the derivatives of the fractions for the analytic derivatives of the center,
    /// the width and the skew.
    /// </summary>
    public void CaptureCompositionSnapshot(CarrierExperimental carrierExp)
    {
        if (IsCompositionPhase)
            slices.CaptureSnapshot(CompositionDistribution, carrierExp.carrierCalc);
    }

    /// <summary>
    /// The variable key behind the center (0), the width (1) or the skew (2) of the composition, -1 when none.
    /// </summary>
    public int CompositionDirectVariableKey(int component) =>
        IsCompositionPhase ? CompositionDistribution.DirectVariableKey(component) : -1;

    /// <summary>
    /// Adds the derivative of the pattern by a center, width or skew variable: each slice's pattern times the
    /// derivative of its fraction. False when the variable is none of them or there's no snapshot.
    /// </summary>
    public bool TryAddCompositionDerivative(int varKey, double[][] result)
    {
        // The first of center, width and skew whose key matches is used.
        for (int component = 0; component < 3; component++)
            if (CompositionDirectVariableKey(component) == varKey)
                return slices.AddFractionDerivative(component, result);
        return false;
    }

    /// <summary>
    /// The nodes the amount of a composition phase depends on: the scale, the distribution and the lattice of the
    /// most weighted slice.
    /// </summary>
    public IEnumerable<Node> CompositionAmountRoots()
    {
        yield return ScaleNode;
        // A distribution without skew, for example, yields no null node.
        foreach (Node node in new[] { CompositionDistribution.CenterNode, CompositionDistribution.WidthNode, CompositionDistribution.SkewNode })
            if (node != null)
                yield return node;
        if (CompositionHeaviestCell?.Lattice is { } lattice)
            foreach (Node node in lattice.Parameters)
                yield return node;
    }

    /// <summary>
    /// The amount of a composition phase: the sum over the slices of amountOf(scale·fraction, density, volume).
    /// </summary>
    public double CompositionAmount(CarrierToCalcule carrierCalc, Func<double, double, double, double> amountOf)
    {
        double s = pools.EvaluateNode(ScaleNode, carrierCalc);
        double amount = 0;
        ReadOnlySpan<double> fractions = slices.Fractions;
        for (int k = 0; k < slices.Count; k++)
        {
            // Slices with a zero fraction or no Cell add nothing.
            if (fractions[k] == 0 || slices[k].Cell == null)
                continue;
            CompositionDistribution.EnterSlice(k);
            try
            {
                amount += amountOf(s * fractions[k], slices[k].Cell.CalculeDensity(), slices[k].Cell.GetVolume());
            }
            finally
            {
                CompositionDistribution.ExitSlice();
            }
        }
        return amount;
    }

    /// <summary>
    /// Evaluates again the lattices of the slices with the current variables (after an esd probe moved them).
    /// </summary>
    public void RestoreCompositionLattices()
    {
        for (int k = 0; k < slices.Count; k++)
        {
            if (slices[k].Cell?.Lattice is not { } lattice)
                continue;
            CompositionDistribution.EnterSlice(k);
            try
            {
                lattice.CalculeLatticeParameters();
            }
            finally
            {
                CompositionDistribution.ExitSlice();
            }
        }
    }

    #endregion Composition distribution

    #region Absorption and amount

    /// <summary>
    /// The linear absorption coefficient of the phase: mass attenuation times density (NaN without a Cell).
    /// </summary>
    public double CalculeMuTeo()
    {
        // A composition phase answers with its most weighted slice's Cell.
        Cell cell = IsCompositionPhase ? CompositionHeaviestCell : Cell;
        if (cell?.Lattice == null)
            return double.NaN;
        return cell.CalculeMassAttenuation() * cell.CalculeDensity();
    }

    /// <summary>
    /// The esd of <see cref="CalculeMuTeo"/> from the esd of the density.
    /// </summary>
    public double CalculeMuTeoEsd(CarrierExperimental carrierExp)
    {
        Cell cell = IsCompositionPhase ? CompositionHeaviestCell : Cell;
        if (cell?.Lattice == null)
            return double.NaN;
        return cell.CalculeMassAttenuation() * cell.CalculeDensityEsd(carrierExp.carrierCalc);
    }

    /// <summary>
    /// The weight of this phase in the sample absorption: its volume fraction, proportional to scale · V².
    /// </summary>
    public double GetMuTeoWeight()
    {
        Cell cell = IsCompositionPhase ? CompositionHeaviestCell : Cell;
        if (cell?.Lattice == null)
            return double.NaN;
        double volume = cell.GetVolume();
        // For example, scale 2 and V = 100 give 2 · 100² = 20000.
        return scale * volume * volume;
    }

    /// <summary>
    /// The mass of this phase in the sample in arbitrary units, scale · ρ · V² (Hill and Howard); NaN without a Cell.
    /// </summary>
    public double Amount()
    {
        if (IsCompositionPhase)
            return CompositionAmount(null, (s, rho, v) => s * rho * v * v);
        if (Cell?.Lattice == null)
            return double.NaN;
        double volume = Cell.GetVolume();
        // For example, scale 2, ρ = 3 and V = 100 give 2 · 3 · 100² = 60000.
        return scale * Cell.CalculeDensity() * volume * volume;
    }

    public bool NeedSampleMuTeo() => profiles?.Any(p => p != null && p.NeedSampleMuTeo) ?? false;

    public void RaiseSampleMuTeoUnavailableErrors()
    {
        for (int i = 0; i < profiles?.Count; i++)
            if (profiles[i] != null && profiles[i].NeedSampleMuTeo)
                profiles[i].RaiseSampleMuTeoUnavailableError();
    }

    /// <summary>
    /// True, with the variable key, when the Scale is one refinable variable written alone (yc is linear in it).
    /// </summary>
    public bool TryGetDirectScaleVar(ref int key)
    {
        // Only a Scale made of one fit variable qualifies; key is written only when the result is
        // true.
        if (ScaleNode is { IsJustAVariableDecimal: true } node
            && node.VariablesDependent is { Count: 1 } variables
            && variables[0] is { IsFit: true } variable)
        {
            key = variable.IndexPoolVar;
            return true;
        }
        return false;
    }

    #endregion Absorption and amount

    #region Delegation to the Cell

    public void RequestTransformAllUisoToUanis(int directiveLine) => Cell?.RequestTransformAllUisoToUanis(directiveLine);

    public void RequestTransformAllUanisToUiso(int directiveLine) => Cell?.RequestTransformAllUanisToUiso(directiveLine);

    public void CollectUanisPhysicalClampRewrites(List<(int, string)> edits, UanisIdentifierRegistry identifierRegistry = null, double lowerBound = 0.0005, double upperBound = 0.075)
        => Cell?.CollectUanisPhysicalClampRewrites(edits, identifierRegistry, lowerBound, upperBound);

    public void CollectRigidMemberRewrites(List<RigidMemberRewrite> rewrites, Func<int, int, double?> editedNumber = null)
        => Cell?.CollectRigidMemberRewrites(rewrites, editedNumber);

    public Queue<(string, short)> GetAtoms() => Cell?.GetAtoms();

    #endregion Delegation to the Cell

    #region Results

    /// <summary>
    /// The position and intensity ([x, I]) and the hkl of each reflection.
    /// </summary>
    public (double[][], int[][]) GetReflectionsData()
    {
        var data = new double[reflections.Count][];
        var millers = new int[reflections.Count][];
        for (int i = 0; i < reflections.Count; i++)
        {
            data[i] = [reflections[i].GetxPeak(), reflections[i].GetI()];
            // Lines without hkl get an empty array, so millers has no null entries.
            millers[i] = reflections[i].HKL ?? [];
        }
        return (data, millers);
    }

    /// <summary>
    /// The profile of one peak: index[3] is the reflection, index[4] the peak.
    /// </summary>
    public (ResultsProfile, ObservableCollection<ResultsProfile>) GetResultProfileXY(int[] index, CarrierExperimental carrierExp)
    {
        // An index outside the reflections yields (null, null).
        if (index[3] < 0 || index[3] >= reflections.Count)
            return (null, null);
        return reflections[index[3]].GetResultProfileXY(index, carrierExp, carrierPha);
    }

    /// <summary>
    /// Fills the results of the phase: label, scale, Z, Cell, profiles, preferred orientation, reflections, mass
    /// attenuation and internal standard.
    /// </summary>
    public void GetResults(ResultsPhase results, CarrierExperimental carrierExp)
    {
        // An unnamed phase keeps the label the results already hold.
        results.Label = Label ?? results.Label;
        GetterResultsObjectsMethods.GetResults(this, results, carrierExp.carrierCalc, carrierPha, null);
        results.Scale = GetterResultsObjectsMethods.GetNumberESD(ScaleNode, "G6", carrierExp.carrierCalc, carrierPha, null);
        // A NaN esd of the scale counts as 0 in the reflection results.
        double scaleEsd = double.IsNaN(results.Scale.ESD) ? 0 : results.Scale.ESD;
        Cell cell = IsCompositionPhase ? CompositionHeaviestCell : Cell;
        if (cell != null)
        {
            results.Z = cell.Z;
            results.Cell = new ResultsCell();
            cell.GetResults(results.Cell, carrierExp, carrierPha);
            results.MassAttenuationCoefficient = new NumberESD(cell.CalculeMassAttenuation(), "G6");
        }
        for (int i = 0; i < profiles?.Count; i++)
        {
            var profile = new ResultsObjectsGeneral();
            profiles[i].GetResults(profile, carrierExp, carrierPha, null);
            results.ProfilesObjects.Add(profile);
        }
        for (int i = 0; i < orientations?.Count; i++)
        {
            var orientation = new ResultsObjectsGeneral();
            GetterResultsObjectsMethods.GetResults(orientations[i], orientation, carrierExp.carrierCalc, carrierPha, null);
            results.POrientation.Add(orientation);
        }
        List<int[]> hkls = reflections.Select(r => r.HKL).Where(h => h != null).ToList();
        // Without a metric tensor the filter makes the loop empty, so 3D and chart data come only
        // with a lattice.
        foreach (object item in (profiles ?? []).Cast<object>().Concat(orientations ?? []).Where(_ => carrierPha.G != null))
        {
            if (item is ObjectsBase.I3DImage image)
                results.Data3D.AddRange(image.GetResults3DData(carrierExp.carrierCalc, carrierPha.G, carrierPha.GS, carrierPha.Lattice, carrierPha.AxisChoice, carrierPha.Laue) ?? []);
            if (item is ObjectsBase.IChartResults chart)
                results.DataChart.AddRange(chart.GetResultsChartData(carrierExp.carrierCalc, carrierPha.G, carrierPha.GS, carrierPha.Lattice, carrierPha.AxisChoice, carrierPha.Laue, hkls) ?? []);
        }
        results.Reflections = new List<ResultsReflection>(reflections.Count);
        for (int i = 0; i < reflections.Count; i++)
        {
            var reflection = new ResultsReflection();
            reflections[i].GetResults(in reflection, carrierExp, carrierPha, scale, scaleEsd);
            results.Reflections.Add(reflection);
        }
        if (IsCompositionPhase)
            results.CompositionDistribution = CompositionResults(carrierExp.carrierCalc);
        if (InternalStandard is { } standard)
        {
            results.IsInternalStandard = true;
            results.InternalStandardWeightPercent = standard.WeightPercent;
            results.InternalStandardCrystallinity = standard.Crystallinity;
        }
    }

    /// <summary>
    /// The composition distribution: shape, center, width, skew, the grid and, for each slice, its composition, its
    /// volume fraction (its weight in the profile), its mass fraction (weight · density) and its lattice.
    /// </summary>
    private ResultsCompositionDistribution CompositionResults(CarrierToCalcule carrierCalc)
    {
        CompositionDistribution distribution = CompositionDistribution;
        var results = new ResultsCompositionDistribution
        {
            Variable = distribution.VariableName,
            Shape = distribution.Shape switch { EnumeratorProperty.SkewGaussian => "SkewGaussian", EnumeratorProperty.Exponential => "Exponential", EnumeratorProperty.Box => "Box", EnumeratorProperty.Uniform => "Uniform", _ => "Gaussian" },
            Center = GetterResultsObjectsMethods.GetNumberESD(distribution.CenterNode, "G6", carrierCalc),
            Width = GetterResultsObjectsMethods.GetNumberESD(distribution.WidthNode, "G6", carrierCalc),
            Skew = GetterResultsObjectsMethods.GetNumberESD(distribution.SkewNode, "G6", carrierCalc),
            XMin = distribution.XMin,
            XMax = distribution.XMax,
        };
        // The mean is the weighted sum of the grid values; mass fractions are the weight times the
        // density.
        double mean = 0, massTotal = 0;
        for (int k = 0; k < slices.Count; k++)
        {
            distribution.EnterSlice(k);
            try
            {
                double density = slices[k].Cell?.CalculeDensity() ?? double.NaN;
                results.Slices.Add(new ResultsCompositionSlice { X = distribution.GridValue(k), VolumeFraction = slices.Weights[k], MassFraction = slices.Weights[k] * density, Lattice = slices[k].Cell?.Lattice?.GetLatticeParameters() });
            }
            finally
            {
                distribution.ExitSlice();
            }
            mean += slices.Weights[k] * distribution.GridValue(k);
            massTotal += results.Slices[k].MassFraction;
        }
        // Normalised by their sum: weights 0.6 and 0.4 with densities 2 and 3 give 1.2 and 1.2,
        // then 0.5 and 0.5.
        foreach (ResultsCompositionSlice slice in results.Slices)
            slice.MassFraction /= massTotal;
        results.MeanComposition = new NumberESD(mean, "G6");
        return results;
    }

    #endregion Results
}
