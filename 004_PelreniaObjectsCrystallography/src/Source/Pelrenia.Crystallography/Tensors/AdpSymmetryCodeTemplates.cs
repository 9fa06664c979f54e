namespace Pelrenia.Crystallography;

using System;
using Pelrenia.Objects.Atoms;

/// <summary>
/// Hardcoded constraint templates for the 29 codes <see cref="AdpSiteSymmetryCode"/>
/// B1..B29. Each template is an ordered vector of 6 constraints, one per
/// ADP component <c>U[11], U[22], U[33], U[12], U[13], U[23]</c>.
/// </summary>
/// <remarks>
/// Template entries:
/// <list type="bullet">
///   <item><c>F</c> — the component is <b>free</b>.</item>
///   <item><c>Z</c> — the component is <b>fixed = 0</b>.</item>
///   <item><c>Eq(b)</c> — <c>X_a = X_b</c> (<c>num=1, den=1</c>).</item>
///   <item><c>Neg(b)</c> — <c>X_a = −X_b</c> (<c>num=−1, den=1</c>).</item>
///   <item><c>Half(b)</c> — <c>X_a = X_b/2</c> (<c>num=1, den=2</c>).</item>
///   <item><c>Twice(b)</c> — <c>X_a = 2 X_b</c> (<c>num=2, den=1</c>).</item>
/// </list>
/// </remarks>
public static class AdpSymmetryCodeTemplates
{
    /// <summary>
    /// Every Ref in the table below names a component that is F in the same row. BuildProjector
    /// gives a dependent a nonzero basis entry only through a free Ref, and BuildSignature rejects
    /// refs to non-free components.
    /// </summary>
    private static readonly Entry F = Entry.Free();
    private static readonly Entry Z = Entry.Zero();

    /// <summary>The constraint vector for each abbreviated code (B1..B29 at index 0..28).</summary>
    private static readonly Entry[][] Templates =
    {
        // B1.
        new Entry[] { F, Eq(0),     Eq(0), Z, Z, Z },
        // B2.
        new Entry[] { F, Eq(0),     F,     Z, Z, Z },
        // B3.
        new Entry[] { F, F,        Eq(0),  Z, Z, Z },
        // B4.
        new Entry[] { F, F,        Eq(1),  Z, Z, Z },
        // B5.
        new Entry[] { F, Eq(0),     Eq(0), F, Eq(3), Eq(3) },
        // B6.
        new Entry[] { F, Eq(0),     Eq(0), F, Neg(3), Neg(3) },
        // B7.
        new Entry[] { F, Eq(0),     Eq(0), F, Neg(3), Eq(3) },
        // B8.
        new Entry[] { F, Eq(0),     Eq(0), F, Eq(3), Neg(3) },
        // B9.
        new Entry[] { F, Eq(0),     F,     Half(0), Z, Z },
        // B10.
        new Entry[] { F, F,        F,     Z, Z, Z },
        // B11.
        new Entry[] { F, Eq(0),     F,     F, Z, Z },
        // B12.
        new Entry[] { F, F,        Eq(0),  Z, F, Z },
        // B13.
        new Entry[] { F, F,        Eq(1),  Z, Z, F },
        // B14.
        new Entry[] { F, F,        F,     Half(1), Z, Z },
        // B15.
        new Entry[] { F, F,        F,     Half(0), Z, Z },
        // B16.
        new Entry[] { F, F,        F,     F, Z, Z },
        // B17.
        new Entry[] { F, F,        F,     Z, F, Z },
        // B18.
        new Entry[] { F, F,        F,     Z, Z, F },
        // B19.
        new Entry[] { F, Eq(0),     F,     F, F, Neg(4) },
        // B20.
        new Entry[] { F, Eq(0),     F,     F, F, Eq(4) },
        // B21.
        new Entry[] { F, F,        Eq(0),  F, F, Neg(3) },
        // B22.
        new Entry[] { F, F,        Eq(0),  F, F, Eq(3) },
        // B23.
        new Entry[] { F, F,        Eq(1),  F, Neg(3), F },
        // B24.
        new Entry[] { F, F,        Eq(1),  F, Eq(3),  F },
        // B25.
        new Entry[] { F, F,        F,     Half(1), F, Twice(4) },
        // B26.
        new Entry[] { F, F,        F,     Half(0), Z, F },
        // B27.
        new Entry[] { F, F,        F,     Half(1), F, Z },
        // B28.
        new Entry[] { F, F,        F,     Half(0), F, Half(4) },
        // B29.
        new Entry[] { F, F,        F,     F, F, F },
    };

    /// <summary>
    /// Unset is 0, the default value, so a new Entry[6] starts all Unset. BuildSignature relies on
    /// this to find positions left unfilled.
    /// </summary>
    private enum Kind : byte { Unset = 0, Free = 1, Zero = 2, Linear = 3 }

    /// <summary>One constraint of the form <c>U[dependent] = (Num / Den) · U[Ref]</c>.</summary>
    private readonly struct Entry
    {
        public readonly Kind Kind;
        public readonly int Ref;
        public readonly int Num;
        public readonly int Den;

        private Entry(Kind kind, int @ref, int num, int den)
        {
            Kind = kind;
            Ref  = @ref;
            Num  = num;
            Den  = den;
        }

        /// <summary>
        /// Ref = −1 marks "no reference". Den is 1, so these entries never carry a zero
        /// denominator.
        /// </summary>
        public static Entry Free() => new(Kind.Free, -1, 0, 1);
        public static Entry Zero() => new(Kind.Zero, -1, 0, 1);
        public static Entry Linear(int @ref, int num = 1, int den = 1) =>
            new(Kind.Linear, @ref, num, den);
    }
    private static Entry Eq(int @ref)    => Entry.Linear(@ref, +1, 1);
    private static Entry Neg(int @ref)   => Entry.Linear(@ref, -1, 1);
    private static Entry Half(int @ref)  => Entry.Linear(@ref, +1, 2);
    private static Entry Twice(int @ref) => Entry.Linear(@ref, +2, 1);

    /// <summary>Number of codes carried by the family (29).</summary>
    public static int Count => Templates.Length;

    /// <summary>
    /// Takes a 1-based row number. Together with IndexOf and IsTabulated, this mapping holds only
    /// while B1..B29 have the values 1..29, in order.
    /// </summary>
    private static AdpSiteSymmetryCode CodeOf(int index1) => (AdpSiteSymmetryCode)(byte)index1;
    private static int                IndexOf(AdpSiteSymmetryCode code) => (int)code - 1;

    /// <summary>True when the code lies in the tabulated range.</summary>
    public static bool IsTabulated(AdpSiteSymmetryCode code) =>
        code >= AdpSiteSymmetryCode.B1 && code <= AdpSiteSymmetryCode.B29;

    /// <summary>
    /// Builds the parameter solution from the selected code. The output
    /// has the same shape as the one the constraint solver produces.
    /// </summary>
    internal static ConstraintSolution BuildSolution(AdpSiteSymmetryCode code)
    {
        // Rejects out-of-range codes before they are used as an array index.
        if (!IsTabulated(code))
            throw new System.ArgumentOutOfRangeException(nameof(code), code,
                                                        "Código ADP não tabelado (esperado B1..B29).");
        Entry[] entries = Templates[IndexOf(code)];
        var free = new System.Collections.Generic.List<int>(6);
        var deps = new System.Collections.Generic.List<ConstraintRelation>(6);
        for (int idx = 0; idx < 6; idx++)
        {
            switch (entries[idx].Kind)
            {
                case Kind.Free:
                    free.Add(idx);
                    break;
                case Kind.Zero:
                    // An empty term list is the convention for "fixed to zero", the same one
                    // BuildSignature reads back.
                    deps.Add(new ConstraintRelation(idx, System.Array.Empty<(int, double)>()));
                    break;
                case Kind.Linear:
                    // Turns the template fraction into a coefficient, e.g. Half gives 0.5 and Neg
                    // gives −1.
                    double coef = (double)entries[idx].Num / entries[idx].Den;
                    deps.Add(new ConstraintRelation(idx, new[] { (entries[idx].Ref, coef) }));
                    break;
            }
        }
        return new ConstraintSolution(
            TensorConstraintMath.AdpComponentNames,
            free,
            deps);
    }

    /// <summary>
    /// Builds the 6×6 projection matrix from the code through the explicit
    /// basis derived from the constraint template:
    /// <c>P = B (BᵀB)⁻¹ Bᵀ</c>, with one basis column per free component.
    /// </summary>
    internal static double[,] BuildProjector(AdpSiteSymmetryCode code)
    {
        if (!IsTabulated(code))
            throw new System.ArgumentOutOfRangeException(nameof(code), code,
                                                        "Código ADP não tabelado (esperado B1..B29).");

        Entry[] entries = Templates[IndexOf(code)];

        // Free-component index → basis vector x' component (in R^6).
        var freeIndices = new System.Collections.Generic.List<int>(6);
        // Every template has U11 free, so freeCount is always between 1 and 6.
        for (int idx = 0; idx < 6; idx++)
            if (entries[idx].Kind == Kind.Free)
                freeIndices.Add(idx);

        int freeCount = freeIndices.Count;

        // Build matrix B = [basis vectors in order of increasing full-index].
        var basis = new double[6, freeCount];
        // Column k holds 1 at free index j and the coefficient at each dependent tied to j. Zero
        // rows stay 0. For B1, the single column is (1,1,1,0,0,0).
        for (int k = 0; k < freeCount; k++)
        {
            int j = freeIndices[k];
            basis[j, k] = 1.0;

            for (int i = 0; i < 6; i++)
            {
                if (entries[i].Kind == Kind.Linear && entries[i].Ref == j)
                {
                    double coef = (double)entries[i].Num / entries[i].Den;
                    basis[i, k] = coef;
                }
            }
        }

        // Project P = B (BᵀB)⁻¹ Bᵀ.
        var ata = new double[freeCount, freeCount];
        for (int a = 0; a < freeCount; a++)
            for (int b = 0; b < freeCount; b++)
            {
                double sum = 0.0;
                for (int i = 0; i < 6; i++)
                    sum += basis[i, a] * basis[i, b];
                ata[a, b] = sum;
            }
        var inv = InvertSmall(ata, freeCount);

        // Orthogonal projector onto the span of B. For B1, BᵀB = 3, so P has 1/3 in the top-left
        // 3×3 block. For B29, P = I.
        var p = new double[6, 6];
        for (int i = 0; i < 6; i++)
            for (int j = 0; j < 6; j++)
            {
                double sum = 0.0;
                for (int a = 0; a < freeCount; a++)
                    for (int b = 0; b < freeCount; b++)
                        sum += basis[i, a] * inv[a, b] * basis[j, b];
                p[i, j] = sum;
            }
        return p;
    }

    /// <summary>
    /// Gauss–Jordan inversion with partial pivoting. n is at most 6.
    /// </summary>
    private static double[,] InvertSmall(double[,] m, int n)
    {
        var a = (double[,])m.Clone();
        var inv = new double[n, n];
        for (int i = 0; i < n; i++) inv[i, i] = 1.0;

        for (int i = 0; i < n; i++)
        {
            // Picks the row with the largest magnitude in column i to limit rounding error.
            int pivot = i; double pivotVal = System.Math.Abs(a[i, i]);
            for (int j = i + 1; j < n; j++)
                if (System.Math.Abs(a[j, i]) > pivotVal) { pivotVal = System.Math.Abs(a[j, i]); pivot = j; }
            if (pivot != i)
                for (int j = 0; j < n; j++)
                {
                    (a[i, j], a[pivot, j]) = (a[pivot, j], a[i, j]);
                    (inv[i, j], inv[pivot, j]) = (inv[pivot, j], inv[i, j]);
                }

            double d = a[i, i];
            if (System.Math.Abs(d) < 1e-12)
                throw new System.InvalidOperationException(
                    "BᵀB singular ao construir o projetor ADP (padrão tabelado mal-formado?).");
            // Normalises the pivot row, then clears column i from every other row, above and
            // below. This leaves inv holding m⁻¹.
            for (int j = 0; j < n; j++) { a[i, j] /= d; inv[i, j] /= d; }
            for (int k = 0; k < n; k++)
            {
                if (k == i) continue;
                double f = a[k, i];
                if (f == 0.0) continue;
                for (int j = 0; j < n; j++)
                {
                    a[k, j]   -= f * a[i, j];
                    inv[k, j] -= f * inv[i, j];
                }
            }
        }
        return inv;
    }

    /// <summary>
    /// Classifies a constraint solution against the hardcoded
    /// canonical table <see cref="Templates"/> and returns the
    /// corresponding code from the <see cref="AdpSiteSymmetryCode"/> family.
    /// Returns <see cref="AdpSiteSymmetryCode.None"/> when no template
    /// matches. Used to recover the code when the instance was built via
    /// <see cref="AdpConstraints.FromSiteSymmetryRotations"/>.
    /// </summary>
    public static AdpSiteSymmetryCode Classify(
        System.Collections.Generic.IReadOnlyList<int> freeComponents,
        System.Collections.Generic.IReadOnlyList<
            (int DependentComponent,
             System.Collections.Generic.IReadOnlyList<(int RefIndex, double Coef)> Terms)>
            dependentRelations)
    {
        ArgumentNullException.ThrowIfNull(freeComponents);
        ArgumentNullException.ThrowIfNull(dependentRelations);

        Entry[] signature = BuildSignature(freeComponents, dependentRelations, out bool wellFormed);
        if (!wellFormed) return AdpSiteSymmetryCode.None;

        // The first matching row in table order wins. Adding k + 1 turns the 0-based row into the
        // code.
        for (int k = 0; k < Templates.Length; k++)
        {
            if (SignaturesEqual(signature, Templates[k]))
                return CodeOf(k + 1);
        }
        return AdpSiteSymmetryCode.None;
    }

    /// <summary>
    /// Constructs the constraint vector from the solver structure.
    /// </summary>
    /// <remarks>
    /// Component indices follow the standard convention
    /// <c>0..5 = U[11], U[22], U[33], U[12], U[13], U[23]</c>.
    /// A dependent component must have no term (fixed to zero) or exactly one
    /// term referring to a free component, with a coefficient expressible as a
    /// small rational; otherwise the signature is not well formed.
    /// </remarks>
    private static Entry[] BuildSignature(
        System.Collections.Generic.IReadOnlyList<int> freeComponents,
        System.Collections.Generic.IReadOnlyList<
            (int DependentComponent,
             System.Collections.Generic.IReadOnlyList<(int RefIndex, double Coef)> Terms)>
            dependentRelations,
        out bool wellFormed)
    {
        wellFormed = true;
        var sig = new Entry[6];
        var isFree = new bool[6];
        // Free indices outside 0..5 are ignored.
        foreach (int idx in freeComponents)
        {
            if (idx >= 0 && idx < 6) isFree[idx] = true;
        }
        for (int i = 0; i < 6; i++)
        {
            if (isFree[i])
            {
                sig[i] = Entry.Free();
            }
        }
        foreach (var (dep, terms) in dependentRelations)
        {
            // A dependent that is out of range or also listed as free makes the signature invalid.
            // If the same dependent appears twice, the later relation overwrites the earlier one.
            if (dep < 0 || dep >= 6 || isFree[dep])
            {
                wellFormed = false;
                return sig;
            }
            if (terms.Count == 0)
            {
                sig[dep] = Entry.Zero();
                continue;
            }
            if (terms.Count != 1)
            {
                wellFormed = false;
                return sig;
            }
            var (refIdx, coef) = terms[0];
            // The reference must be a free component, so chains through other dependents are
            // rejected.
            if (refIdx < 0 || refIdx >= 6 || !isFree[refIdx])
            {
                wellFormed = false;
                return sig;
            }
            // Convert the coefficient to a reduced fraction with a small denominator.
            var ratio = ToRational(coef);
            // A zero denominator means no catalogue denominator fitted the coefficient.
            if (ratio.Den == 0)
            {
                wellFormed = false;
                return sig;
            }
            sig[dep] = Entry.Linear(refIdx, ratio.Num, ratio.Den);
        }
        // All 6 positions must be filled; a component that is neither free nor
        // dependent makes the signature not well formed.
        for (int i = 0; i < 6; i++)
        {
            if (sig[i].Kind == Kind.Unset) { wellFormed = false; break; }
        }
        return sig;
    }

    private static bool SignaturesEqual(Entry[] a, Entry[] b)
    {
        for (int i = 0; i < 6; i++)
        {
            if (a[i].Kind != b[i].Kind) return false;
            if (a[i].Kind == Kind.Linear)
            {
                if (a[i].Ref != b[i].Ref) return false;
                // Compares reduced fractions, so 2/4 matches 1/2.
                var ra = Reduce(a[i].Num, a[i].Den);
                var rb = Reduce(b[i].Num, b[i].Den);
                if (ra.Num != rb.Num || ra.Den != rb.Den) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Converts a real coefficient to a reduced rational <c>(num, den)</c> by
    /// trying a fixed catalogue of denominators. Returns <c>(0, 0)</c> when
    /// no denominator of the catalogue fits within tolerance.
    /// </summary>
    private static (int Num, int Den) ToRational(double v)
    {
        // Admitted denominator catalogue: {1, 2, 3, 4, 6, 8, 12, 24}; a
        // tolerance of 1e-7 absorbs numeric error from the solver.
        foreach (int den in new[] { 1, 2, 3, 4, 6, 8, 12, 24 })
        {
            double scaled = v * den;
            double rounded = System.Math.Round(scaled);
            if (System.Math.Abs(scaled - rounded) < 1e-7)
                return Reduce((int)rounded, den);
        }
        return (0, 0);
    }

    private static (int Num, int Den) Reduce(int num, int den)
    {
        // Moves the sign onto the numerator so equal fractions compare equal.
        if (den < 0) { num = -num; den = -den; }
        // A zero numerator reduces to 0/1, because Gcd(0, den) returns den.
        int g = Gcd(System.Math.Abs(num), den);
        if (g == 0) g = 1;
        return (num / g, den / g);
    }

    private static int Gcd(int a, int b)
    {
        while (b != 0) { int t = b; b = a % b; a = t; }
        // Returns 1 for Gcd(0, 0), so the division in Reduce never divides by zero.
        return a == 0 ? 1 : a;
    }
}
