namespace Pelrenia.Objects.Diffraction;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BaseLibrary.Math;
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects;
using Pelrenia.Objects.Atoms;
using Pelrenia.Objects.Crystallography;
using static Pelrenia.ProcessCodeBasic.ProcessTextServices;

/// <summary>
/// A composition distribution: spreads a phase over a grid of compositions x between xmin and xmax, weighting
/// the structure at each slice of the grid by a bell in x (Gaussian, skew Gaussian, exponential or box) whose
/// center, width and skew are math parameters.
/// </summary>
/// <remarks>
/// The first parameter names an explicit variable, a plain number declared before the Phase, as xC = 0.5. The
/// composition of each slice is written into that variable before the slice's structure is evaluated, and the
/// variables that depend on it are recalculated. Names the engine reserves (x, xPeak, fwhm, ...) are rejected.
/// </remarks>
public sealed class CompositionDistribution : ObjectBase
{
    #region Static

    /// <summary>
    /// Parameters of CompositionDistribution. They indicate the type of data and the string identifiers allowed
    /// for each one.
    /// </summary>
    private static readonly PropertyType[][] _parametersType = new PropertyType[][]
    {
        null, [PropertyType.Decimal], [PropertyType.Decimal, PropertyType.Decimal], [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal],
        [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal],
        [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Integer],
        [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Integer, PropertyType.Decimal],
        new PropertyType[] { PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Integer, PropertyType.Decimal, PropertyType.Decimal },
    };

    /// <summary>
    /// Row n holds the names for n parameters; the last row names all seven, and error messages
    /// index into it by parameter position.
    /// </summary>
    private static readonly string[][] _parameterIdentifier = new string[][]
    {
        null, ["variable"], ["variable", "center"], ["variable", "center", "width"], ["variable", "center", "width", "skew"],
        ["variable", "center", "width", "skew", "slices"], ["variable", "center", "width", "skew", "slices", "xmin"],
        new string[] { "variable", "center", "width", "skew", "slices", "xmin", "xmax" },
    };

    /// <summary>
    /// Eight empty rows, one per parameter count, so the table lines up with the type rows; missing
    /// values fall back to the Default constants below.
    /// </summary>
    private static readonly (int index, object value)[][] _parameterDefault = new (int, object)[8][];

    /// <summary>
    /// Eight empty rows, matching the type table: no parameter has a declared minimum.
    /// </summary>
    private static readonly (int index, object value, bool canExistingVariable)[][] _parameterMin = new (int, object, bool)[8][];

    private static readonly PropertyType[] _propertiesType = new PropertyType[]
    {
        PropertyType.Enumerator,
    };

    private static readonly string[] _propertyNames = new string[]
    {
        "CompositionShape",
    };

    private static readonly (int index, object value)[] _propertyDefault = new (int, object)[]
    {
        (0, EnumeratorProperty.GaussianDistribution),
    };

    private static readonly EnumeratorProperty[] enumShape = new EnumeratorProperty[]
    {
        EnumeratorProperty.GaussianDistribution, EnumeratorProperty.SkewGaussianDistribution,
        EnumeratorProperty.ExponentialDistribution, EnumeratorProperty.UniformDistribution, EnumeratorProperty.BoxDistribution,
    };

    private static readonly (int index, object value)[] _propertyPossibilities = new (int, object)[]
    {
        (0, enumShape),
    };

    #endregion

    /// <summary>
    /// The defaults for the center, the width and the skew when their parameters are missing, and for the
    /// grid's limits and number of slices.
    /// </summary>
    public const double DefaultCenter = 0.5;
    public const double DefaultWidth = 0.15;
    public const double DefaultSkew = 0.0;
    public const double DefaultXMin = 0.0;
    public const double DefaultXMax = 1.0;
    /// <summary>
    /// With the default limits, 21 slices give a grid step of (1 − 0) / 20 = 0.05: x = 0, 0.05, …,
    /// 1.
    /// </summary>
    public const int DefaultSlices = 21;

    // The names the engine reserves: an expression with one of them would read the engine value rather than
    // the composition of the slice, so they can't name the variable that depends on x.
    private static readonly string[] reservedAliases = new string[] { "position", "positions", "X", "x", "Width", "width", "height", "X0", "x0", "XW", "xw", "h", "w", "h0", "xmin", "xMin", "xmax", "xMax", "shape", "slices", "center", "center0", "Xp", "xp", "XpeakВ", "Xpeakw", "fwhm", "FWHM", "Фpeak", "Xpeak" };

    #region Globals Properties

    protected override PropertyType[][] ParametersType => _parametersType;
    protected override string[][] ParametersIdentifier => _parameterIdentifier;
    protected override (int, object)[][] ParameterDefault => _parameterDefault;
    protected override (int, object, bool)[][] ParameterMin => _parameterMin;
    protected override PropertyType[] PropertiesType => _propertiesType;
    protected override string[] PropertyNames => _propertyNames;
    protected override (int, object)[] PropertyDefault => _propertyDefault;
    protected override (int, object)[] PropertyPossibilities => _propertyPossibilities;

    /// <summary>
    /// The limits of the composition grid, evaluated at verification; NaN until the verification succeeds.
    /// </summary>
    public double XMin { get; private set; } = double.NaN;
    public double XMax { get; private set; } = double.NaN;

    #endregion

    #region Constructor

    public CompositionDistribution(ObjectFields fields) : base(fields)
    {
    }

    #endregion

    #region Properties

    /// <summary>
    /// The shape of the composition weights.
    /// </summary>
    public EnumeratorProperty Shape => Properties == null || Properties.Length == 0
        || Properties[0].IsNull || Properties[0].ValueEnumerator == EnumeratorProperty.None
        ? EnumeratorProperty.GaussianDistribution
        : Properties[0].ValueEnumerator;

    /// <summary>
    /// The name of the phase's variable that depends on x, if it has a parameter at all.
    /// </summary>
    public string VariableName => this.ObjectFields.Parameters is List<(NodeType, string, int)> fields
        && fields.Count > 0 && fields[0].Item1 == NodeType.Variable ? fields[0].Item2 : null;

    /// <summary>
    /// Whether a parameter is the name of the phase's variable that depends on x: it's then a plain number that
    /// takes the composition of each slice and doesn't belong to the fit.
    /// </summary>
    public bool IsVariableParameter(PropertyBase property) => Parameters != null && Parameters.Count > 0
        && ReferenceEquals(Parameters[0], property);

    /// <summary>
    /// The explicit variable that depends on the composition, set in each slice's build by slices.
    /// </summary>
    public Variable SliceVariable { get; private set; }

    /// <summary>
    /// The number of compositions of the grid.
    /// </summary>
    public int Slices { get; private set; }

    /// <summary>
    /// The nodes of the center, the width and the skew, null when the parameter is missing.
    /// </summary>
    public Node CenterNode => ParameterNode(1);
    public Node WidthNode => ParameterNode(2);
    public Node SkewNode => ParameterNode(3);

    /// <summary>
    /// Parameter 0 is the variable's name and is never read as a number; 1, 2 and 3 are the center,
    /// the width and the skew.
    /// </summary>
    private Node ParameterNode(int i) =>
        Parameters != null && Parameters.Count > i && !Parameters[i].IsNull ? Parameters[i].ValueDecimal : null;

    /// <summary>
    /// Whether the profile has everything it needs to weight anything: the direct variable that depends on the
    /// composition, a grid of at least two compositions and an xmax above xmin.
    /// </summary>
    public bool IsValid => SliceVariable is not null && Slices >= 2 && XMax > XMin;

    /// <summary>
    /// The pool index of the variable behind the center (0), the width (1) or the skew (2) when that parameter is
    /// a single refinable variable, as "@xC", or -1 when it's not.
    /// </summary>
    public int DirectVariableKey(int which)
    {
        // The selector is shifted by one from the parameter positions; any other value gives null
        // and so -1.
        var node = which switch { 0 => CenterNode, 1 => WidthNode, 2 => SkewNode, _ => null };
        // A constant, an expression, or a variable that isn't refined all give -1; only a lone fit
        // variable returns its pool index.
        return node is { IsJustAVariableDecimal: true }
            && node.VariablesDependent is { Count: 1 } variables
            && variables[0] is { IsFit: true } variable
            ? variable.IndexPoolVar : -1;
    }

    /// <summary>
    /// The composition of the slice k in the grid.
    /// </summary>
    public double GridValue(int k) => CompositionWeights.GridValue(k, Slices, XMin, XMax);

    /// <summary>
    /// Pushes the composition of a slice over the variable that depends on x and recalculates the variables that
    /// depend on it, before evaluating the structure of the slice.
    /// </summary>
    public void EnterSlice(int k)
    {
        // SliceVariable is null before a successful verification or after RefreshSliceVariable
        // rejects the variable, so callers must check IsValid first.
        var variable = SliceVariable
            ?? throw new System.InvalidOperationException("CompositionDistribution without a valid variable");
        // Pushed rather than assigned, so that ExitSlice can pop it; each EnterSlice needs a
        // matching ExitSlice.
        variable.PushSliceValue(GridValue(k));
        // Without this, the variables built on the slice variable keep the values of the previous
        // slice.
        pools.CalculeAllVariablesThatDependOf(variable.IndexPoolVar);
    }

    /// <summary>
    /// Pops the value pushed over the variable, and recalculates the variables that depend on it.
    /// </summary>
    public void ExitSlice()
    {
        var variable = SliceVariable;
        // Does nothing when no slice is entered, so an extra call or a call after a failed
        // verification has no effect.
        if (variable is not { IsInSlice: true }) return;
        variable.PopSliceValue();
        // Recalculated after the pop, so the dependents go back to the declared value before the
        // next slice or the mother is evaluated.
        pools.CalculeAllVariablesThatDependOf(variable.IndexPoolVar);
    }

    /// <summary>
    /// Computes the profile's weights of the slices over the grid with the current variables, and reports an
    /// error on the nodes involved when they can't be computed.
    /// </summary>
    public bool TryComputeWeights(CarrierToCalcule carrierCalc, Span<double> weights,
        Span<double> dCenter, Span<double> dWidth, Span<double> dSkew)
    {
        // Each missing parameter takes its default: center 0.5, width 0.15, skew 0.
        double center = CenterNode is { } c ? pools.EvaluateNode(c, carrierCalc) : DefaultCenter;
        double width = WidthNode is { } w ? pools.EvaluateNode(w, carrierCalc) : DefaultWidth;
        double skew = SkewNode is { } s ? pools.EvaluateNode(s, carrierCalc) : DefaultSkew;
        // The derivative spans may be empty; the weights alone are computed then.
        if (CompositionWeights.TryCompute(Shape, center, width, skew, Slices, XMin, XMax,
            weights, dCenter, dWidth, dSkew))
            return true;

        // A width of zero or less blames the width node alone; otherwise the center, the width and the skew
        // are all reported.
        bool degenerate = WidthNode is not null && width <= 0.0;
        var nodesFullProblems = degenerate
            ? new List<Node>{ WidthNode }
            : new []{ CenterNode, WidthNode, SkewNode }.OfType<Node>().ToList();
        // Code 2220 marks a width of zero or less and 2210 any other failure, such as a value that
        // isn't finite.
        pools.AddErrorNode(TerminalLevel, Line, degenerate ? 2220 : 2210, ObjectClass,
            string.Create(CultureInfo.InvariantCulture, $"CompositionDistribution weights can't be calculated: center {center:G6}, width {width:G6}, skew {skew:G6} (width must be more than zero)"), nodesFullProblems);
        // The list is empty when the center, the width and the skew are all missing, because then
        // only the defaults were used.
        if (nodesFullProblems.Count > 0)
            pools.ProcessNodeProblemsWhitoutVariables(nodesFullProblems,
                degenerate ? "width" : "composition weights", ObjectClass, degenerate ? (byte)3 : (byte)2, degenerate ? 0 : double.NaN);
        return false;
    }

    /// <summary>
    /// Resolves again the variable named by the first parameter and checks that it's still a plain number,
    /// keeping it as SliceVariable; false when there's no variable yet or it's no longer valid.
    /// </summary>
    public bool RefreshSliceVariable()
    {
        // Without a previous successful verification there's nothing to refresh, and false is
        // returned without a message.
        if (SliceVariable is not null && VariableName is { } name)
        {
            var variable = FindExplicitVariable(name);
            // The same rules as at verification: a fit or one-by-one variable, or one that isn't a
            // plain double, is refused.
            if (variable is not { IsFit: false, OneByOneFit: false, WrittenOneByOneFit: false } || !variable.IsDoubleValue)
            {
                pools.ErrorsWrite(Line, 2250, ObjectClass,
                    $"CompositionDistribution variable \"{name}\" must be a plain number declared before the Phase, without @, ! or an expression");
                // Clearing it makes IsValid false, so a later EnterSlice throws instead of writing
                // into a rejected variable.
                SliceVariable = null;
                return false;
            }
            SliceVariable = variable;
            return true;
        }
        return false;
    }

    protected override void VerifyProcess()
    {
        // Reset first, so any early return leaves IsValid false and XMin and XMax NaN.
        SliceVariable = null;
        Slices = 0;
        XMin = XMax = double.NaN;

        string name = VariableName;
        if (Parameters is null || Parameters.Count == 0 || string.IsNullOrWhiteSpace(name))
        {
            pools.ErrorsWrite(Line, 2250, ObjectClass,
                "CompositionDistribution needs the name of an explicit variable that takes the composition x of each slice, as in CompositionDistribution xC 0.5 0.1, with xC = 0.5 declared before");
            return;
        }

        // Stays true while every check passes; each failure sets it to false, but the checks that
        // don't need the variable still run, so all their messages are written in one pass.
        bool problem = true;

        // Slices, xmin and xmax define the grid for the whole fit, so none of them can be refinable.
        for (int i = 4; i < Parameters.Count; i++)
            if (Parameters[i] is PropertyDecimal property && property.Value is { IsFit: true })
            {
                pools.ErrorsWrite(Line, 2250, ObjectClass,
                    string.Create(CultureInfo.InvariantCulture, $"CompositionDistribution parameter \"{_parameterIdentifier[^1][i]}\" (line {Line}) can't be refinable: slices, xmin and xmax define the composition grid; remove @ or !"));
                problem = false;
            }

        // A name the engine reserves would read the engine value instead of the composition of the slice.
        if (reservedAliases.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            // The comparison ignores case, so "X" or "Fwhm" are refused as well.
            pools.ErrorsWrite(Line, 2250, ObjectClass,
                $"CompositionDistribution variable \"{name}\" is a name the engine reserves (x, xPeak, fwhm, ...): an expression with it reads the engine value, not the slice composition. Declare an explicit variable with another name, as xC = 0.5");
            problem = false;
        }

        // The lookup is skipped once a check has failed, and variable stays null.
        var variable = problem ? FindExplicitVariable(name) : null;
        if (problem && variable is null)
        {
            pools.ErrorsWrite(Line, 2250, ObjectClass,
                $"CompositionDistribution variable \"{name}\" was not found: declare it before the Phase, as {name} = 0.5");
            problem = false;
        }
        else if (problem && (variable.IsFit || variable.OneByOneFit || variable.WrittenOneByOneFit || !variable.IsDoubleValue))
        {
            pools.ErrorsWrite(Line, 2250, ObjectClass,
                $"CompositionDistribution variable \"{name}\" must be a plain number, without @, ! or an expression: the engine gives it the composition of each slice");
            problem = false;
        }

        if (!problem) return;

        // The grid is evaluated once here, with no carrier, and stays fixed until the next
        // verification; without parameters it is 21 slices over [0, 1].
        int slices = Parameters.Count > 4 ? Parameters[4].ValueInteger : DefaultSlices;
        double min = Parameters.Count > 5 ? pools.EvaluateNode(Parameters[5].ValueDecimal, null) : DefaultXMin;
        double max = Parameters.Count > 6 ? pools.EvaluateNode(Parameters[6].ValueDecimal, null) : DefaultXMax;
        if (slices < 2)
        {
            pools.ErrorsWrite(Line, 2220, ObjectClass,
                string.Create(CultureInfo.InvariantCulture, $"CompositionDistribution \"slices\" is the number of compositions in the grid and must be at least 2: current {slices}"));
            problem = false;
        }
        // The negated comparison also catches NaN limits, since any comparison with NaN is false.
        if (!double.IsFinite(min) || !double.IsFinite(max) || !(max > min))
        {
            pools.ErrorsWrite(Line, 2220, ObjectClass,
                string.Create(CultureInfo.InvariantCulture, $"CompositionDistribution \"xmax\" must be more than \"xmin\": current xmin {min}, xmax {max}"));
            problem = false;
        }
        if (!problem) return;

        // Assigned only when every check passed, so IsValid never sees a half-verified grid.
        SliceVariable = variable;
        Slices = slices;
        XMin = min;
        XMax = max;
    }

    /// <summary>
    /// The explicit variable declared with the name of the phase's variable parameter, if there's one.
    /// Fit and non-explicit variables are rejected by the caller.
    /// </summary>
    private Variable FindExplicitVariable(string name)
    {
        // A linear search over the pool; the first match by case-insensitive name wins.
        var keys = pools.VariableKeys;
        for (int i = 0; i < keys.Length; i++)
            if (!pools.VariablesIsNull(keys[i]))
            {
                var identifier = pools.VariablesIdentifier(keys[i]);
                // Identifiers starting with '$' are skipped and never match the name.
                if (!string.IsNullOrWhiteSpace(identifier) && identifier[0] != '$'
                    && identifier.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return pools.VariablesRead(keys[i]);
            }
        return null;
    }

    #endregion
}
