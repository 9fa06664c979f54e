namespace Pelrenia.Crystallography;

using System;
using System.Linq;
using Pelrenia.Objects.Atoms;

/// <summary>
/// Projection matrix describing the parameter subspace of the ADP tensor
/// allowed by the local symmetry of a site.
/// </summary>
/// <remarks>
/// <para>
/// Two construction paths produce an instance:
/// </para>
/// <list type="bullet">
/// <item><see cref="FromSiteSymmetryRotations"/> — average of the
///   <c>(Q ⊗ Q)</c> representation under the listed rotations,
///   followed by the constraint solver.</item>
/// <item><see cref="FromSymmetryCode"/> — direct construction from a
///   tabulated abbreviated code (<c>B1..B29</c>).</item>
/// </list>
/// <para>
/// <b>Scope:</b> this type covers only the projector matrix and the
/// split into free and dependent components.
/// </para>
/// </remarks>
public sealed class AdpConstraints
{
  private readonly double[,] _projector;
  private readonly ConstraintSolution _solution;

  /// <summary>The 6 ADP component names: <c>U11, U22, U33, U12, U13, U23</c>.</summary>
  public static System.Collections.Generic.IReadOnlyList<string> ComponentNames
    => TensorConstraintMath.AdpComponentNames;

  /// <summary>
  /// The abbreviated symmetry-constraint code this matrix corresponds to.
  /// <see cref="AdpSiteSymmetryCode.None"/> when instances built via
  /// <see cref="FromSiteSymmetryRotations"/> match no tabulated code.
  /// </summary>
  public AdpSiteSymmetryCode Code { get; }

  /// <summary>
  /// Keeps both arrays as passed, without copying, so later changes to them by the caller show up
  /// in this instance.
  /// </summary>
  internal AdpConstraints(double[,] projector, ConstraintSolution solution,
                          AdpSiteSymmetryCode code = AdpSiteSymmetryCode.None)
  {
    this._projector = projector;
    this._solution  = solution;
    this.Code       = code;
  }

  /// <summary>Number of free (independent) parameters: 0..6.</summary>
  public int IndependentParameterCount => _solution.FreedomCount;

  /// <summary>Free indices into <c>U6 = (U11,U22,U33,U12,U13,U23)</c>.</summary>
  public System.Collections.Generic.IReadOnlyList<int> FreeComponents => _solution.FreeComponents;

  /// <summary>Human-readable relations (e.g. <c>"U22 = U11"</c>, <c>"U11 = 0"</c>).</summary>
  public System.Collections.Generic.IReadOnlyList<string> Relations => _solution.ToStringList();

  /// <summary>
  /// Explicit relations (for each dependent U, a list of <c>(refIdx, coef)</c>
  /// describing the linear combo of free refs). Consumers do not need to parse
  /// the strings of <see cref="Relations"/>.
  /// </summary>
  public System.Collections.Generic.IReadOnlyList<(int DependentComponent,
                                                    System.Collections.Generic.IReadOnlyList<(int RefIndex, double Coef)> Terms)>
    DependentRelations
  {
    get
    {
      // Builds a fresh list on every read, holding the same Terms lists the solution carries.
      var list = new System.Collections.Generic.List<(int, System.Collections.Generic.IReadOnlyList<(int RefIndex, double Coef)>)>(_solution.Relations.Count);
      foreach (ConstraintRelation r in _solution.Relations)
      {
        list.Add((r.DependentComponent, r.Terms));
      }
      return list;
    }
  }

  /// <summary>True if component <paramref name="component"/> is free (i.e., appears in <see cref="FreeComponents"/>).</summary>
  public bool IsFreeComponent(int component) => FreeComponents.Contains(component);

  /// <summary>
  /// Projector test: <c>U_projected = P · U_input</c>.
  /// <c>U6</c> must be in the standard convention:
  /// <c>(U11, U22, U33, U12, U13, U23)</c>.
  /// </summary>
  public double[] Symmetrize(double[] u6)
  {
    ArgumentNullException.ThrowIfNull(u6);
    if (u6.Length != 6)
      throw new System.ArgumentException("ADP vector must have 6 components.", nameof(u6));
    double[] result = new double[6];
    // Plain 6×6 matrix–vector product. Applying a projector twice gives the same result as once,
    // so a second call leaves the output unchanged.
    for (int i = 0; i < 6; i++)
    {
      double sum = 0.0;
      for (int j = 0; j < 6; j++)
        sum += _projector[i, j] * u6[j];
      result[i] = sum;
    }
    return result;
  }

  /// <summary>True if component <paramref name="component"/> is forced to zero.</summary>
  public bool IsZero(int component)
  {
    // A component is zero only when it is a "dependent => 0" entry.
    // We use a quick parse of Relations to check.
    foreach (var rel in _solution.ToStringList())
    {
      // Depends on the exact text ToStringList produces ("U12 = 0"). If that format changes, this
      // test returns false for every component.
      if (rel == $"{TensorConstraintMath.AdpComponentNames[component]} = 0")
        return true;
    }
    return false;
  }

  /// <summary>
  /// Builds an instance from a set of integer 3×3 rotation matrices that
  /// form the site-symmetry group. The projector is the average
  /// of the <c>(Qᵢ ⊗ Qᵢ)</c> transformations over all operators, and the
  /// constraint solver produces the relation list.
  /// </summary>
  /// <remarks>
  /// When <paramref name="rotations"/> is empty or contains only the
  /// identity, the result has 6 free components (zero constraints).
  /// </remarks>
  public static AdpConstraints FromSiteSymmetryRotations(System.Collections.Generic.IReadOnlyList<int[,]> rotations)
  {
    ArgumentNullException.ThrowIfNull(rotations);

    double[,] projectorSum = new double[6, 6];
    int count = 0;
    foreach (int[,] q in rotations)
    {
      double[,] t = TensorConstraintMath.BuildAdpTransform(q);
      for (int a = 0; a < 6; a++)
        for (int b = 0; b < 6; b++)
          projectorSum[a, b] += t[a, b];
      count++;
    }

    if (count == 0)
    {
      for (int i = 0; i < 6; i++)
        projectorSum[i, i] = 1.0;
      count = 1;
    }
    else
    {
      // Averaging the sum, e.g. identity plus one 2-fold gives (I + T)/2. This is a projector only
      // when the list is a closed group.
      for (int i = 0; i < 6; i++)
        for (int j = 0; j < 6; j++)
          projectorSum[i, j] /= count;
    }

    // M = P − I
    double[,] constraintMatrix = new double[6, 6];
    // A tensor U is invariant exactly when P·U = U, i.e. M·U = 0. The solver reads these rows as
    // the constraint equations.
    for (int i = 0; i < 6; i++)
      for (int j = 0; j < 6; j++)
        constraintMatrix[i, j] = projectorSum[i, j] - (i == j ? 1.0 : 0.0);

    var solution = TensorConstraintMath.SolveConstraints(constraintMatrix, TensorConstraintMath.AdpComponentNames);

    // Classify only recognises solutions shaped like a template row. Anything else leaves Code as
    // None while the projector and relations stay valid.
    AdpSiteSymmetryCode code = AdpSymmetryCodeTemplates.Classify(
      solution.FreeComponents, BuildDependentRelations(solution));

    return new AdpConstraints(projectorSum, solution, code);
  }

  /// <summary>
  /// Builds an instance directly from an abbreviated symmetry code
  /// (<c>B1..B29</c>), using the fixed template table of
  /// <see cref="AdpSymmetryCodeTemplates"/>.
  /// </summary>
  public static AdpConstraints FromSymmetryCode(AdpSiteSymmetryCode code)
  {
    // Throws ArgumentOutOfRangeException for None or any code outside B1..B29, before the
    // projector is built.
    ConstraintSolution solution = AdpSymmetryCodeTemplates.BuildSolution(code);
    double[,] projector = AdpSymmetryCodeTemplates.BuildProjector(code);
    return new AdpConstraints(projector, solution, code);
  }

  /// <summary>
  /// Puts the solver relations into the tuple shape Classify takes. It is needed here because no
  /// instance exists yet.
  /// </summary>
  private static System.Collections.Generic.IReadOnlyList<(int, System.Collections.Generic.IReadOnlyList<(int RefIndex, double Coef)>)>
    BuildDependentRelations(ConstraintSolution solution)
  {
    var list = new System.Collections.Generic.List<(int, System.Collections.Generic.IReadOnlyList<(int RefIndex, double Coef)>)>(solution.Relations.Count);
    foreach (ConstraintRelation r in solution.Relations)
    {
      list.Add((r.DependentComponent, r.Terms));
    }
    return list;
  }
}
