/*
 * Parses an expression string into a tree of nodes by recursive descent, evaluates it with value
 * caching, and propagates standard deviations (ESD) through it. Process stores the text and runs
 * ProcessBin1, ProcessBin2, ProcessBin3 and ProcessUni, one method per precedence level, and the
 * root it gets back becomes NodeUni, the single child this base class wraps. PreCalculeNode is
 * meant to run before GetValue. CalculeESD then perturbs each dependency that has an ESD through
 * BeforeCalculeDerivative and AfterCalculeDerivative and evaluates the tree again. Errors are
 * stored on each node rather than thrown, and are muted during those probes through the shared
 * NodeMethods.InEsdProbe flag; traversals recurse through NodeUni, with virtual hooks for
 * subclasses that have more children.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Pelrenia.Math.Nodes;
/// <summary>
/// Holds one child in NodeUni and forwards value, dependence, error and traversal queries to it;
/// subclasses override the virtual members to add operands of their own.
/// </summary>
public class Node: IComparable, IVariableDependent, INodeDecimal, INode
{
    /// <summary>
    /// Last text parsed: Process compares against it to skip a reparse, GetNodeString returns it,
    /// and IsEqual compares two nodes by it alone.
    /// </summary>
    protected string _objText;
    /// <summary>
    /// Stays -1 until SetIndexParameter assigns an index to the tree.
    /// </summary>
    public int IndexParameter { get; private set;} = -1;
    /// <summary>
    /// A NaN cache means nothing is cached, so GetValue falls through to NodeUni; PreCalculeNode
    /// fills it only for nodes with no internal dependence.
    /// </summary>
    protected double _value = double.NaN;

    protected readonly byte terminalLevel = 5;
    /// <summary>
    /// Resolved through pools on every access, so pools must be set before any parsing starts.
    /// </summary>
    protected Pelrenia.ProcessCodeBasic.IProcessTextServices textServices
    {
        get { return pools.TextServices; }
    }

    /// <summary>
    /// Shared runtime that supplies the text services and the IsCancel flag checked throughout
    /// parsing and traversal.
    /// </summary>
    protected INodeRuntime pools { get;set; }
    public int Line { get; protected set;}
    /// <summary>
    /// Set by the first parsing error; after that the binary levels return their left operand
    /// without reading more operators, and MissingOperand reports nothing further.
    /// </summary>
    bool hasErrorProcessingNode = false;

    //Methods
    protected Node(in int parLine, INodeRuntime pools)
    {
        // Builds a node without parsing any text, so _objText and NodeUni stay null until a
        // subclass or the parser sets them.
        Line = parLine;
        this.pools = pools;
    }
    /// <summary>
    /// Parses parFunc at once, and Line is assigned inside Process. A null parFunc equals the
    /// initial null _objText, so Process only relocates lines and no tree is built.
    /// </summary>
    public Node(string parFunc, in int parLine, INodeRuntime pools)
    {
        this.pools = pools;
        Process(parFunc, parLine);
    }
    /// <summary>
    /// Reparses with new text; when the text is unchanged, the existing tree is kept and only its
    /// line numbers move.
    /// </summary>
    public virtual void Update(string parFunc, in int parLine)
    {
        Process(parFunc, parLine);
    }
    protected virtual void Process(string str, int parLine)
    {
        // A reparse drops the propagated ESD of computed nodes; Number nodes are excluded and keep
        // theirs.
        if (!Double.IsNaN(ESD) && this is not Number) ESD = double.NaN;
        // Clears derivative mode; otherwise GetValue would keep adding DeltaDeriv to every result
        // of the new tree.
        if (IsCalculeDerivativeNode) IsCalculeDerivativeNode = false;
        // Same text: the tree is kept and only nodes still registered on the old line are moved to
        // parLine, which avoids a reparse.
        if (str == _objText)
        {
            RelocateLine(Line, parLine);
            return;
        }
        Line = parLine;
        _objText = str.Substring(0);

        int ind = 0;
        // Parsing starts at index 0 and advances ind by reference; the lowest-precedence level
        // returns the root of the whole expression, or null.
        NodeUni = ProcessBin1(str, ref ind);
        // A cancelled parse also skips the leftover-text check below, so it reports no error.
        if (pools.IsCancel) return; //It stops all process of expression update.
        // Characters left unconsumed mean the text did not form one expression; the bracket check
        // result is appended to the message only when it has something to say.
        if (ind < str.Length)
        {
            string error = textServices.VerifyOpenCloseBrackets(str);
            RaiseGlobal(Line, 1210, this.GetType().Name, "Expression formatting error: " + str +
                (string.IsNullOrWhiteSpace(error) ? string.Empty : Environment.NewLine + error));
        }
    }
    /// <summary>
    /// Lowest precedence level. Every operand comes from ProcessBin2, so products, quotients and
    /// powers are grouped before any sum or difference: for a + b * c the Right of the Sum is the
    /// whole b * c.
    /// </summary>
    private Node ProcessBin1(string str, ref int ind) //+, the sum operator and Subtraction operator has have left and right nodes
    {
        if (pools.IsCancel) return null;
        Node nd1 = ProcessBin2(str, ref ind); textServices.SkipWhiteSpace(ref str, ref ind);
        // No first operand: null propagates up and the caller treats it as missing.
        if (nd1 == null) return null;
        // After an earlier error, further operators are ignored and the partial tree is returned
        // as it stands.
        if (hasErrorProcessingNode) return nd1;
        if (ind < 0 || ind >= str.Length) return nd1;
        Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType nodeType = textServices.GetBin1(ref str, ref ind); textServices.SkipWhiteSpace(ref str, ref ind);
        // No + or - here: either the text ended or a closing parenthesis belongs to an enclosing
        // level, so the single operand is the result.
        if (nodeType == Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.EMPTY || nodeType == Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.CLOSEPARENTHESESNODE) return nd1;
        NodeBin nd;
        // Builds a left-leaning chain: for a - b + c the first pass makes Subtract(a, b), and the
        // second makes that the Left of a Sum, so operators of equal precedence group from the
        // left.
        do
        {
            switch (nodeType)
            {
                case Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.ADDNODE:
                    nd=new Sum(Line, pools);
                    break;
                case Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.SUBTRACTNODE:
                    nd = new Subtract(Line, pools);
                    break;
                default:
                    // Any other operator type at this level is a formatting error and discards the
                    // partial tree.
                    RaiseGlobal(Line, 1210, this.GetType().Name, string.Format(CultureInfo.InvariantCulture,
                        "Expression formatting error ({0})", str));
                    return null;
            }
            nd.Left = nd1;
            nd.Right = ProcessBin2(str, ref ind); textServices.SkipWhiteSpace(ref str, ref ind);
            // An operator with nothing after it, as in 1 +, abandons the partial node and unwinds
            // with null.
            if (nd.Right == null) return MissingOperand(str);
            // Reads the next operator of this level; the loop ends on EMPTY or on a closing
            // parenthesis.
            nodeType = textServices.GetBin1(ref str, ref ind); textServices.SkipWhiteSpace(ref str, ref ind);
            nd1 = nd;
        } while (nodeType != Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.EMPTY && nodeType != Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.CLOSEPARENTHESESNODE);
        
        // nd is the last node built, which is the root of the whole chain.
        return nd;
    }
    /// <summary>
    /// Reports the missing operand only once per node and not at all when cancelled, then returns
    /// null so the enclosing levels unwind.
    /// </summary>
    private Node MissingOperand(string str) // operator with nothing after it: "1 +", "2 *", "3 ^"
    {
        if (!hasErrorProcessingNode && !pools.IsCancel)
        {
            hasErrorProcessingNode = true;
            RaiseGlobal(Line, 1210, this.GetType().Name, string.Format(CultureInfo.InvariantCulture,
                "Expression formatting error ({0})", str));
        }
        return null;
    }
    /// <summary>
    /// Middle precedence: operands come from ProcessBin3, so a * b ^ c multiplies a by the whole
    /// power. The control flow mirrors ProcessBin1.
    /// </summary>
    private Node ProcessBin2(string str, ref int ind) //*, multiplication operator and divison operator has have left and right nodes
    {
        if (pools.IsCancel) return null;
        Node nd1 = ProcessBin3(str, ref ind); textServices.SkipWhiteSpace(ref str, ref ind);
        if (nd1 == null) return null;
        if (hasErrorProcessingNode) return nd1;
        if (ind < 0 || ind >= str.Length) return nd1;
        Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType nodeType = textServices.GetBin2(str, ref ind); textServices.SkipWhiteSpace(ref str, ref ind);
        if (nodeType == Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.EMPTY || nodeType == Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.CLOSEPARENTHESESNODE) return nd1;
        NodeBin nd;
        // Left grouping again: a / b * c becomes Multiply(Divide(a, b), c), that is (a / b) * c.
        do
        {
            switch (nodeType)
            {
                case Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.MULTIPLYNODE:
                    nd = new Multiply(Line, pools);
                    break;
                case Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.DIVIDENODE:
                    nd = new Divide(Line, pools);
                    break;
                default:
                        RaiseGlobal(Line, 1210, this.GetType().Name, string.Format(CultureInfo.InvariantCulture,
                            "Expression formatting error ({0})", str));
                        return null;
            }
            nd.Left = nd1;
            nd.Right = ProcessBin3(str, ref ind); textServices.SkipWhiteSpace(ref str, ref ind);
            // As with sums, a missing factor or divisor, as in 2 *, drops the partial node.
            if (nd.Right == null) return MissingOperand(str);
            nodeType = textServices.GetBin2(str, ref ind); textServices.SkipWhiteSpace(ref str, ref ind);
            nd1 = nd;
        } while (nodeType != Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.EMPTY && nodeType != Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.CLOSEPARENTHESESNODE);
        return nd;
    }
    /// <summary>
    /// Highest binary precedence; each operand is a single unit read by ProcessUni.
    /// </summary>
    private Node ProcessBin3(string str, ref int ind) //^, power operator only has left and right nodes
    {
        if (pools.IsCancel) return null;
        Node nd1 = ProcessUni(str, ref ind); textServices.SkipWhiteSpace(ref str, ref ind);
        if (nd1 == null) return null;
        if (hasErrorProcessingNode) return nd1;
        if (ind < 0 || ind >= str.Length) return nd1;
        Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType nodeType = textServices.GetBin3(ref str, ref ind); textServices.SkipWhiteSpace(ref str, ref ind);
        if (nodeType == Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.EMPTY || nodeType == Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.CLOSEPARENTHESESNODE) return nd1;
        NodeBin nd;
        // Powers also group from the left: 2 ^ 3 ^ 2 becomes Power(Power(2, 3), 2), so the first
        // power is the base of the second, (2 ^ 3) ^ 2.
        do
        {
            if (nodeType == Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.POWERNODE)
                nd = new Power(Line, pools);
            else
            {
                // Only POWERNODE is valid at this level; anything else is a formatting error.
                RaiseGlobal(Line, 1210, this.GetType().Name, string.Format(CultureInfo.InvariantCulture,
                    "Expression formatting error ({0})", str));
                return null;
            }
            nd.Left = nd1;
            nd.Right = ProcessUni(str, ref ind); textServices.SkipWhiteSpace(ref str, ref ind);
            if (nd.Right == null) return MissingOperand(str);
            nodeType = textServices.GetBin3(ref str, ref ind); textServices.SkipWhiteSpace(ref str, ref ind);
            nd1 = nd;
        } while (nodeType != Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.EMPTY && nodeType != Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.CLOSEPARENTHESESNODE);
        return nd;
    }
    /// <summary>
    /// Reads one operand: a literal, constant, variable, array element, parenthesised group or
    /// function call. Returns null at the end of the text or for EMPTY, which the binary levels
    /// treat as a missing operand.
    /// </summary>
    private Node ProcessUni(string str, ref int ind) //The nodes that depended directly for simple nodes (they haven't any operators anded evaluated only one parameters): -, sin, pow... Those nodes has the method GetChars
    {
        if (pools.IsCancel) return null;
        if (ind < 0 || ind >= str.Length) return null;
        textServices.SkipWhiteSpace(ref str, ref ind);
        (Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType nodeType, string content) unipars = textServices.GetUni(ref str, ref ind);
        Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType nodeType = unipars.nodeType;
        string value = unipars.content;
        switch (nodeType)
        {
            case Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.EMPTY:
                return null;
            case Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.FUNCNODE:
                {
                    // Argument text inside the parentheses; null means it could not be extracted,
                    // and it is handled like any malformed operand.
                    string valueFunc = textServices.GetParenthesesValue(ref str, ind);
                    if (valueFunc == null) goto default;
                    //Zero-argument cell function: empty parentheses become a cell function
                    // without arguments when the cell fact takes none.
                    if (string.IsNullOrWhiteSpace(valueFunc) && CellFunctionNode.TakesNoArgument(value.ToUpperInvariant()))
                    {
                        return new CellFunctionNode(value.ToUpperInvariant(), string.Empty, Line, pools);
                    }
                    // Empty parentheses on any other function, as in SIN(), are an error.
                    if (string.IsNullOrWhiteSpace(valueFunc))
                    {
                        hasErrorProcessingNode = true;
                            RaiseGlobal(Line, 1210, this.GetType().Name, string.Format(CultureInfo.InvariantCulture,
                            "A function must have a decimal parameters ({0})", str));
                        return null;
                    }
                    // Function names are matched case-insensitively, so sin(x) and SIN(x) build
                    // the same node; each node receives the raw argument text.
                    switch (value.ToUpperInvariant())
                    {
                        // Math-only functions.
                        case "LN": return new LogarithmNatural(valueFunc, Line, pools);
                        case "LOG": return new Logarithm(valueFunc, Line, pools);
                        case "SQRT": return new SquareRoot(valueFunc, Line, pools);
                        case "ABS": return new Absolute(valueFunc, Line, pools);
                        case "SIN": return new Sine(valueFunc, Line, pools);
                        case "COS": return new Cossine(valueFunc, Line, pools);
                        case "TAN": return new Tangent(valueFunc, Line, pools);
                        case "RAD": return new Radian(valueFunc, Line, pools);
                        case "DEG": return new Degree(valueFunc, Line, pools);
                        case "ASIN": return new ArcSine(valueFunc, Line, pools);
                        case "ACOS": return new ArcCossine(valueFunc, Line, pools);
                        case "ATAN": return new ArcTangent(valueFunc, Line, pools);
                        case "PSVOIGTH": return new psVoigtH(valueFunc, Line, pools);
                        case "PSVOIGTETA": return new psVoigtEta(valueFunc, Line, pools);
                        case "PSVOIGTHBETA": return new psVoigtHBeta(valueFunc, Line, pools);
                        case "PSVOIGTBETA": return new psVoigtBeta(valueFunc, Line, pools);
                        case "PSVOIGTHGAUSS": return new psVoigtHG(valueFunc, Line, pools);
                        case "PSVOIGTHLORENTZ": return new psVoigtHL(valueFunc, Line, pools);
                        case "RANDON": return new Randon(valueFunc, Line, pools);
                        case "RANDONGAUSS": return new RandonGauss(valueFunc, Line, pools);
                        case "UISODEBYE": return new UisoDebyeNode(valueFunc, Line, pools);
                        case "LOGDIST": return new LogDistribution(valueFunc, Line, pools);

                        // Marker-based node-level ADP node.
                        case "USTATIC": return new AdpMarkerNode(AdpMarkerKind.UStatic, valueFunc, Line, pools);
                        case "USTATICCORRELATED": return new AdpMarkerNode(AdpMarkerKind.UStaticCorrelated, valueFunc, Line, pools);

                        // Geometry / chem primitives fold as CELL facts.
                        case "VOLUMEFROMCELL": return new CellFunctionNode(value.ToUpperInvariant(), valueFunc, Line, pools);
                        case "DENSITYFROMCELL": return new CellFunctionNode(value.ToUpperInvariant(), valueFunc, Line, pools);
                        case "DISTANCEFROMCELL": return new CellFunctionNode(value.ToUpperInvariant(), valueFunc, Line, pools);
                        case "DISTANCETHERMALFROMCELL": return new CellFunctionNode(value.ToUpperInvariant(), valueFunc, Line, pools);
                        case "ANGLEFROMCELL": return new CellFunctionNode(value.ToUpperInvariant(), valueFunc, Line, pools);
                        case "BONDVALENCEFROMCELL": return new CellFunctionNode(value.ToUpperInvariant(), valueFunc, Line, pools);
                        case "BONDVALENCETHERMALFROMCELL": return new CellFunctionNode(value.ToUpperInvariant(), valueFunc, Line, pools);
                        case "VALENCEFROMCELL": return new CellFunctionNode(value.ToUpperInvariant(), valueFunc, Line, pools);
                        case "GLOBALINSTABILITYFROMCELL": return new CellFunctionNode(value.ToUpperInvariant(), valueFunc, Line, pools);
                        case "GLOBALINSTABILITYTHERMALFROMCELL": return new CellFunctionNode(value.ToUpperInvariant(), valueFunc, Line, pools);
                        case "COORDINATIONFROMCELL": return new CellFunctionNode(value.ToUpperInvariant(), valueFunc, Line, pools);
                        case "DISTORTIONFROMCELL": return new CellFunctionNode(value.ToUpperInvariant(), valueFunc, Line, pools);
                        case "DISTORTIONTHERMALFROMCELL": return new CellFunctionNode(value.ToUpperInvariant(), valueFunc, Line, pools);
                        case "MEANDISTANCETHERMALFROMCELL": return new CellFunctionNode(value.ToUpperInvariant(), valueFunc, Line, pools);
                        case "MEANDISTANCEFROMCELL": return new CellFunctionNode(value.ToUpperInvariant(), valueFunc, Line, pools);

                        // Unknown names use code 1220, distinct from the 1210 formatting errors.
                        default:
                            hasErrorProcessingNode = true;
                            RaiseGlobal(Line, 1220, this.GetType().Name, string.Format(CultureInfo.InvariantCulture,
                                "Unknown function ({0})", str));
                            return null;
                    }
                }
            case Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.DECIMALNODE:
                // Decimal literals become Number nodes built from their text.
                return new Number(value, Line, pools);
            case Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.CONSTNODE:
                // The listed names match in any case, so pi and Pi both give a Number; any other
                // name of constant type is treated as a variable reference.
                if (value.ToUpperInvariant() == "E" || value.ToUpperInvariant() == "PI" || value.ToUpperInvariant() == "NAN" || value.ToUpperInvariant() == "HPLANCK" || value.ToUpperInvariant() == "CLIGHT" || value.ToUpperInvariant() == "NAVOG")
                    return new Number(value, Line, pools);
                return new VariableAlias(value, Line, pools);
            case Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.VARIABLENODE:
                    return new VariableAlias(value, Line, pools);
            case Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.ARRAYNODE:
                {
                    // The bracketed index must parse as an invariant-culture integer; text such as
                    // 1.5 fails NumberStyles.Integer and raises code 1230.
                    string strIndex = textServices.GetArrayIndex(ref str, ind);
                    if (!int.TryParse(strIndex, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
                    {
                        hasErrorProcessingNode = true;
                            RaiseGlobal(Line, 1230, this.GetType().Name, string.Format(CultureInfo.InvariantCulture,
                            "Wrong format index of Array {0}: {1}", value, strIndex));
                        return null;
                    }
                    // The element is a VariableAlias that carries the parsed index.
                    return new VariableAlias(value, Line, pools) { IndexArray = index };
                }
            case Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType.PARENTHESESNODE:
                {
                    // The inner text goes to a new Parenthesis node; null content falls through to
                    // the default error.
                    string valueFunc = textServices.GetParenthesesValue(ref str, ind);
                    if (valueFunc == null) goto default;
                    return new Parenthesis(valueFunc, Line, pools);
                }
            // Any other type, including a stray closing parenthesis, is a formatting error; the
            // bracket check may point to an unbalanced pair.
            default:
                hasErrorProcessingNode = true;
                string error = textServices.VerifyOpenCloseBrackets(str);
                RaiseGlobal(Line, 1210, this.GetType().Name, "Expression formatting error: " + str +
                    (string.IsNullOrWhiteSpace(error) ? string.Empty : Environment.NewLine + error));
                return null;
        }
    }
    #region Evaluate
    /// <summary>
    /// Precalculated 
    /// </summary>
    public virtual void PreCalculeNode()
    { //Precalcula todo lo que se puede para después evaluarlo sin tener que volver a calcular los parámetros internos.
    //Se debe ejecutar para cualquier nodo antes de evaluarlo.
        NodeUni?.PreCalculeNode();
        // Children are precalculated first, then the cache is cleared so that GetValue below reads
        // through NodeUni instead of returning the old value.
        _value = double.NaN;
        // Only nodes with none of the internal dependence flags cache a value; that value needs no
        // carrier, hence the null arguments. Internally dependent nodes keep NaN and are evaluated
        // on every GetValue.
        if (!IsInternalDependent) _value = GetValue(null, null, null);
    }
    /// <summary>
    /// Returns the cached value if present, otherwise the child's value; in derivative mode
    /// DeltaDeriv is added, so a value of 2 with step 0.0002 reads 2.0002. With no cache and no
    /// child the result is NaN.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public virtual double GetValue(CarrierToCalcule carrierCalc = null,
        CarrierReflection carrierRef = null, CarrierAlias carrierAlias = null)
    {
        // A cached NaN cannot be told apart from no cache, so such nodes evaluate the child each
        // time.
        if (!Double.IsNaN(_value))
        {
            if (IsCalculeDerivativeNode) return _value + DeltaDeriv;
            return _value;
        }
        if (nodeUni != null)
        {
            if (IsCalculeDerivativeNode) return NodeUni.GetValue(carrierCalc, carrierRef, carrierAlias)
                    + DeltaDeriv;
            else return NodeUni.GetValue(carrierCalc, carrierRef, carrierAlias);
        }
        return double.NaN;
    }
    #endregion
    #region Clean Data
    /// <summary>
    /// Clears the dependent variables of the tree elements
    /// </summary>
    public virtual void ClearDependence()
    {
        // Skipped entirely when cancelled; otherwise drops this node's list and recurses so that
        // ProcessDependence can rebuild the lists.
        if (pools.IsCancel) return;
        if (VariablesDependent != null) VariablesDependent = null;

        if (NodeUni != null) NodeUni.ClearDependence();
    }
    #endregion
    #region N2 - verification of the method
    /// <summary>
    /// Invokes the action for this node and every node of the tree that has recorded errors
    /// </summary>
    public void ForEachErroringNode(Action<Node> action)
    {
        // Pre-order: this node is reported before any child that has errors.
        if (HasErrorLocal)
            action.Invoke(this);
        VisitChildrenErrors(action);
    }
    /// <summary>
    /// Subclasses with more children override this so that their extra children are visited too.
    /// </summary>
    protected virtual void VisitChildrenErrors(Action<Node> action) => NodeUni?.ForEachErroringNode(action);
    public void ClearErrorsTree()
    {
        // _errors may still be null if no error was ever raised on this node.
        _errors?.Clear();
        ClearChildrenErrors();
    }
    protected virtual void ClearChildrenErrors() => NodeUni?.ClearErrorsTree();
    #endregion
    #region Tree navigation
    /// <summary>
    /// Pre-order traversal of this node and every child reference reachable
    /// through the tree, invoking the callback for each node.
    /// </summary>
    public void ForEachNode(Action<Node> action)
    {
        // Parent first, then children.
        action.Invoke(this);
        VisitChildNodes(action);
    }
    /// <summary>
    /// Virtual so that composite nodes can iterate their extra child references
    /// (arguments, matrix entries, elements, exponent bases) in the same pre-order.
    /// </summary>
    protected virtual void VisitChildNodes(Action<Node> action) => NodeUni?.ForEachNode(action);
    /// <summary>
    /// Pre-order traversal that, unlike <see cref="ForEachNode"/>, also descends
    /// into the definition of every <see cref="Variable"/> referenced through a
    /// <see cref="VariableAlias"/>. <see cref="ForEachNode"/> deliberately stops at
    /// a variable alias because a variable is owned by the variables list and is
    /// visited there; this method is its counterpart for traversals that must see
    /// the whole expression tree including every variable it pulls in (for example
    /// renaming every occurrence of a decimal). A visited set guards against
    /// expressions that reference the same variable more than once.
    /// </summary>
    public void ForEachNodeAcrossAliases(Action<Node> action)
    {
        // Reference equality means two distinct Variable objects are each walked even if they
        // compare equal, while the same object is walked only once, which also stops recursion
        // that loops through variables.
        var visited = new HashSet<Variable>(ReferenceEqualityComparer.Instance);
        Walk(this);

        void Walk(Node root)
        {
            root.ForEachNode(node =>
            {
                action.Invoke(node);
                // The alias itself has already been passed to the callback; its variable's whole
                // tree is then walked recursively.
                if (node is VariableAlias alias)
                {
                    Variable variable = alias.ReferencedVariable();
                    if (variable != null && visited.Add(variable))
                        Walk(variable);
                }
            });
        }
    }
    #endregion
    #region Line correlation
    /// <summary>
    /// Relocates every node registered on the given line to a new line.
    /// </summary>
    public void RelocateLine(int oldLine, int newLine)
    {
        // Only nodes whose Line equals oldLine move; a child registered on another line keeps its
        // own.
        if (oldLine == newLine) return;
        ForEachNode(n => { if (n.Line == oldLine) n.Line = newLine; });
    }
    #endregion
    #region Parameter index
    /// <summary>
    /// Assigns the parameter index to this node and to every child node reachable
    /// through the operand chain.
    /// </summary>
    public virtual void SetIndexParameter(int index)
    {
        // Every node on the NodeUni chain gets the same index.
        IndexParameter = index;
        // Descend through the operand chain.
        NodeUni?.SetIndexParameter(index);
    }
    /// <summary>
    /// Null until SetOwnerObjectClass runs, which sets it along the whole NodeUni chain.
    /// </summary>
    public string OwnerObjectClass { get; private set; }
    public virtual void SetOwnerObjectClass(string objectClass)
    {
        OwnerObjectClass = objectClass;
        NodeUni?.SetOwnerObjectClass(objectClass);
    }

    #endregion
    #region N3 - ProcessVAlf, CalculeVAlf, and GetNodeVAlf
    /// <summary>
    /// Processing tree dependence, every node has to determine the list of variables that depends
    /// </summary>
    public virtual void ProcessDependence()
    {
        // The child is processed first. If it has a list, this node takes that same list object,
        // not a copy, so both share its contents; otherwise it gets an empty list, reusing an
        // existing one after clearing it.
        if (pools.IsCancel) return;
        if (nodeUni != null) { nodeUni.ProcessDependence(); if (nodeUni.VariablesDependent != null) { VariablesDependent = nodeUni.VariablesDependent; return; } }
        if (VariablesDependent == null) VariablesDependent = new List<Variable>();
        else { if (VariablesDependent.Count > 0) VariablesDependent.Clear(); }
    }
    /// <summary>
    /// Calcule the variance to a node
    /// </summary>
    public virtual void CalculeESD(CarrierToCalcule carrierCalc,
        CarrierReflection carrierRef = null, CarrierAlias carrierAlias = null)
    {
        // Quick path for a wrapped literal: its ESD and corrected ESD are copied, with zero used
        // when the literal has none.
        if (this.NodeUni != null && NodeUni is Number)
        {
            if (this.NodeUni.ESD != 0.0) this.ESD = this.NodeUni.ESD;
            else if (this.ESD != 0.0) this.ESD = 0.0;
            DualCorrectedEsd = NodeUni.DualCorrectedEsd != 0.0 ? NodeUni.DualCorrectedEsd : 0.0;
            return;
        }
        // Values tied to peak position, FWHM, X or HKL are given no propagated ESD.
        if (IsDependentOtherInternalVariable) { ESD = 0.0; DualCorrectedEsd = 0.0; return; }

        var nodesWithESD = new Queue<Node>();
        // The queue is filled by the virtual collector; the base version only walks down NodeUni.
        GetNodeWithESD(nodesWithESD);
        // With no contributing dependencies the value is exact, so the ESD and the corrected ESD
        // are both zero.
        if (nodesWithESD.Count == 0) { if (ESD != 0.0) ESD = 0.0; DualCorrectedEsd = 0.0; return; }
        // One EsdTerm for every dependency with a non-zero ESD, carrying the slope
        // ∂f/∂x = (f(x+h) - f(x-h)) / 2h; a NaN ESD makes the whole result NaN.
        var terms = new List<EsdTerm>(nodesWithESD.Count);
        while (nodesWithESD.Count > 0)
        {
            Node n = nodesWithESD.Dequeue();
            // One NaN dependency ESD makes both results NaN and stops before any probe runs.
            if (BaseLibrary.Numbers.NumbersMethods.IsNaN(n.ESD)) { ESD = double.NaN; DualCorrectedEsd = double.NaN; return; }
            if (n.ESD != 0.0)
            {
                // Errors raised while the value is perturbed are suppressed during the probe.
                bool priorProbe = NodeMethods.InEsdProbe;
                // The previous flag is saved and restored afterwards, so a probe nested inside
                // another probe does not end the outer one's suppression.
                NodeMethods.InEsdProbe = true;
                // Forward probe: n enters derivative mode with a positive step, the tree is
                // recached, and then evaluated.
                n.BeforeCalculeDerivative(carrierCalc, carrierRef, carrierAlias, false);
                PreCalculeNode();
                double plus = GetValue(carrierCalc, carrierRef, carrierAlias);
                // Backward probe with a negative step; CalculeDeltaDerivative still reads n's
                // unperturbed value even though n is in derivative mode.
                n.BeforeCalculeDerivative(carrierCalc, carrierRef, carrierAlias, true);
                PreCalculeNode();
                double minus = GetValue(carrierCalc, carrierRef, carrierAlias);
                // Leaving derivative mode and recaching restores the unperturbed tree, which the
                // one-sided fallback below relies on for its reference value.
                n.AfterCalculeDerivative(carrierCalc, carrierRef, carrierAlias);
                PreCalculeNode();
                double d;
                bool plusFinite = !double.IsNaN(plus);
                bool minusFinite = !double.IsNaN(minus);
                // Central difference when both probes return numbers.
                if (plusFinite && minusFinite)
                    d = (plus - minus) / (2.0 * n.DeltaDeriv);
                else if (plusFinite | minusFinite) // one-sided fallback near a domain boundary
                {
                    // If only the backward probe is NaN, the slope is (plus - reference) / |step|
                    // using the unperturbed value; with a value of 5 the step and divisor are
                    // 0.0005.
                    double reference = GetValue(carrierCalc, carrierRef, carrierAlias);
                    double dd = System.Math.Abs(n.DeltaDeriv);
                    d = plusFinite ? (plus - reference) / dd : (reference - minus) / dd;
                }
                else
                    d = double.NaN;
                NodeMethods.InEsdProbe = priorProbe;
                // Each term carries the slope with n's ESD and corrected ESD;
                // EsdPropagation.Propagate combines all terms into the two results.
                terms.Add(new EsdTerm(int.MinValue, d, n.ESD, n.DualCorrectedEsd));
            }
        }
        (double standard, double corrected) agg = EsdPropagation.Propagate(CollectionsMarshal.AsSpan(terms), null, null);
        ESD = agg.standard;
        DualCorrectedEsd = agg.corrected;
    }
    /// <summary>
    /// Collects the nodes of the tree that carry an ESD.
    /// </summary>
    internal virtual void GetNodeWithESD(Queue<Node> nodesWithESD)
    {
        // The base version adds nothing itself; only overrides can put nodes into the queue.
        if (NodeUni != null)
            NodeUni.GetNodeWithESD(nodesWithESD);
    }
    /// <summary>
    /// Change parameters of a Node to a variable dependet, so derivative might be calculated.
    /// </summary>
    public void BeforeCalculeDerivative(CarrierToCalcule carrierCalc,
        CarrierReflection carrierRef, CarrierAlias carrierAlias,
        bool isDerivNegative = false)
    {
        // On cancellation the node leaves derivative mode and, unless it is a Number or
        // VariableAlias, loses its ESD, then returns.
        if (pools.IsCancel)
        {
            if (ESD != 0.0 && this is not Number && this is not VariableAlias) ESD = 0.0;
            if (IsCalculeDerivativeNode) IsCalculeDerivativeNode = false;
            return;
        }
        // Nodes with a zero or NaN ESD are never perturbed, so their GetValue stays unchanged
        // during probes.
        if (ESD == 0.0 || BaseLibrary.Numbers.NumbersMethods.IsNaN(ESD)) return;
        CalculeDeltaDerivative(isDerivNegative);
        // A zero step would make the central difference divide by zero, so a step of the opposite
        // sign is tried.
        if (DeltaDeriv == 0.0) CalculeDeltaDerivative(!isDerivNegative);
        // From here on, GetValue adds DeltaDeriv to this node's value.
        IsCalculeDerivativeNode = true;
    }
    /// <summary>
    /// Restores the node after the derivative was calculated.
    /// </summary>
    public void AfterCalculeDerivative(CarrierToCalcule carrierCalc,
        CarrierReflection carrierRef, CarrierAlias carrierAlias)
    {
        // Only clears the flag; DeltaDeriv keeps its last value, which CalculeESD still reads
        // after this call.
        if (!IsCalculeDerivativeNode) return;
        IsCalculeDerivativeNode = false;
    }
    /// <summary>
    /// Calculates the step used to evaluate the derivative of this node.
    /// </summary>
    public virtual void CalculeDeltaDerivative(bool isDerivNegative = false)
    {
        double value;
        // Derivative mode is switched off around GetValue, so the step is based on the unperturbed
        // value rather than value + DeltaDeriv; the flag is then restored.
        if (IsCalculeDerivativeNode)
        {
            IsCalculeDerivativeNode = false;
            value = GetValue(null, null, null);
            IsCalculeDerivativeNode = true;
        }
        else
        {
            value = GetValue(null, null, null);
        }
        // The step is 0.01% of the value: 5 gives 0.0005. When that is at most 1e-12 in size, as
        // for 0 or for 1e-9 (which gives 1e-13), a fixed 1e-10 is used. A NaN value fails the
        // comparison and also gets 1e-10.
        if (System.Math.Abs(value * 0.0001) > 1.0E-12)
            DeltaDeriv = value * 0.0001;
        else DeltaDeriv = 1.0E-10;
        // Negation comes after the floor, so a backward step in the floor case is -1e-10.
        if (isDerivNegative) DeltaDeriv *= -1.0;
    }
    internal virtual void CleanESD()
    {
        // Children are cleared first, then this node's ESD is set to NaN.
        if (NodeUni != null) NodeUni.CleanESD();
        if (!BaseLibrary.Numbers.NumbersMethods.IsNaN(ESD)) ESD = double.NaN;
    }
    #endregion
    #region N8 - GetNodeString
    /// <summary>
    /// This method returns the equation that generated this node, essentially returns _objText
    /// Essa medtodo retorna a equação que deu origem ao nó, basicamente retorna _objText
    /// </summary>
    /// <returns></returns>
    public virtual string GetNodeString(bool isNumberHidden = false)
    {
        // With isNumberHidden, a node that wraps just a variable alias shows the alias's own
        // string instead of this node's text.
        if (isNumberHidden && NodeUni is VariableAlias) return NodeUni.GetNodeString(isNumberHidden);
        return _objText;
    }
    #endregion
    #region Others
    /// <summary>
    /// Compares values through Value, which in this class returns the cache, NaN until
    /// PreCalculeNode fills it; double.CompareTo orders NaN below every number. A null argument
    /// sorts this node after it; other types throw ArgumentException.
    /// </summary>
    public virtual int CompareTo(object obj)
    {
        if (obj == null) return 1;
        if (obj is Variable)
            return Value.CompareTo(((Variable)obj).Value);
        else if (obj is Node)
            return Value.CompareTo(((Node)obj).Value);
        else if (obj is double || obj is int || obj is short || obj is decimal || obj is decimal)
            return Value.CompareTo(Convert.ToDouble(obj, CultureInfo.InvariantCulture));
        else
            throw new ArgumentException("Object is not a double");
    }
    public bool IsEqual(Node node)
    {
        // Compares text only; node must not be null, and two unparsed nodes with null text count
        // as equal.
        return _objText == node._objText;
    }
    public virtual void VerifyVariableAlias()
    {
        // Forwards the alias check down the NodeUni chain.
        if (NodeUni != null)
            NodeUni.VerifyVariableAlias();
    }
    #endregion
    #region INode
    /// <summary>
    /// The single child; parsing sets it to the expression root, or to null when parsing fails.
    /// </summary>
    private Node nodeUni;
    /// <summary>
    /// To accessing int nodes
    /// </summary>
    internal Node NodeUni
    {
        get { return nodeUni; }
        set { nodeUni = value; }
    }

    
    #endregion
    #region IVDependent
    /// <summary>
    /// In this class Value reads the cache directly, so it is NaN before PreCalculeNode runs and
    /// for internally dependent nodes.
    /// </summary>
    protected virtual double Value { get{ return _value; } }
    /// <summary>
    /// Zero means exact and NaN means undefined; BeforeCalculeDerivative skips both.
    /// </summary>
    public virtual double ESD { get; protected set; }
    /// <summary>
    /// Corrected <see cref="ESD"/>. Defaults to NaN.
    /// </summary>
    public virtual double DualCorrectedEsd { get; protected set; } = double.NaN;

    /// <summary>
    /// Gets the list of variables that the node depends upon it is calculated using ProcessDependet
    /// </summary>
    public List<Variable> VariablesDependent { get; internal set; }
    /// <summary>
    /// Zero both before ProcessDependence has run and when the node depends on nothing.
    /// </summary>
    public int CountVariablesDependet => (VariablesDependent == null) ? 0 : VariablesDependent.Count;

    
    #region Block-override access and misuse enforcement
    /// <summary>
    /// Created on the first recorded error and null until then.
    /// </summary>
    private List<NodeError> _errors;
    public bool HasErrorLocal => _errors is { Count: > 0 };
    /// <summary>
    /// May be null when no error has been recorded.
    /// </summary>
    public IReadOnlyList<NodeError> LocalErrors => _errors;
    /// <summary>
    /// True if this node or any node down the NodeUni chain has an error.
    /// </summary>
    public bool HasErrorTree => HasErrorLocal || ChildrenHaveError;
    protected virtual bool ChildrenHaveError => NodeUni?.HasErrorTree ?? false;
    /// <summary>Record an error attributed to this node's own line and type.</summary>
    protected void RaiseGlobal(int line, int code, string objectType, string message)
    {
        // Probe evaluations record nothing, so a perturbed value outside a function's domain
        // leaves no error behind.
        if (NodeMethods.InEsdProbe) return;
        (_errors ??= new()).Add(new NodeError(
            NodeErrorChannel.Global, 0, line, code, objectType, message));
    }
    /// <summary>Record an error attributed to a specific node at a given
    /// enclosing-block level.</summary>
    protected void RaiseNode(int level, int line, int code, string objectType, string message)
    {
        if (NodeMethods.InEsdProbe) return;
        (_errors ??= new()).Add(new NodeError(
            NodeErrorChannel.NodeAssociated, level, line, code, objectType, message));
    }
    #endregion

    /// <summary>
    /// Each internal dependence flag is taken from the child, and a node without a child reports
    /// false.
    /// </summary>
    public virtual bool IsExpDependent => NodeUni?.IsExpDependent ?? false;
    public virtual bool IsXPeakDependent => NodeUni?.IsXPeakDependent ?? false;
    public virtual bool IsDReflectionDependent => NodeUni?.IsDReflectionDependent ?? false;
    public virtual bool IsIPeakDependent => NodeUni?.IsIPeakDependent ?? false;
    public virtual bool IsXDependent => NodeUni?.IsXDependent ?? false;
    public virtual bool IsHKLDependent => NodeUni?.IsHKLDependent ?? false;
    public virtual bool IsFwhmDependent => NodeUni?.IsFwhmDependent ?? false;
    public virtual bool IsInternalDependent
    {
        // Any of the seven flags makes the node internally dependent, which stops PreCalculeNode
        // from caching its value.
        get { return (IsExpDependent || IsXPeakDependent || IsDReflectionDependent || IsIPeakDependent || IsXDependent || IsFwhmDependent || IsHKLDependent); }
    }
    /// <summary>
    /// True when the value depends on no variable and on no internal value (a fixed number)
    /// </summary>
    public bool IsConstant => (VariablesDependent == null || VariablesDependent.Count == 0) && !IsInternalDependent;
    public virtual bool IsPeakDependent
    {
        // Like IsInternalDependent but without the Exp and X flags.
        get { return (IsXPeakDependent || IsDReflectionDependent || IsIPeakDependent || IsFwhmDependent || IsHKLDependent); }
    }
    public virtual bool IsFit
    {
        get 
        {
            // A null or empty dependence list gives false; otherwise the result is true as soon as
            // any dependent variable is fitted. Assignments through the setter are ignored.
            if (VariablesDependent == null || VariablesDependent.Count == 0) return false;
            for (int a = 0; a < VariablesDependent.Count; a++)
                if (VariablesDependent[a].IsFit) return true;
            return false;
        }
        protected set { }
    }
    public virtual bool IsCalculeDerivative
    {
        get
        {
            // The same any-of rule applied to the variables' IsCalculeDerivative; the setter
            // ignores assigned values.
            if (VariablesDependent == null || VariablesDependent.Count == 0) return false;
            for (int a = 0; a < VariablesDependent.Count; a++)
                if ((VariablesDependent[a].IsCalculeDerivative)) return true;
            return false;
        }
        set { }
    }
    /// <summary>
    /// Garante se o objeto avaliado está se comportando como node derivada e calculando os parametros necessários
    /// </summary>
    public virtual bool IsCalculeDerivativeNode { get; protected set; }
    /// <summary>
    /// Signed step set by CalculeDeltaDerivative and added by GetValue while the node is in
    /// derivative mode.
    /// </summary>
    public virtual double DeltaDeriv { get; protected set; }
    public virtual bool IsDependentOtherInternalVariable
    {
        get
        {
            // A subset of the internal flags (XPeak, FWHM, X, HKL) that CalculeESD treats as
            // giving zero ESD.
            if (IsXPeakDependent || IsFwhmDependent || IsXDependent || IsHKLDependent) return true;
            return false;
        }
    }

    #endregion
    #region INodeMath
    /// <summary>
    /// It is true when the object is a node but its first node dependent is a variable alias or a parenthesis 
    /// </summary>
    public virtual bool IsJustAVariableDecimal
    {
        get
        {
            // Only a child that is a VariableAlias or a Parenthesis is followed, recursively; a
            // literal or an operator child gives false at this level.
            if (nodeUni == null || !(nodeUni is VariableAlias || nodeUni is Parenthesis)) return false;
            return nodeUni.IsJustAVariableDecimal;
        }
    }
    #endregion
}
