/*
 * Represents a cell-geometry function call, such as a distance, angle, valence or volume, as a
 * node in the expression tree. A static table maps each function name to its kind, its allowed
 * argument counts and a thermal flag. The text constructor checks the name against that table and
 * reads the quoted arguments. The node computes nothing itself: it must be bound to an
 * ICellGeometry with Bind, and then GetValue, dependency gathering and ESD collection are all
 * handed to that cell and the root nodes it reports for this node. Calling GetValue while unbound
 * raises error 1113 and returns NaN.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Pelrenia.ProcessCodeBasic;

namespace Pelrenia.Math.Nodes;

public sealed class CellFunctionNode : Node
{
    public string Name { get; }

    public CellFunctionKind Kind { get; }

    public bool IsThermal { get; }

    public IReadOnlyList<string> Arguments
    {
        get { return this.arguments; }
    }

    public ICellGeometry? Cell { get; private set; }

    public bool IsBound
    {
        get { return this.Cell != null; }
    }

    public static bool TryGetFunction(string upperName, out string name, out CellFunctionKind kind)
    {
        return TryGetFunction(upperName, out name, out kind, out _);
    }

    public static bool TryGetFunction(string upperName, out string name, out CellFunctionKind kind, out bool thermal)
    {
        // Each table name is upper-cased with the invariant culture and compared exactly, so the
        // caller must pass a name that is already upper-case; for example
        // "DISTANCETHERMALFROMCELL" matches the thermal distance row. The first matching row wins.
        foreach ((string n, CellFunctionKind k, int[] _, bool t) in Functions)
        {
            if (n.ToUpperInvariant() == upperName)
            {
                name = n;
                kind = k;
                thermal = t;
                return true;
            }
        }

        // Out parameters must be assigned even on a miss, so they get Distance and false; callers
        // must check the return value before using them.
        name = string.Empty;
        kind = CellFunctionKind.Distance;
        thermal = false;
        return false;
    }

    public static bool TakesNoArgument(string upperName)
    {
        // True only when the kind's arity list is exactly {0}. VolumeFromCell gives {0}, so it is
        // true; DistanceFromCell gives {2, 3}, so it is false.
        return TryGetFunction(upperName, out string _, out CellFunctionKind kind)
               && Arities(kind) is { Length: 1 } arities && arities[0] == 0;
    }

    private string[] arguments = Array.Empty<string>();

    public CellFunctionNode(string upperName, string argumentsText, in int parLine, INodeRuntime pools)
        : base(in parLine, pools)
    {
        if (!TryGetFunction(upperName, out string name, out CellFunctionKind kind, out bool thermal))
        {
            throw new ArgumentException($"{upperName} is not a cell function.", nameof(upperName));
        }

        Name = name;
        Kind = kind;
        IsThermal = thermal;
        // _objText keeps the argument text exactly as written, not a re-quoted form.
        _objText = Name + "(" + argumentsText + ")";
        ParseArguments(argumentsText);
    }

    public CellFunctionNode(
        CellFunctionKind kind,
        IReadOnlyList<string> arguments,
        in int parLine,
        INodeRuntime pools,
        bool thermal = false)
        : base(in parLine, pools)
    {
        Kind = kind;
        IsThermal = thermal;
        // The name comes from the first row that matches both kind and thermal flag. First throws
        // if no row exists, for example Angle with thermal true.
        Name = Functions.First(f => f.Kind == kind && f.Thermal == thermal).Name;
        this.arguments = arguments.ToArray();
        // This path runs no arity check. Arguments are quoted and joined with spaces, so ["O1",
        // "Fe1"] becomes DistanceFromCell("O1" "Fe1").
        _objText = Name + "(" + string.Join(" ", this.arguments.Select(a => "\"" + a + "\"")) + ")";
    }

    private static int[] Arities(CellFunctionKind kind)
    {
        // Takes the first row for the kind. In the table each thermal row has the same arities as
        // its non-thermal row, so the thermal flag does not change the result.
        return Functions.First(f => f.Kind == kind).Arities;
    }

    private void ParseArguments(string text)
    {
        var values = new List<string>();
        string rest = text;
        // Each pass matches NodeUni against the remaining text, keeps the Quotes capture and cuts
        // the Coefficients span out of rest. The loop ends once only whitespace is left, so empty
        // text yields zero arguments.
        while (!string.IsNullOrWhiteSpace(rest))
        {
            Match match = NodeRegex.NodeUni.Match(rest);
            if (!match.Success || !match.Groups["Quotes"].Success)
            {
                // Returning here leaves arguments as the empty initial array and skips the arity
                // check below.
                RaiseGlobal(
                    Line,
                    1210,
                    Name,
                    $"The arguments of {Name} are atom labels and symmetry codes between quotes: {Name}({text})");
                return;
            }

            values.Add(match.Groups["Quotes"].Value);
            Group consumed = match.Groups["Coefficients"];
            NodeRegex.removeStr(ref rest, ref consumed);
        }

        this.arguments = values.ToArray();
        int[] arities = Arities(Kind);
        // For example, AngleFromCell with 4 quoted arguments fails, because only 3 or 5 are
        // allowed.
        if (!arities.Contains(this.arguments.Length))
        {
            RaiseGlobal(
                Line,
                2430,
                Name,
                $"Function {Name} takes {ArityText(Kind)}, and {this.arguments.Length} were given");
        }
    }

    private static string ArityText(CellFunctionKind kind)
    {
        // The default arm covers every kind that takes a single atom label.
        return kind switch
        {
            CellFunctionKind.Distance => "2 or 3 arguments (two atom labels and, optionally, the symmetry code "
                                         + "of the second atom)",
            CellFunctionKind.Angle => "3 or 5 arguments (three atom labels, the vertex in the middle, and, "
                                      + "optionally, the symmetry codes of the first and third atoms)",
            CellFunctionKind.GlobalInstability or CellFunctionKind.Volume or CellFunctionKind.Density => "no argument",
            _ => "1 argument (an atom label)"
        };
    }

    /// <summary>
    /// When set, GetValue returns the magnitude of the cell's result.
    /// </summary>
    public bool IsAbsolute { get; init; }

    /// <summary>
    /// IsBound follows Cell, so binding enables GetValue, and Unbind makes it report error 1113
    /// again.
    /// </summary>
    public void Bind(ICellGeometry cell)
    {
        Cell = cell;
    }

    public void Unbind()
    {
        Cell = null;
    }

    public override double GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
    {
        if (Cell == null)
        {
            RaiseGlobal(Line, 1113, Name, Name + " can only be used inside a Cell paragraph");
            return double.NaN;
        }

        // An error reported by the cell is raised, but its value is still returned, with the
        // absolute value applied if IsAbsolute is set.
        double value = Cell.Evaluate(this, out string? error, out int errorCode);
        if (error != null)
        {
            RaiseGlobal(Line, errorCode, Name, error);
        }

        return IsAbsolute ? System.Math.Abs(value) : value;
    }

    public override void PreCalculeNode()
    {
        // Clears the cached value so the next evaluation recomputes, and lets a bound cell refresh
        // its root nodes for this node.
        _value = double.NaN;
        Cell?.RefreshRoots(this);
    }

    public override void ProcessDependence()
    {
        if (this.pools.IsCancel)
        {
            // When cancelled, the previous dependency list is left untouched.
            return;
        }

        // The list is created or emptied so that each pass rebuilds it from scratch; an unbound
        // node ends with an empty list.
        if (VariablesDependent == null)
        {
            VariablesDependent = new List<Variable>();
        }
        else if (VariablesDependent.Count > 0)
        {
            VariablesDependent.Clear();
        }

        if (Cell == null)
        {
            return;
        }

        // Each root recomputes its own dependencies first, then its variables are merged in.
        // Contains skips duplicates, so a variable shared by two roots appears once.
        foreach (Node root in Cell.RootNodes(this))
        {
            root.ProcessDependence();
            if (root.VariablesDependent == null)
            {
                continue;
            }

            foreach (Variable variable in root.VariablesDependent.Where(variable => !VariablesDependent.Contains(variable)))
            {
                VariablesDependent.Add(variable);
            }
        }
    }

    internal override void GetNodeWithESD(Queue<Node> nodesWithESD)
    {
        if (Cell == null)
        {
            return;
        }

        // ESD-bearing nodes are gathered only from the roots the cell reports; an unbound node
        // adds none.
        foreach (Node root in Cell.RootNodes(this))
        {
            root.GetNodeWithESD(nodesWithESD);
        }
    }

    public override string ToString()
    {
        return _objText;
    }

    /// <summary>
    /// Each row holds the display name, the kind, the allowed argument counts and the thermal flag.
    /// Five kinds also have a thermal row.
    /// </summary>
    private static readonly (string Name, CellFunctionKind Kind, int[] Arities, bool Thermal)[] Functions =
    [
        ("DistanceFromCell", CellFunctionKind.Distance, new[] { 2, 3 }, false),
        ("AngleFromCell", CellFunctionKind.Angle, new[] { 3, 5 }, false),
        ("BondValenceFromCell", CellFunctionKind.BondValence, new[] { 1 }, false),
        ("ValenceFromCell", CellFunctionKind.Valence, new[] { 1 }, false),
        ("MeanDistanceFromCell", CellFunctionKind.MeanDistance, new[] { 1 }, false),
        ("DistortionFromCell", CellFunctionKind.Distortion, new[] { 1 }, false),
        ("CoordinationFromCell", CellFunctionKind.Coordination, new[] { 1 }, false),
        ("GlobalInstabilityFromCell", CellFunctionKind.GlobalInstability, new[] { 0 }, false),
        ("VolumeFromCell", CellFunctionKind.Volume, new[] { 0 }, false),
        ("DensityFromCell", CellFunctionKind.Density, new[] { 0 }, false),
        ("DistanceThermalFromCell", CellFunctionKind.Distance, new[] { 2, 3 }, true),
        ("BondValenceThermalFromCell", CellFunctionKind.BondValence, new[] { 1 }, true),
        ("MeanDistanceThermalFromCell", CellFunctionKind.MeanDistance, new[] { 1 }, true),
        ("DistortionThermalFromCell", CellFunctionKind.Distortion, new[] { 1 }, true),
        ("GlobalInstabilityThermalFromCell", CellFunctionKind.GlobalInstability, new[] { 0 }, true)
    ];
}
