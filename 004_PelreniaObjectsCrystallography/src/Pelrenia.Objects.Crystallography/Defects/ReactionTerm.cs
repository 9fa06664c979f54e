namespace Pelrenia.Objects.Crystallography.Defects;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A term of a defect reaction: a coefficient and either a Kröger–Vink
/// species or a chemical formula.
/// </summary>
public sealed record ReactionTerm
{
    /// <summary>
    /// The Of factories set exactly one of Species and Formula. With both set, ToString and Charge
    /// use Species while Mass and the element list use Formula. With neither set, the term prints
    /// empty and counts for nothing.
    /// </summary>
    public ReactionTerm(Fraction Coefficient, KrogerVinkSpecies? Species, DefectFormula? Formula)
    {
        this.Coefficient = Coefficient;
        this.Species = Species;
        this.Formula = Formula;
    }

    /// <summary>
    /// The coefficient, which is usually one.
    /// </summary>
    public Fraction Coefficient { get; init; }

    /// <summary>
    /// The defect in the Kröger–Vink notation, or null for a chemical formula.
    /// </summary>
public KrogerVinkSpecies? Species { get; init; }

    /// <summary>
    /// The chemical formula, or null for a point defect in the crystal.
    /// </summary>
public DefectFormula? Formula { get; init; }

    public static ReactionTerm Of(Fraction coefficient, KrogerVinkSpecies species) =>
        new(coefficient, species, null);

    public static ReactionTerm Of(Fraction coefficient, DefectFormula formula) =>
        new(coefficient, null, formula);

    /// <summary>
    /// The term in ordinary text, with the coefficient and the defect in the Kröger–Vink
    /// notation or the formula, such as 2 Ca_i•, V_O•• or CO2(g).
    /// </summary>
public override string ToString()
    {
        var body = Species?.ToString() ?? Formula?.ToString() ?? string.Empty;
        // A coefficient of one is left out, so the text is "Ca_i•" but "2 Ca_i•".
        return Coefficient == Fraction.One
            ? body
            : $"{Coefficient} {body}";
    }
}

/// <summary>
/// A reaction of defects written on one line -- an intrinsic-defect
/// formation reaction of an ionic crystal, the solution of an impurity
/// or a reduction-oxidation reaction.
/// </summary>
public sealed class DefectReaction
{
/// <summary>
/// The host is never counted in the mass or charge balance. It only names the sites a defect may
/// sit on and fixes the site ratio, and with showHost it is printed.
/// </summary>
public DefectReaction(DefectFormula host, IReadOnlyList<ReactionTerm> left, IReadOnlyList<ReactionTerm> right, bool showHost = false)
    {
        Host = host;
        Left = left;
        Right = right;
        ShowHost = showHost;
    }

    /// <summary>
    /// The host lattice.
    /// </summary>
public DefectFormula Host { get; }

    /// <summary>
    /// The terms on the left-hand side of the reaction.
    /// </summary>
public IReadOnlyList<ReactionTerm> Left { get; }

    /// <summary>
    /// The terms on the right-hand side of the reaction.
    /// </summary>
public IReadOnlyList<ReactionTerm> Right { get; }

    /// <summary>
    /// Whether the host lattice is written besides the point defects.
    /// </summary>
public bool ShowHost { get; }

    /// <summary>
    /// The reaction in ordinary text, with the host lattice written out after the arrow only when it is <see cref="ShowHost"/>.
    /// </summary>
public override string ToString()
    {
        // An empty side reads "nil", as in the Schottky reaction of NaCl, "nil -> V_Na' + V_Cl•".
        static string side(IReadOnlyList<ReactionTerm> terms) =>
            terms.Count == 0
                ? "nil"
                : string.Join(" + ", terms);

        var right = side(Right);
        var host = ShowHost
            ? $"({Host}) "
            : string.Empty;
        return $"{side(Left)} -> {host}{right}";
    }

    /// <summary>
    /// Checks that the reaction is possible: the masses, the charges and the ratio of the sites balance.
    /// On failure, <paramref name="why"/> says what is off.
    /// </summary>
    /// <param name="why">Why the reaction is not possible, or null if it is.</param>
public bool Verify(out string? why)
    {
        // The checks run as mass, site names, site ratio, then charge, and only the first failure
        // is reported. A reaction off in both mass and charge reports only the mass.
        foreach (var element in Left.Concat(Right).SelectMany(Elements).Distinct())
        {
            // Vacancies, electrons and holes carry no element and drop out. A formula term counts
            // its atoms times the coefficient, so 2 CO2(g) gives 2 C and 4 O.
            var left = Mass(Left, element);
            var right = Mass(Right, element);
            if (left != right)
            {
                why = $"The mass of {element} is not conserved: {left} on the left and {right} on the right.";
                return false;
            }
        }

        foreach (var term in Left.Concat(Right))
        {
            // Only on-site atoms and vacancies name a site, and that site must be an element of
            // the host.
            var site = term.Species is { OccupiesSite: true } species
                ? species.Site
                : null;
            if (site is not null && Host.CountOf(site) == 0)
            {
                why = $"The site {site} is not a site of the host {Host}.";
                return false;
            }
        }

        Fraction? ratio = null;
        foreach (var (element, count) in Host.Elements)
        {
            // The net site change of each host element, divided by its count in the host, must be
            // the same for all elements. For an Al2O3 host, 2 V_Al''' + 3 V_O•• gives 2/2 = 3/3 =
            // 1. An element with no defect gives 0, so creating sites of one element alone fails.
            var delta = (Sites(Right, element) - Sites(Left, element)) / new Fraction(count, 1);
            if (ratio is null)
            {
                ratio = delta;
            }
            else if (ratio != delta)
            {
                why = $"The sites are not in the ratio of the host {Host}: " +
                      string.Join(", ", Host.Elements.Select(e => e.Element + " " +
                              FormatSigned(Sites(Right, e.Element) - Sites(Left, e.Element)))) + ".";
                return false;
            }
        }

        // The charge is right minus left, with each species weighted by its coefficient. For the
        // NaCl Schottky reaction this is −1 + 1 = 0.
        var charge = Charge(Right) - Charge(Left);
        if (!charge.IsZero)
        {
            why = "The effective charges do not cancel: they add up to " + FormatSigned(charge) + ".";
            return false;
        }

        why = null;
        return true;
    }

    /// <summary>
    /// A fraction with an explicit plus when it is positive, 
    /// so that the difference of the sites reads as a signed balance.
    /// </summary>
private static string FormatSigned(Fraction f) =>
        f.Numerator > 0
            ? "+" + f
            : f.ToString();

    /// <summary>
    /// The chemical elements of a term: the elements of a formula, or the element of a species.
    /// </summary>
    private static IEnumerable<string> Elements(ReactionTerm t) =>
        t.Formula?.Elements.Select(e => e.Element)
        ?? (t.Species?.Element is { } element
            ? new[] { element }
            : Array.Empty<string>());

    /// <summary>
    /// The number of the atoms of an element of one side of the reaction,
    /// with the coefficients of the terms.
    /// </summary>
private static Fraction Mass(IEnumerable<ReactionTerm> terms, string element)
    {
        var mass = Fraction.Zero;
        foreach (var t in terms)
        {
            if (t.Formula is { } formula)
            {
                mass += t.Coefficient*(Fraction)formula.CountOf(element);
            }
            else if (t.Species?.Element == element)
            {
                mass += t.Coefficient;
            }
        }

        return mass;
    }

    /// <summary>
    /// The coefficients of the point defects on a site of the lattice on one side of the reaction.
    /// </summary>
    private static Fraction Sites(IEnumerable<ReactionTerm> terms, string site)
    {
        var sites = Fraction.Zero;
        foreach (var t in terms)
        {
            if (t.Species is { OccupiesSite: true } species && species.Site == site)
            {
                sites += t.Coefficient;
            }
        }

        return sites;
    }

    /// <summary>
    /// The sum of the coefficients times the effective charges on one side of the reaction.
    /// </summary>
    private static Fraction Charge(IEnumerable<ReactionTerm> terms)
    {
        var charge = Fraction.Zero;
        foreach (var t in terms)
        {
            if (t.Species is { } species)
            {
                charge += t.Coefficient*(Fraction)species.EffectiveCharge;
            }
        }

        return charge;
    }
}
