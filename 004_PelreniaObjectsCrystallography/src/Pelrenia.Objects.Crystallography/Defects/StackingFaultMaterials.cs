namespace Pelrenia.Objects.Crystallography.Defects;

using System.Collections.Generic;

/// <summary>
/// The material constants of an elementary fcc metal that are needed for
/// the width of an extended dislocation: the lattice parameter, the shear
/// modulus, Poisson's ratio and the intrinsic stacking-fault energy.
/// </summary>
public sealed record StackingFaultMaterial
{
    /// <summary>
    /// Nothing is checked here. A Poisson's ratio of 1 or a zero stacking-fault energy gives a
    /// non-finite width.
    /// </summary>
    public StackingFaultMaterial(string Key, string Name, double A, double ShearModulus, double Poisson, double StackingFaultEnergy, string Source)
    {
        this.Key = Key;
        this.Name = Name;
        this.A = A;
        this.ShearModulus = ShearModulus;
        this.Poisson = Poisson;
        this.StackingFaultEnergy = StackingFaultEnergy;
        this.Source = Source;
    }

    /// <summary>
    /// The chemical symbol of the metal.
    /// </summary>
    public string Key { get; init; }

    /// <summary>
    /// The name of the metal.
    /// </summary>
    public string Name { get; init; }

    /// <summary>
    /// The lattice parameter a, in angstroms.
    /// </summary>
    public double A { get; init; }

    /// <summary>
    /// The shear modulus G, in gigapascals.
    /// </summary>
    public double ShearModulus { get; init; }

    /// <summary>
    /// Poisson's ratio.
    /// </summary>
    public double Poisson { get; init; }

    /// <summary>
    /// The intrinsic stacking-fault energy, in millijoules per square metre.
    /// </summary>
    public double StackingFaultEnergy { get; init; }

    /// <summary>
    /// From where the constants are taken.
    /// </summary>
    public string Source { get; init; }
}

/// <summary>
/// StackingFaultWidth takes G in GPa, the partial Burgers vector in Å, γ in mJ/m² and β in radians.
/// The factor 100 turns GPa·Å² per mJ/m² into Å, and 25.1327… is 8π. For copper with b = 1.476 Å,
/// the width is about 13.7 Å at β = 0 and 32.8 Å at β = π/2.
/// </summary>
public static class StackingFaultMaterials
{
    private const string Source = "Hull and Bacon, Introduction to Dislocations, 5th ed. (2011), ch. 5";

    /// <summary>
    /// The separation of the two partial dislocations of an extended
    /// dislocation, in angstroms for a partial Burgers vector in angstroms.
    /// </summary>
    internal static double StackingFaultWidth(double shearModulus, double partialBurgers, double poisson, double stackingFaultEnergy, double beta) =>
        100d*shearModulus*partialBurgers*partialBurgers/(25.132741228718345d*stackingFaultEnergy)*(2d-poisson)/(1d-poisson)*(1d-2d*poisson*System.Math.Cos(2d*beta)/(2d-poisson));

    /// <summary>
    /// The metals the fcc stacking-fault width of an extended dislocation
    /// can be computed for.
    /// </summary>
public static IReadOnlyList<StackingFaultMaterial> All { get; } =
    [
new StackingFaultMaterial(
            "Cu",
            "Copper",
            3.615,
            48d,
            0.34,
            45d,
            Source),
new StackingFaultMaterial(
            "Al",
            "Aluminium",
            4.05,
            26d,
            0.35,
            166d,
            Source),
new StackingFaultMaterial(
            "Ag",
            "Silver",
            4.086,
            30d,
            0.37,
            16d,
            Source),
new StackingFaultMaterial(
            "Ni",
            "Nickel",
            3.524,
            76d,
            0.31,
            125d,
            Source)
    ];
}
