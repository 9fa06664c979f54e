/*
 * Turns one parsed text object (its class word, parameter list, child block and line) into typed
 * PropertyBase parameters, named properties and child objects, and keeps them in step as the text
 * is edited. The constructor builds the fixed properties from the subclass's virtual tables and
 * then calls Process. Update calls Process again with new fields. Process compares the new fields
 * with the stored ones. If they changed, it matches the written parameters against the allowed
 * type combinations, applies that combination's limits, sends each block entry to a property or a
 * child, checks the counts and runs the subclass hooks. If they did not change, it only moves line
 * numbers and rechecks alias variables. Public tree walks then gather nodes, dependent variables
 * and refinable flags, and drive pre-calculation down through all children.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using BaseLibrary.Collections;
using BaseLibrary.Text;
using Pelrenia.Basic;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.ProcessCodeBasic;
using static Pelrenia.ProcessCodeBasic.ProcessTextServices;

namespace Pelrenia.Objects;
#pragma warning disable IDE1006
/// <summary>
/// Base for parsed objects: a subclass describes its shape by overriding the virtual tables
/// (parameter combinations, property names and types, limits, child counts) and the hook methods,
/// while this class does the matching, counting and bookkeeping with them.
/// </summary>
public class ObjectBase
{
    #region Methods

    //  Dos Protected Properties:
    protected IPools pools
    {
        get
        {
            // Reads through ObjectFields, so it gives the pools of the fields stored most
            // recently. Until Process stores the first fields it does not reflect the constructor
            // argument, which is why InitializeProperties receives the pools as a parameter.
            return ObjectFields.pools;
        }
    }

    protected IProcessTextServices textServices
    {
        get
        {
            // Text helpers come from the same pools, so they share the same precondition:
            // ObjectFields must already hold fields with pools.
            return pools.TextServices;
        }
    }
    
    protected ObjectFields ObjectFields
    {
        // Holds the last fields this object accepted. Process, VerifyObjectChangedBeforeProcess
        // and RelocateLines replace it, and every later comparison is made against this value.
        get { return _objectFields; }
        set { _objectFields = value; }
    }

    // As Protected Properties não são atribuíveis pelo Dreamflow, elas quem são determinados por um método próprio do ObjectsBasic:
    protected virtual bool[] Dependences
    {
        // Passed unchanged to every property and parameter this class constructs. A subclass
        // overrides it to give its members a different set of flags.
        get { return _dependences; }
    }
    /// <summary>
    /// Shared by all instances that do not override Dependences: nine flags, one per level kind
    /// named beside it. Being static, it must not be changed at runtime, or every object would see
    /// the change.
    /// </summary>
    private static readonly bool[] _dependences =
    [
        false,  // terminalLevelFloat
        false,  // terminalLevelInt
        false,  // terminalLevelString
        false,  // terminalLevelBool
        false,  // terminalLevelArrayFloat
        false,  // terminalLevelArrayInt
        true,   // sameTerminalLevel
        true,   // highTerminalLevel
        true    // lowTerminalLevel
    ];


    /// <summary>
    /// Outer index is one accepted combination and inner index is the type at each parameter
    /// position. A null combination means an empty parameter list is accepted. Infinity as the last
    /// element means the type just before it may repeat any number of times, so [Float, Infinity]
    /// accepts one or more floats.
    /// </summary>
    protected virtual Enumerators.PropertyType[][] ParametersType
    {
        get { return _paramtersType; }
    }
    /// <summary>
    /// Never assigned here, so the base property returns null and ProcessParameter reports an error
    /// for any parameter written on an object that does not override ParametersType.
    /// </summary>
    private static Enumerators.PropertyType[][] _paramtersType;


    protected virtual string[][] ParametersIdentifier
    {
        // Rows line up with ParametersType rows. VerifyAmountParameters copies the row of the
        // chosen combination into IdentifiersParm once exactly one combination remains.
        get { return _parameterIdentifier; }
    }
    private static string[][] _parameterIdentifier;


    protected virtual (int, object)[][] ParameterDefault
    {
        // One row per combination in ParametersType order, each entry being (parameter position,
        // default). Only row iParam is used. If that row is null, every parameter gets
        // SetDefault(null).
        get
        {
            return _parameterDefault;
        }
    }
    private static (int, object)[][] _parameterDefault;


    protected virtual (int, object, bool)[][] ParameterMin
    {
        // The outer index is the combination index iParam that VerifyAmountParameters chose. A
        // null row for that combination clears every parameter's minimum with SetMin(null, false).
        get
        {
            return _parameterMin;
        }
    }
    // // Retorna um array que: Inteiro armazena a posição do Parâmetro que deseja definir o minimo, Node: Para definir expressões em forma de
    // // Nodes, bool: indica se é inclusivo, vai incluir ou não esse valor mínimo que será definido.
    private static (int, object, bool)[][] _parameterMin;
    

    protected virtual (int, object, bool)[][] ParameterMax
    {
        // Indexed like ParameterMin. A null row for the chosen combination clears every maximum
        // with SetMax(null, false).
        get
        {
            return _parameterMax;
        }
    }
    // // Retorna um array que: Inteiro armazena a posição do Parâmetro que deseja definir o máximo, Node: Para definir expressões em forma de
    // // Nodes, bool: indica se é inclusivo, vai incluir ou não esse valor máximo que será definido.
    private static (int, object, bool)[][] _parameterMax;


    protected virtual (int, object)[][] ParameterDeny
    {
        // Per combination, (parameter position, denied value) pairs. A null row for the chosen
        // combination resets every parameter with SetDeny(null).
        get { return _parameterDeny; }
    }
    private static (int, object)[][] _parameterDeny;


    protected virtual (int, object)[][] ParameterPossibilities
    {
        // Per combination, (parameter position, allowed values). Unlike the other tables, the
        // spread onto repeated parameters starts one entry earlier for Infinity combinations (see
        // ProcessAllParameters).
        get { return _parameterPossibilities; }
    }
    private static (int, object)[][] _parameterPossibilities;


    protected virtual (int, bool[])[][] ParameterDependences
    {
        // Per combination, (parameter position, flags) pairs that replace the shared Dependences
        // of single parameters. A null row for the chosen combination gives every parameter
        // SetDependences(null).
        get
        {
            return _parameterSpecificDependences;
        }
    }
    private static (int, bool[])[][] _parameterSpecificDependences;


    protected virtual Enumerators.PropertyType[] PropertiesType
    {
        // One type per named block property. Its length sizes Properties and CountProperties, and
        // position i pairs with PropertyNames[i]. Null means the object has no block properties.
        get { return _propertyTypes; }
    }
    private static Enumerators.PropertyType[] _propertyTypes;


    protected virtual string[] PropertyNames
    {
        // Matched against block entries ignoring case in ProcessProperty, so "Color" and "color"
        // hit the same slot.
        get { return _propertyNames; }
    }
    private static string[] _propertyNames;


    protected virtual (int, object)[] PropertyDefault
    {
        // (property index, default) pairs applied once, at construction, by InitializeProperties.
        // Item1 must be a valid index into PropertiesType.
        get
        {
            return _propertyDefault;
        }
    }
    private static (int, object)[] _propertyDefault;


    protected virtual (int, object, bool)[] PropertyMin
    {
        // Applied only at construction, like the other Property* tables. Edits to the text do not
        // reapply them.
        get
        {
            return _propertyMin;
        }
    }
    // Retorna um array que: Inteiro armazena a posição da Propriedade  que deseja definir o mínimo, Node: Para definir expressões em forma de
    // Nodes, bool: indica se é inclusivo, vai incluir ou não esse valor mínimo que será definido.
    private static (int, object, bool)[] _propertyMin;

    protected virtual (int, object, bool)[] PropertyMax
    {
        get
        {
            // Same shape and timing as PropertyMin, applied through SetMax.
            return _propertyMax;
        }
    }
    // Retorna um array que: Inteiro armazena a posição da Propriedade  que deseja definir o máximo, Node: Para definir expressões em forma de
    // Nodes, bool: indica se é inclusivo, vai incluir ou não esse valor máximo que será definido.
    private static (int, object, bool)[] _propertyMax;

    protected virtual (int, object)[] PropertyDeny
    {
        // (property index, denied value) pairs applied once at construction through SetDeny.
        get { return _propertyDeny; }
    }
    private static (int, object)[] _propertyDeny;


    protected virtual (int, object)[] PropertyPossibilities
    {
        // (property index, allowed values) pairs applied once at construction through
        // SetPossibilities.
        get { return _propertyPossibilities; }
    }
    private static (int, object)[] _propertyPossibilities;


    protected virtual (int, bool[])[] PropertyDependences
    {
        get
        {
            // (property index, flags) pairs that replace the shared Dependences for single
            // properties, applied at construction.
            return _propertySpecificDependences;
        }
    }
    private static (int, bool[])[] _propertySpecificDependences;


    protected virtual ObjectBase[] ChildrenDefault
    {
        // Fallback for each child slot. VerifyCountChildren restores it when a slot was not
        // written. If a subclass leaves it null, InitializeProperties makes an array of nulls, so
        // an absent child becomes null.
        get;
        private set;
    }


    // Utilities:
    protected List<PropertyBase> Parameters;
    /// <summary>
    /// Created once, with indices matching PropertiesType. Later passes update the same instances
    /// in place instead of creating new ones.
    /// </summary>
    protected PropertyBase[] Properties;
    /// <summary>
    /// One slot per TotalChildren, all null when allocated. Slots are meant to be filled by a
    /// subclass's ProcessChildren.
    /// </summary>
    protected ObjectBase[] Children;
    /// <summary>
    /// One list per TotalChildrenList kind. VerifyCountChildren sets a list to null when none of
    /// its entries were counted in the pass.
    /// </summary>
    protected List<ObjectBase>[] ChildrensList;

    /// <summary>
    /// How many times each property name appeared in the current block. It is reset before every
    /// changed pass, and a count above 1 is reported as a repeated word.
    /// </summary>
    protected int[] CountProperties
    {
        get;
        set;

    }

    /// <summary>
    /// Per-slot counts for Children. ResetCountChildren zeroes them and VerifyCountChildren reads
    /// them: 0 falls back to ChildrenDefault, and more than 1 is reported.
    /// </summary>
    protected int[] CountChildren;

    /// <summary>
    /// Per-list counts. VerifyCountChildren trims each list to this many entries, or drops the list
    /// when the count is 0.
    /// </summary>
    protected int[] CountChildrenList;


    // Utilities Private such as Parameterws:
    protected virtual int TotalChildren
    {
        get
        {
            // The base has no child slots, so InitializeProperties allocates no Children,
            // ChildrenDefault or CountChildren unless a subclass returns a positive number.
            return 0;
        }
    }


    protected virtual int TotalChildrenList
    {
        get
        {
            // With 0, no ChildrensList is allocated and the base AssignChildrenList does not
            // throw.
            return 0;
        }
    }


    // Características de Verificação do InicializeChildren:
    protected bool isError;
    /// <summary>
    /// Set by VerifyObjectChangedBeforeProcess on each pass. changedObject chooses between full
    /// processing and line relocation, and changedParameters chooses between reparsing parameters
    /// and only moving their lines.
    /// </summary>
    private bool changedObject, changedParameters, changedBlock;

    // // Parameters:
    protected Enumerators.PropertyType[][] PossibilitiesParam;
    /// <summary>
    /// Identifier row of the single chosen combination, exposed through GetIdentifierParameters. It
    /// keeps its earlier value when no single combination is chosen.
    /// </summary>
    protected string[] IdentifiersParm;
    /// <summary>
    /// Row of ParametersType chosen by VerifyAmountParameters, or -1 when none (including the
    /// accepted empty list). ProcessAllParameters applies limits only when it is 0 or more.
    /// </summary>
    protected int iParam;
    /// <summary>
    /// Per-type tallies of the parameters written in this pass. ProcessAllParameters zeroes them,
    /// ProcessParameter increments them, and VerifyAmountParameters compares them with each
    /// combination's own tallies.
    /// </summary>
    private int countDecinmalPar, countPar, countBoolPar, countStrPar, countAFloatPar, countAIntPar, countIntPar, countEnum;

    // Atributos B/c declarados na classe ObjectBase e sem a classe pertencebtes:
    protected int _dump;

    // Atributos BD/c declarados na classe ObjectBase e com a classe pertencentes:
    ObjectFields _objectFields;
    #endregion

    #region Full_Properties
    public virtual string ObjectClass
    {
        get
        {
            // Falls back to the runtime type name when the text gave a blank class. For example, a
            // subclass named Axis with empty ObjectFields.ObjectClass reports "Axis". The result
            // names this object in every error message written here.
            return string.IsNullOrWhiteSpace(this.ObjectFields.ObjectClass) ? this.GetType().Name : this.ObjectFields.ObjectClass;
        }
    }

    /// <summary> Nome da classe usado para montar a mensagem de ajuda/sintaxe quando esta classe for referenciada. Por padrão devolve
    /// <see cref="ObjectClass"/>.
    /// </summary>
    public virtual string SyntaxName
    {
        get
        {
            return ObjectClass;
        }
    }

    /// <summary> Classe "pai" lógica desta classe, usada na montagem da mensagem de sintaxe. Por padrão é nula; subclasses
    /// sobrescrevem isto para apontar a classe-pai lógica.
    /// </summary>
    public virtual string SyntaxParent
    {
        get
        {
            return null;
        }
    }

    public int Line
    {
        // Comes from the stored fields, so it follows relocation when lines move after edits.
        get { return this.ObjectFields.Line; }
    }
    #endregion

    #region IsMethods
    protected virtual int TerminalLevel
    {
        get
        {
            // Properties and parameters are created one level deeper, TerminalLevel + 1, which is
            // 2 for the base.
            return 1;
        }
    }

    public bool ChangedObjText(ObjectFields fields)
    {
        // True whenever the given fields are not equal to the stored ones under
        // ObjectFields.Equals. This is the same test Process uses to decide on a full pass.
        return !this.ObjectFields.Equals(fields);
    }

    #endregion

    #region Constructors
    public ObjectBase(ObjectFields fields)
    {
        // A virtual call made from the constructor. It runs before the derived constructor body
        // (derived field initializers have already run), so overrides must not rely on state set
        // in that body.
        this.BeforeProcessAnything();

        if (isError)
            isError = false;
        // The pools are taken from the argument because ObjectFields is still unset here. It is
        // first stored inside Process, and the properties need pools to be constructed.
        this.InitializeProperties(fields.pools);
        // Process runs after the properties exist, because ProcessBlock updates Properties[i] in
        // place.
        this.Process(fields);
    }


    /// <summary>
    /// Builds the fixed property set and child arrays from the subclass tables, then applies the
    /// construction-time default, possibilities, min, max, deny and dependence settings in that
    /// order.
    /// </summary>
    private void InitializeProperties(IPools pools)
    {
        if (PropertiesType != null)
        {
            Properties = new PropertyBase[PropertiesType.Length];
            CountProperties = new int[this.PropertiesType.Length];
            // Properties must exist before the tables below index into them by Item1. An Item1
            // outside PropertiesType would throw IndexOutOfRangeException.
            this.ConstructProperties(pools);

            for (int i = 0; i < this.PropertyDefault?.Length; i++)
            {
                // Returns early when the pools report cancellation, leaving the later settings
                // unapplied. Only the first two loops check this.
                if (pools.IsCancel)
                    return;
                this.Properties[this.PropertyDefault[i].Item1].SetDefault(PropertyDefault[i].Item2);
            }

            for (int i = 0; i < PropertyPossibilities?.Length; i++)
            {
                if (pools.IsCancel)
                    return;
                this.Properties[this.PropertyPossibilities[i].Item1].SetPossibilities(PropertyPossibilities[i].Item2);
            }

            for (int i = 0; i < PropertyMin?.Length; i++)
                this.Properties[this.PropertyMin[i].Item1].SetMin(PropertyMin[i].Item2, PropertyMin[i].Item3);

            for (int i = 0; i < PropertyMax?.Length; i++)
                this.Properties[this.PropertyMax[i].Item1].SetMax(PropertyMax[i].Item2, PropertyMax[i].Item3);

            for (int i = 0; i < PropertyDeny?.Length; i++)
                this.Properties[this.PropertyDeny[i].Item1].SetDeny(PropertyDeny[i].Item2);

            for (int i = 0; i < PropertyDependences?.Length; i++)
                this.Properties[this.PropertyDependences[i].Item1].SetDependences(PropertyDependences[i].Item2);
        }

        // Arrays are sized from the virtual totals read at construction, so those totals must not
        // change during the object's life.
        if (this.TotalChildren > 0)
        {
            Children = new ObjectBase[this.TotalChildren];
            // An override that already supplies ChildrenDefault keeps it. Otherwise every slot
            // defaults to null.
            if (ChildrenDefault == null)
            {
                ChildrenDefault = new ObjectBase[this.TotalChildren];
            }
            CountChildren = new int[this.TotalChildren];
        }

        if (this.TotalChildrenList > 0)
        {
            this.ChildrensList = new List<ObjectBase>[this.TotalChildrenList];
            CountChildrenList = new int[this.TotalChildrenList];
        }
    }


    /// <summary>
    /// Instancia cada propriedade conforme o tipo definido em <see cref="PropertiesType"/>.
    /// </summary>
    private void ConstructProperties(IPools pools)
    {
        // Maps each declared type to its property class: Float becomes PropertyDecimal and
        // ArrayFloat becomes PropertyArrayDecimal. Types without a case, such as Infinity, leave
        // that slot null. The -1 argument is where parameters pass their zero-based position
        // instead.
        for (int i = 0; i < this.PropertiesType.Length; i++)
        {
            switch (this.PropertiesType[i])
            {
                case Enumerators.PropertyType.Float:
                    this.Properties[i] = new PropertyDecimal(new ObjectFields(pools), this.TerminalLevel + 1, -1, this.Dependences);
                    break;
                case Enumerators.PropertyType.Int:
                    this.Properties[i] = new PropertyInteger(new ObjectFields(pools), this.TerminalLevel + 1, -1, this.Dependences);
                    break;
                case Enumerators.PropertyType.String:
                    this.Properties[i] = new PropertyString(new ObjectFields(pools), this.TerminalLevel + 1, -1, this.Dependences);
                    break;
                case Enumerators.PropertyType.Bool:
                    this.Properties[i] = new PropertyBoolean(new ObjectFields(pools), this.TerminalLevel + 1, -1, this.Dependences);
                    break;
                case Enumerators.PropertyType.ArrayFloat:
                    this.Properties[i] = new PropertyArrayDecimal(new ObjectFields(pools), this.TerminalLevel + 1, -1, this.Dependences);
                    break;
                case Enumerators.PropertyType.ArrayInt:
                    this.Properties[i] = new PropertyArrayInteger(new ObjectFields(pools), this.TerminalLevel + 1, -1, this.Dependences);
                    break;
                case Enumerators.PropertyType.Enum:
                    this.Properties[i] = new PropertyEnumerator(new ObjectFields(pools), this.TerminalLevel + 1, -1, this.Dependences);
                    break;
            }
        }
    }
    #endregion
    #region DreamFlow
    public virtual void Update(ObjectFields fields)
    {
        // Clears the error flag left by the previous pass, so the parsing steps start from a clean
        // state before Process runs again.
        if (this.isError)
            this.isError = false;

        this.Process(fields);
    }

    private void VerifyObjectChangedBeforeProcess(ObjectFields fields)
    {
        // Equal fields mean nothing changed. The nested test catches a stored value that still has
        // no pools and no class, as before any fields were stored, and adopts the incoming fields
        // so that pools resolves.
        if (this.ObjectFields.Equals(fields))
        {
            if (this.ObjectFields.pools == null && this.ObjectFields.ObjectClass == null)
            {
                this.ObjectFields = fields;
            }
            this.changedObject = false;
        }
        else
        {
            this.changedObject = true;

            // Parameters and block children are compared separately, so a change inside the block
            // alone does not trigger a parameter reparse.
            this.changedParameters = !ObjectFields.EqualsParameters(fields.Parameters, this.ObjectFields.Parameters);
            this.changedBlock = !ObjectFields.EqualsChildren(fields.Children, this.ObjectFields.Children);

            // Stored only after both comparisons, since they need the old Parameters and Children.
            this.ObjectFields = fields;
        }
    }


    /// <summary>
    /// Faz o processamento das propriedades de <see cref="ObjectBase"/> e classes filhas, com intuito de instanciar os nós
    /// matemáticos.
    /// </summary>
    private void Process(ObjectFields fields)
    {
        // Order matters: the change flags and the stored fields must be set before pools is read.
        // Cancellation is checked after each early step.
        this.VerifyObjectChangedBeforeProcess(fields);
        if (pools.IsCancel)
            return;
        this.AllwaysBeforeProcess();
        if (pools.IsCancel)
            return;

        // Se algum dos parâmetros do ObjectBasic mudou...
        if (!string.IsNullOrWhiteSpace(fields.ObjectClass) && this.changedObject)
        {
            // Runs only on the full path, when the text has a class and differs from the stored
            // fields.
            this.BeforeProcess();

            // Se os parâmetros não mudaram, apenas atualiza a linha das instâncias de PropertyBase existentes:
            if (this.changedParameters)
            {
                // A full reparse rebuilds or reuses the parameter instances and picks the
                // combination. If the parameters are unchanged, the existing ones only get their
                // line moved, keeping their nodes.
                this.ProcessAllParameters();
            }
            else
            {
                for (int i = 0; Parameters?.Count > i; i++)
                    Parameters[i]?.RelocateLine(fields);
            }

            // The counts must be zero before ProcessBlock, because ProcessProperty and the
            // subclass ProcessChildren increment them.
            this.ResetCountProperties();
            this.ResetCountChildren();

            this.ProcessBlock();

            // Count checks are skipped after a parameter error, so a bad parameter line does not
            // also reset properties or report repeats.
            if (!this.isError)
                this.VerifyCountProperty();

            // Runs even after an error. The base throws NotImplementedException whenever
            // CountChildrenList has entries, so any subclass with TotalChildrenList above 0 must
            // override it.
            AssignChildrenList();

            if (!this.isError)
                this.VerifyCountChildren();

            // Dependences are worked out only after all parameters and block properties hold their
            // new values.
            if (!this.isError)
                this.ProcessDependence();

            PosProcess();

            if (pools.IsCancel)
                return;

            // The object's own VerifyProcess runs first, then each parameter and property's, and
            // AfterProcess comes last.
            VerifyProcess();
            for (int i = 0; Parameters?.Count > i; i++)
                Parameters[i].VerifyProcess();
            for (int i = 0; Properties?.Length > i; i++)
                Properties[i].VerifyProcess();

            AfterProcess();
        }
        else
        {
            // Reached when nothing changed, or when the text has a blank class. Only the unchanged
            // case relocates lines, but both store the new fields and rerun the count checks.
            if (!this.changedObject)
                this.RelocateLines(fields);
            this.ObjectFields = fields;
            this.VerifyCountProperty();
            this.VerifyCountChildren();
            // Rechecks alias variables across the whole subtree without reparsing anything.
            this.VerifyVariablesAliasInAllNodes();
            PosProcess();
        }
        // Runs on both paths unless cancellation returned earlier.
        AllwaysAfterProcess();
    }


    /// <summary>
    /// Percorre os filhos do bloco do <see cref="ObjectFields"/> e tenta processá-los como propriedades ou como filhos; caso nenhum
    /// dos dois aceite o filho, é escrito um erro.
    /// </summary>
    private void ProcessBlock()
    {
        // An empty or missing block leaves the counts at zero, so the later checks reset
        // properties and restore default children.
        if (this.ObjectFields.Children == null || this.ObjectFields.Children.Count == 0)
        {
            return;
        }
        for (int i = 0; i < this.ObjectFields.Children.Count; i++)
        {
            // An entry is tried as a property first and as a child only if no property name
            // matched. Entries with a null class, or whose class word names a variable, are
            // skipped without any error.
            if (this.ObjectFields.Children[i].ObjectClass != null &&
                !Variable.IsWordVariable(this.ObjectFields.Children[i].ObjectClass, pools) &&
                !this.ProcessProperty(this.ObjectFields.Children[i]))
            {
                if (!this.ProcessChildren(this.ObjectFields.Children[i]))
                {
                    // Entries accepted by neither path are reported at their own line, with a code
                    // and message looked up from their class word.
                    var (errorCode, errorMsg) = ErrorMethods.GetObjectsError(this.ObjectFields.Children[i].ObjectClass);
                    this.pools.ErrorsWrite(this.ObjectFields.Children[i].Line, errorCode, this.ObjectFields.Children[i].ObjectClass, errorMsg);
                }
            }
        }
    }

    /// <summary>
    /// Acha os parâmetros que são idênticos mas deslocados, pois houve inserção ou remoção de linha do Dreamflow e então com base nisso
    /// atualiza os campos Line dos filhos.
    /// </summary>
    private void RelocateLines(ObjectFields newFields)
    {
        // The map is keyed by old line number and holds fields that moved. When it is null nothing
        // is relocated.
        Dictionary<int, ObjectFields> map = ObjectFields.MapMovedLines(this.ObjectFields, newFields);
        if (map != null)
            this.RelocateLines(map, new HashSet<ObjectBase>(ReferenceEqualityComparer.Instance));
    }


    /// <summary>
    /// Walks the whole tree once, moving each object's stored fields and its members' lines. The
    /// visited set compares by reference, so an object reachable twice is handled once and cycles
    /// end.
    /// </summary>
    private void RelocateLines(IReadOnlyDictionary<int, ObjectFields> map, HashSet<ObjectBase> visited)
    {
        if (!visited.Add(this))
            return;

        // Only an object whose exact fields reappear at a new line is moved, and its parameters
        // follow it to the new line.
        if (TryGetMovedEntry(map, this.ObjectFields, out ObjectFields moved))
        {
            this.ObjectFields = moved;
            for (int i = 0; i < Parameters?.Count; i++)
                Parameters[i]?.RelocateLine(moved);
        }

        // Properties get the whole map, since each property holds its own line.
        for (int i = 0; i < Properties?.Length; i++)
            Properties[i]?.RelocateLines(map);

        // Hook for subclasses that keep extra line numbers of their own. It runs after parameters
        // and properties are moved and before the children.
        RelocateOwnLines(map);

        for (int i = 0; i < Children?.Length; i++)
            Children[i]?.RelocateLines(map, visited);

        for (int k = 0; k < ChildrensList?.Length; k++)
        {
            List<ObjectBase> list = ChildrensList[k];
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                    list[i]?.RelocateLines(map, visited);
            }
        }
    }

    internal static bool TryGetMovedEntry(IReadOnlyDictionary<int, ObjectFields> map, ObjectFields current, out ObjectFields moved)
    {
        if (current.ObjectClass != null && map.TryGetValue(current.Line, out moved) && current.Equals(moved))
            return true;

        // The out value must be assigned on failure, and callers only read it after a true return.
        moved = default;
        return false;
    }

    protected virtual void RelocateOwnLines(IReadOnlyDictionary<int, ObjectFields> map)
    {
    }

    /// <summary>
    /// Retorna a linha para a qual a expressão em <paramref name="line" /> se moveu (a mesma expressão, só em outra linha), ou a própria posição antiga
    /// caso ela não tenha se movido.
    /// </summary>
    protected static int RelocatedLine(IReadOnlyDictionary<int, ObjectFields> map, int line, string objectClass)
    {
        return map.TryGetValue(line, out ObjectFields moved) && string.Equals(moved.ObjectClass, objectClass, StringComparison.OrdinalIgnoreCase) ? moved.Line : line;
    }



    /// <summary>
    /// Faz a chamada do método ProcessDependence() dos parâmetros e propriedades para identificar as dependencias que há entre eles.
    /// </summary>
    private void ProcessDependence()
    {
        // Parameters are handled before properties, each only for its own dependences. Null
        // entries are skipped.
        for (int i = 0; Parameters?.Count > i; i++)
            Parameters[i]?.ProcessDependence();
        for (int i = 0; Properties?.Length > i; i++)
            Properties[i]?.ProcessDependence();
    } 


    /// <summary>
    /// Recupera a lista de nós que estão contidas dentro do <see cref="List{Parameters}"/> da classe <see cref="ObjectBase"/>, e retorna o conjunto  de nós
    /// contidos dentro dessa lista.
    /// </summary>
    /// <returns>Lista contendo os nós recuperados da propriedade <see cref="List{Parameters}"/> de <see cref="ObjectBase"/>.</returns>
    protected List<Node> GetNodesFromParameters()
    {
        // Returns null, not an empty list, when no parameter list exists. Parameters marked IsNull
        // are skipped and only decimal kinds give nodes, so parameters (x, [a, b], true) give [x,
        // a, b].
        if (Parameters == null)
            return null;
        else
        {
            List<Node> listNode = new List<Node>();
            foreach (PropertyBase parameter in Parameters)
            {
                if (parameter.IsNull)
                    continue;
                if (parameter is PropertyDecimal)
                {
                    listNode.Add((parameter as PropertyDecimal).Value);
                }
                else if (parameter is PropertyArrayDecimal)
                {
                    // Array parameters are flattened node by node, in array order.
                    ArrayDecimal arrayFloatNode = (parameter as PropertyArrayDecimal).Value;
                    for (int i = 0; i < arrayFloatNode.Count; i++)
                        listNode.Add(arrayFloatNode.GetNode(i));
                }
            }
            return listNode;
        }
    }
    #endregion
    #region Abstracts
    /// <summary> Função chamada no construtor antes de qualquer processamento. </summary>
    protected virtual void BeforeProcessAnything()
    {
    }
    /// <summary> Função chamada sempre antes de processar tudo. </summary>
    protected virtual void AllwaysBeforeProcess()
    {
    }
    /// <summary>
    /// Chamado antes de processar os parâmetros e o bloco, quando o objeto foi alterado.
    /// </summary>
    protected virtual void BeforeProcess()
    {

    }
    /// <summary>
    /// Atribui um valor não nulo para <see cref="List{ObjectBase}"/> que é indentificado pelo ObjectsBasic, para ser verificado posteriormente e se ainda for nulo significa que algum erro
    /// aconteceu durante o processamento do DreamFlow.
    /// </summary>
    protected virtual void AssignChildrenList()
    {
        // A guard that forces subclasses with child lists to supply their own assignment, since
        // the base cannot know how to fill them.
        if (this.CountChildrenList?.Length > 0)
            throw new NotImplementedException("AfterProcess() não foi implementado para ChildrenList");
    }
    /// <summary>
    /// Last step of every Process call that was not cancelled, on both paths.
    /// </summary>
    protected virtual void AllwaysAfterProcess()
    {
    }
    /// <summary>
    /// Runs only on the full path, after all VerifyProcess calls.
    /// </summary>
    protected virtual void AfterProcess()
    {
    }
    /// <summary>
    /// Object-level check, run before the parameters' and properties' own VerifyProcess.
    /// </summary>
    protected virtual void VerifyProcess()
    {
    }
    /// <summary>
    /// Runs on both paths, after dependences on the full path and after alias checks otherwise.
    /// </summary>
    protected virtual void PosProcess()
    {
    }
    #endregion
    #region Parameters
    /// <summary>
    ///  Processa todos os parâmetros e aplica os valores padrão, mínimos, máximos, proibidos, possibilidades e dependências da combinação
    ///  de parâmetros escolhida. Exemplo: em ax.new Chart(x), os parâmetros seriam o bloco (x).
    /// </summary>
    private void ProcessAllParameters()
    {
        // All tallies restart at zero because ProcessParameter counts every written parameter
        // again.
        this.countPar = this.countDecinmalPar = countAFloatPar = countAIntPar = countBoolPar = countIntPar = countStrPar = countEnum = 0;
        this.ProcessParameter();
        if (this.isError)
            return;
        // Drops instances left over from a longer earlier text. If three parameters existed and
        // two are written now, index 2 is removed.
        if (this.Parameters != null && Parameters.Count > this.countPar)
        {
            Parameters.RemoveRange(this.countPar, this.Parameters.Count - this.countPar);
        }
        if (this.isError)
            return;

        // Narrows to one combination and sets iParam. A null PossibilitiesParam afterwards means
        // it was rejected and an error was already written.
        this.VerifyAmountParameters();
        if (this.isError)
            return;

        if (this.PossibilitiesParam == null)
            return;

        // Applied only for a chosen combination. The empty-list case has iParam -1 and leaves the
        // parameters untouched.
        if (this.iParam >= 0 && this.Parameters != null)
        {
            if (this.ParameterDefault != null)
            {
                // ParameterDefault: 
                if (ParameterDefault[this.iParam] != null)
                {
                    for (int i = 0; i < ParameterDefault[this.iParam].Length; i++)
                    {
                        // An entry is applied to its own Item1 position, except the entry whose
                        // index reaches the last slot of an Infinity combination. That entry's
                        // value, the row's last, goes to every parameter from that index on. With
                        // [Float, Float, Infinity] and four parameters, entries 0 and 1 apply by
                        // Item1, and entry 2 sets parameters 2 and 3.
                        if (i < this.ParametersType[this.iParam].Length - 1 || this.ParametersType[this.iParam].Last() != Enumerators.PropertyType.Infinity)
                        {
                            this.Parameters[ParameterDefault[this.iParam][i].Item1].SetDefault(ParameterDefault[this.iParam][i].Item2);
                        }
                        else//  PropertyType.Infinity = width, center, centered
                        {
                            for (int ii = i; ii < Parameters.Count; ii++)
                            {
                                Parameters[ii].SetDefault(ParameterDefault[this.iParam].Last().Item2);
                            }

                        }
                    }
                }
                else
                {
                    // A null row means the combination has no defaults, so every existing
                    // parameter is cleared.
                    for (int i = 0; i < this.Parameters.Count; i++)
                    {
                        this.Parameters[i].SetDefault(null);
                    }
                }
            }

            if (this.ParameterMin != null)
            {
                // ParameterMin:
                if (ParameterMin[this.iParam] != null)
                {
                    for (int i = 0; i < ParameterMin[iParam].Length; i++)
                    {
                        // Same spreading rule as the defaults, with the inclusive flag carried
                        // along. A null row clears every minimum.
                        if (i < this.ParametersType[this.iParam].Length - 1 || this.ParametersType[this.iParam].Last() != Enumerators.PropertyType.Infinity)
                        {
                            this.Parameters[ParameterMin[this.iParam][i].Item1].SetMin(ParameterMin[this.iParam][i].Item2, ParameterMin[this.iParam][i].Item3);
                        }
                        else
                        {
                            for (int ii = i; ii < Parameters.Count; ii++)
                            {
                                Parameters[ii].SetMin(ParameterMin[this.iParam].Last().Item2, ParameterMin[this.iParam].Last().Item3);

                            }
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < this.Parameters.Count; i++)
                    {
                        this.Parameters[i].SetMin(null, false);
                    }
                }
            }

            if (this.ParameterMax != null)
            {
                // ParameterMax:
                if (ParameterMax[this.iParam] != null)
                {
                    for (int i = 0; i < ParameterMax[this.iParam].Length; i++)
                    {
                        // Same spreading rule for maxima. A null row clears every maximum.
                        if (i < this.ParametersType[this.iParam].Length - 1 || this.ParametersType[this.iParam].Last() != Enumerators.PropertyType.Infinity)
                        {
                            this.Parameters[ParameterMax[this.iParam][i].Item1].SetMax(ParameterMax[this.iParam][i].Item2, ParameterMax[this.iParam][i].Item3);

                        }
                        else
                        {
                            for (int ii = i; ii < Parameters.Count; ii++)
                            {
                                Parameters[ii].SetMax(ParameterMax[this.iParam].Last().Item2, ParameterMax[this.iParam].Last().Item3);

                            }
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < this.Parameters.Count; i++)
                    {
                        this.Parameters[i].SetMax(null, false);
                    }
                }
            }

            if (this.ParameterDeny != null)
            {
                // ParameterDeny:
                if (ParameterDeny[this.iParam] != null)
                {
                    for (int i = 0; i < ParameterDeny[this.iParam].Length; i++)
                    {
                        // Same spreading rule for denied values. A null row clears them on every
                        // parameter.
                        if (i < this.ParametersType[this.iParam].Length - 1 || this.ParametersType[this.iParam].Last() != Enumerators.PropertyType.Infinity)
                        {
                            this.Parameters[ParameterDeny[this.iParam][i].Item1].SetDeny(ParameterDeny[this.iParam][i].Item2);
                        }
                        else
                        {
                            for (int ii = i; ii < Parameters.Count; ii++)
                            {
                                Parameters[ii].SetDeny(ParameterDeny[this.iParam].Last().Item2);

                            }
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < this.Parameters.Count; i++)
                    {
                        this.Parameters[i].SetDeny(null);
                    }
                }
            }


            if (this.ParameterPossibilities != null)
            {
                //  ParameterPossibilities:
                if (ParameterPossibilities[this.iParam] != null)
                {
                    for (int i = 0; i < ParameterPossibilities[this.iParam].Length; i++)
                    {
                        // Item 1 = expression = parameter; Item 2 = object[]
                        if (ParametersType[this.iParam].Last() != Enumerators.PropertyType.Infinity || i < this.ParametersType[this.iParam].Length - 2)
                        {
                            // Ex: ax.Range(0... 5 for: 10 ... 15, 1) poderá ser colocado um Node normal na posição 2,
                            // mas esse ultimo 1 que Infinity não poderá.
                            this.Parameters[ParameterPossibilities[this.iParam][i].Item1].SetPossibilities(ParameterPossibilities[this.iParam][i].Item2);
                        }
                        else
                        {
                            // Ex: Parameters: (0 5 10 15, 1 2 3), a última posição: 3 2 1 poderíam ser atribuídos
                            // em forma de Nodes --> ex: (0 5 10 15, 1 ... a + 2), esse 1 não poderia mas os outros sim, e o
                            // comprimento mínimo é 2 antes do Infinity porque o mínimo é:
                            // Range(expression, expression)
                            for (int ii = i; ii < Parameters.Count; ii++)
                            {
                                Parameters[ii].SetPossibilities(ParameterPossibilities[this.iParam].Last().Item2);
                            }
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < this.Parameters.Count; i++)
                    {
                        this.Parameters[i].SetPossibilities(null);
                    }
                }
            }

            if (this.ParameterDependences != null)
            {
                //  ParameterDependences:
                if (ParameterDependences[this.iParam] != null)
                {
                    for (int i = 0; i < ParameterDependences[this.iParam].Length; i++)
                    {
                        // Same rule as the defaults: dependence flags from the last entry cover
                        // all repeated parameters, and a null row clears all of them.
                        if (i < this.ParametersType[this.iParam].Length - 1 || this.ParametersType[this.iParam].Last() != Enumerators.PropertyType.Infinity)
                        {
                            this.Parameters[ParameterDependences[this.iParam][i].Item1].SetDependences(ParameterDependences[this.iParam][i].Item2);
                        }
                        else
                        {
                            for (int ii = i; ii < Parameters.Count; ii++)
                            {
                                Parameters[ii].SetDependences(ParameterDependences[this.iParam].Last().Item2);
                            }
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < this.Parameters.Count; i++)
                    {
                        this.Parameters[i].SetDependences(null);
                    }
                }
            }
        }
    }


    /// <summary>
    /// Função que verifica todos os parâmetros e caso um deles seja um subOpExpr (Exemplo: <code>(x + y)</code>) esse argumento deve
    /// ser tratado diferente, para poder verificar os sub parâmetros, que compõe a expressão.
    /// </summary>
    private void ProcessParameter()
    {
        // Verifica previamente dependendo da classe do ObjectsBasic e o argumento é exigido como vazio, então significa que caso
        // haja parâmetros como: ax.[Classe](opa), ele irá escrever um erro:
        if (this.ParametersType == null || this.ParametersType.Length == 0)
        {
            // An object that declares no parameter types rejects any written parameter with one
            // error and marks the pass as failed.
            if (this.ObjectFields.Parameters?.Count > 0)
            {
                pools.ErrorsWrite(this.Line, (int)ErrorBook.NumberError.Parameters,
                    ObjectClass, "");
                isError = true;
            }
            return;
        }
        else
        {
            // Every pass starts from the full set of combinations. PossibilityParameters then
            // narrows it one parameter at a time.
            this.PossibilitiesParam = this.ParametersType;
        }

        if (this.ObjectFields.Parameters == null || this.ObjectFields.Parameters.Count == 0)
        {
            if (this.ParametersType == null)
                throw new NotImplementedException("não instanciei ParametersType no objeto " + this.ObjectClass);
            else
            {
                bool isNull = false;
                for (int i = 0; i < this.ParametersType.Length; i++)
                {
                    if (this.ParametersType[i] == null)
                    {
                        isNull = true;
                        break;
                    }
                }

                // With no parameters written, a null combination means the empty list is allowed.
                // Keeping just [null] lets VerifyAmountParameters accept it and set iParam to -1.
                // Without one, the zero tallies fail every typed combination and an amount error
                // is written.
                if (isNull)
                {
                    this.PossibilitiesParam = new Enumerators.PropertyType[1][];
                }
            }
        }
        else
        {
            for (int i = 0; i < this.ObjectFields.Parameters?.Count; i++)
            {
                Enumerators.PropertyType? type = null;
                // A parenthesised sub-expression is not accepted as a parameter. The error
                // includes any bracket mismatch found and the syntax help, and the loop continues
                // so each such parameter is reported.
                if (this.ObjectFields.Parameters[i].Item1 == NodeType.subOpExpr)
                {
                    string errorParentheses = textServices.VerifyOpenCloseBrackets(this.ObjectFields.Parameters[i].Item2);
                    pools.ErrorsWrite(this.Line, (int)ErrorBook.NumberError.SubParameters,
                        ObjectClass, "Error: \"" + this.ObjectFields.Parameters[i].Item2
                        + "\"" + Environment.NewLine +
                        (string.IsNullOrWhiteSpace(errorParentheses) ? string.Empty : errorParentheses + Environment.NewLine) + ErrorMethods.GetSyntaxError(this.SyntaxName, this.SyntaxParent));

                    if (!this.isError)
                        this.isError = true;
                    continue;
                }
                else
                {
                    // The type comes from the node kind and text. A constant classed as XML whose
                    // word names a variable is treated as Decimal.
                    type = PropertyBase.DefinePropertyType(this.ObjectFields.Parameters[i].Item1, this.ObjectFields.Parameters[i].Item2);
                    // A word that names a variable is a decimal value
                    if (type == Enumerators.PropertyType.XML && this.ObjectFields.Parameters[i].Item1 == NodeType.Const
                        && Variable.IsWordVariable(this.ObjectFields.Parameters[i].Item2, pools))
                        type = Enumerators.PropertyType.Decimal;
                }


                if (type == null)
                    return;

                Enumerators.PropertyType propType = type.Value;
                // Incremented before PossibilityParameters, which reads position countPar - 1 as
                // the current parameter.
                this.countPar++;
                // May promote an Int to Float, or ArrayInt to ArrayFloat, through the ref
                // argument, so the instance below is built with the promoted type.
                this.PossibilityParameters(ref propType);

                if (this.PossibilitiesParam == null)
                {
                    this.isError = true;
                    return;
                }

                Parameters ??= new List<PropertyBase>();

                // A slot beyond the current list gets a new instance. An existing slot is reused
                // when its type still matches, which keeps its nodes.
                if (this.Parameters.Count < this.countPar)
                {
                    PropertyBase parameters = null;
                    switch (propType)
                    {
                        case Enumerators.PropertyType.Float:
                            this.countDecinmalPar++;
                            // Each parameter gets its own fields holding only its own expression,
                            // with the owner's class, line and start index, and its zero-based
                            // position countPar - 1.
                            parameters = new PropertyDecimal(new ObjectFields(pools, ObjectClass,
                            [
                                this.ObjectFields.Parameters[i]
                            ], null, Line, this.ObjectFields.StartIndex), this.TerminalLevel + 1, this.countPar - 1, Dependences);
                            break;
                        case Enumerators.PropertyType.Int:
                            this.countIntPar++;
                            parameters = new PropertyInteger(new ObjectFields(pools, ObjectClass,
                            [
                                this.ObjectFields.Parameters[i]
                            ], null, Line, this.ObjectFields.StartIndex), this.TerminalLevel + 1, this.countPar - 1, Dependences);
                            break;
                        case Enumerators.PropertyType.Bool:
                            this.countBoolPar++;
                            parameters = new PropertyBoolean(new ObjectFields(pools, ObjectClass,
                            [
                                this.ObjectFields.Parameters[i]
                            ], null, Line, this.ObjectFields.StartIndex), this.TerminalLevel + 1, this.countPar - 1, Dependences);
                            break;
                        case Enumerators.PropertyType.String:
                            this.countStrPar++;
                            parameters = new PropertyString(new ObjectFields(pools, ObjectClass,
                            [
                                this.ObjectFields.Parameters[i]
                            ], null, Line, this.ObjectFields.StartIndex), this.TerminalLevel + 1, this.countPar - 1, Dependences);
                            break;
                        case Enumerators.PropertyType.Enum:
                            this.countEnum++;
                            parameters = new PropertyEnumerator(new ObjectFields(pools, ObjectClass,
                              [
                                  this.ObjectFields.Parameters[i]
                              ], null, Line, this.ObjectFields.StartIndex), this.TerminalLevel + 1, this.countPar - 1, Dependences);
                            break;
                        case Enumerators.PropertyType.ArrayFloat:
                            this.countAFloatPar++;
                            parameters = new PropertyArrayDecimal(new ObjectFields(pools, ObjectClass,
                            [
                                this.ObjectFields.Parameters[i]
                            ], null, Line, this.ObjectFields.StartIndex), this.TerminalLevel + 1, this.countPar - 1, Dependences);
                            break;
                        case Enumerators.PropertyType.ArrayInt:
                            this.countAIntPar++;
                            parameters = new PropertyArrayInteger(new ObjectFields(pools, ObjectClass,
                            [
                                this.ObjectFields.Parameters[i]
                            ], null, Line, this.ObjectFields.StartIndex), this.TerminalLevel + 1, this.countPar - 1, Dependences);
                            break;
                    }

                    this.Parameters.Add(parameters);
                }
                else if (propType != PropertyBase.GetType(Parameters[this.countPar - 1]))
                {
                    // The existing instance has another type. If the new type fits the first
                    // remaining combination at this position, the list is cleared and parsing
                    // restarts from the first parameter with all combinations. Otherwise the
                    // required type is reported and parsing stops.
                    if (this.Parameters.Count >= this.countPar && this.PossibilitiesParam.Length > 0 &&
                        propType == this.PossibilitiesParam[0][this.countPar - 1])
                    {
                        this.Parameters.Clear();
                        // Set to -1 so the loop's i++ resumes at parameter 0.
                        i = -1;
                        this.countPar = countDecinmalPar = countAFloatPar = countAIntPar = countBoolPar = countIntPar = countStrPar = countEnum = 0;
                        this.PossibilitiesParam = this.ParametersType;
                    }
                    else
                    {
                        pools.ErrorsWrite(this.Line, (int)ErrorBook.NumberError.Parameters,
                            ObjectClass, string.Format(CultureInfo.InvariantCulture, "Type required for parameter {1}: {0}", PropertyBase.GetType(Parameters[this.countPar - 1]), this.countPar));
                        return;
                    }
                }
                else
                {
                    // Same type as before, so the instance is updated in place with the new
                    // expression and only the tally is advanced.
                    this.Parameters[this.countPar - 1].Update(new ObjectFields(pools, ObjectClass, [this.ObjectFields.Parameters[i]]
                    , null, Line, this.ObjectFields.StartIndex));
                    switch (propType)
                    {
                        case Enumerators.PropertyType.Float:
                            this.countDecinmalPar++;
                            break;
                        case Enumerators.PropertyType.Int:
                            this.countIntPar++;
                            break;
                        case Enumerators.PropertyType.Bool:
                            this.countBoolPar++;
                            break;
                        case Enumerators.PropertyType.String:
                            this.countStrPar++;
                            break;
                        case Enumerators.PropertyType.Enum:
                            this.countEnum++;
                            break;
                        case Enumerators.PropertyType.ArrayFloat:
                            this.countAFloatPar++;
                            break;
                        case Enumerators.PropertyType.ArrayInt:
                            this.countAIntPar++;
                            break;
                    }
                }
            }
        }
    }


    /// <summary>
    /// Filtra as combinações de tipos de parâmetros possíveis conforme o tipo do parâmetro atual, podendo promover um inteiro para
    /// decimal (ou um array de inteiros para array de decimais) quando só assim houver combinação compatível.
    /// </summary>
    private void PossibilityParameters(ref Enumerators.PropertyType current)
    {
        // Keeps the combinations that accept the current type at position countPar - 1. An Int or
        // ArrayInt is promoted only when nothing matches exactly. When nothing survives, an error
        // is written and PossibilitiesParam is set to null.
        if (this.ParametersType == null || this.PossibilitiesParam == null)
            return;
        else
        {
            List<Enumerators.PropertyType[]> possibility = new List<Enumerators.PropertyType[]>();

            foreach (Enumerators.PropertyType[] property in PossibilitiesParam)
            {
                if (property != null)
                {
                    // Three ways to match: an inner position of the right type, the last position
                    // of a fixed-length combination, or any parameter of an Infinity combination
                    // whose repeated type (at Length - 2) equals the current one.
                    if (this.countPar < property.Length && property[this.countPar - 1] == current)
                    {
                        possibility.Add(property);
                    }
                    else if (property.Last() != Enumerators.PropertyType.Infinity && this.countPar == property.Length &&
                        property[this.countPar - 1] == current)
                    {
                        possibility.Add(property);
                    }
                    else if (property.Last() == Enumerators.PropertyType.Infinity && property.Length > 1 &&
                        property[property.Length - 2] == current)
                    {
                        possibility.Add(property);
                    }
                }
            }

            // Second pass only when nothing matched exactly. It repeats those checks and also lets
            // an Int fill a Float slot or an ArrayInt fill an ArrayFloat slot. For example, (3, 4)
            // against [[Float, Float]] becomes two Floats.
            if (possibility.Count == 0)
            {
                foreach (Enumerators.PropertyType[] property in this.PossibilitiesParam)
                {
                    if (property != null)
                    {
                        if (this.countPar < property.Length && property[this.countPar - 1] == current)
                        {
                            possibility.Add(property);
                        }
                        else if (property.Last() != Enumerators.PropertyType.Infinity && this.countPar == property.Length &&
                            property[this.countPar - 1] == current)
                        {
                            possibility.Add(property);
                        }
                        else if (property.Last() == Enumerators.PropertyType.Infinity && property.Length > 1 &&
                            property[property.Length - 2] == current)
                        {
                            possibility.Add(property);
                        }
                        else
                        {
                            if (current == Enumerators.PropertyType.Int && (this.countPar < property.Length &&
                                (int)property[this.countPar - 1] == (int)Enumerators.PropertyType.Float ||
                                property.Last() != Enumerators.PropertyType.Infinity && this.countPar == property.Length &&
                                (int)property[this.countPar - 1] == (int)Enumerators.PropertyType.Float ||
                                property.Last() == Enumerators.PropertyType.Infinity && property.Length > 1 &&
                                (int)property[property.Length - 2] == (int)Enumerators.PropertyType.Float))
                            {
                                possibility.Add(property);

                                // After a promotion, current is Float for the rest of this loop,
                                // so later combinations are checked against Float in the exact
                                // branches.
                                if ((int)current != (int)Enumerators.PropertyType.Float)
                                    current = Enumerators.PropertyType.Float;
                            }
                            else if (current == Enumerators.PropertyType.ArrayInt && (this.countPar < property.Length &&
                                property[this.countPar - 1] == Enumerators.PropertyType.ArrayFloat ||
                                property.Last() != Enumerators.PropertyType.Infinity && this.countPar == property.Length &&
                                property[this.countPar - 1] == Enumerators.PropertyType.ArrayFloat ||
                                property.Last() == Enumerators.PropertyType.Infinity && property.Length > 1 && property[property.Length - 2] == Enumerators.PropertyType.ArrayFloat))
                            {
                                possibility.Add(property);

                                if (current != Enumerators.PropertyType.ArrayFloat)
                                    current = Enumerators.PropertyType.ArrayFloat;
                            }
                        }
                    }
                }
            }

            if (possibility.Count == 0)
            {
                int lenPos = 0;
                foreach (Enumerators.PropertyType[] property in this.PossibilitiesParam)
                {
                    if (property != null && property.Length > lenPos)
                        lenPos = property.Length;
                }

                // The error kind depends on length. With the longest combination at 2 and a third
                // parameter written, it is an amount error. Otherwise the types are wrong.
                if (this.countPar > lenPos)
                {
                    pools.ErrorsWrite(this.Line, (int)ErrorBook.NumberError.AmountParameters,
                      ObjectClass, ErrorMethods.GetSyntaxError(this.SyntaxName, this.SyntaxParent));
                }
                else
                {
                    pools.ErrorsWrite(this.Line, (int)ErrorBook.NumberError.SubParameters,
                              ObjectClass, ErrorMethods.GetSyntaxError(this.SyntaxName, this.SyntaxParent));
                }

                this.PossibilitiesParam = null;
                return;
            }

            // The narrowed set becomes the starting point for the next parameter.
            this.PossibilitiesParam = possibility.ToArray();
        }
    }


    /// <summary>
    /// Verifica se a quantidade de parâmetros de cada tipo é condizente com as combinações de parâmetros que este objeto aceita. Caso
    /// esteja correto é escolhida a combinação de parâmetros de <see cref="PropertyBase"/> que são: <see cref="PropertyDecimal"/>,
    /// <see cref="PropertyBoolean"/>, <see cref="PropertyString"/>, <see cref="PropertyInteger"/>, <see cref="PropertyArrayDecimal"/> ou
    /// <see cref="PropertyArrayInteger"/>
    /// </summary>
    protected virtual void VerifyAmountParameters()
    {
        // Compares the per-type tallies of the written parameters with each remaining combination,
        // keeps the ones that fit, picks one, and records its index and identifiers.
        if (this.ParametersType == null || this.ParametersType.Length == 0 ||
            this.PossibilitiesParam == null || this.PossibilitiesParam.Length == 0)
            return;
        else
        {
            bool wrongParam = false;
            List<Enumerators.PropertyType[]> possibilitiesParam = new List<Enumerators.PropertyType[]>();
            foreach (Enumerators.PropertyType[] propertiesType in this.PossibilitiesParam)
            {
                if (propertiesType == null)
                {
                    // A null combination fits only when no parameter was written. It is then kept
                    // alone and the scan stops. With parameters written it is skipped, and the
                    // next combination clears the flag.
                    wrongParam = this.countPar > 0;
                    if (wrongParam)
                        continue;
                    else
                    {
                        possibilitiesParam.Add(null);
                        break;
                    }
                }
                else
                {
                    if (wrongParam)
                        wrongParam = false;
                    // Tallies the combination's own types. Infinity only marks repetition and is
                    // not counted.
                    int countFloatO = 0, countIntO = 0, countArrayF = 0, countArrayI = 0, countBoolO = 0, countStrO = 0, countOEnum = 0;
                    foreach (Enumerators.PropertyType type in propertiesType)
                    {
                        switch (type)
                        {
                            case Enumerators.PropertyType.Float:
                                countFloatO++;
                                break;
                            case Enumerators.PropertyType.Int:
                                countIntO++;
                                break;
                            case Enumerators.PropertyType.Bool:
                                countBoolO++;
                                break;
                            case Enumerators.PropertyType.String:
                                countStrO++;
                                break;
                            case Enumerators.PropertyType.ArrayFloat:
                                countArrayF++;
                                break;
                            case Enumerators.PropertyType.ArrayInt:
                                countArrayI++;
                                break;
                            case Enumerators.PropertyType.Enum:
                                countOEnum++;
                                break;
                            case Enumerators.PropertyType.Infinity:
                                break;
                            default:
                                continue;
                        }
                    }
                    // Each tally must match exactly, except for the repeated type of an Infinity
                    // combination, which may exceed it. [Float, Infinity] counts one Float: three
                    // written floats pass (3 > 1), and none written fails.
                    if (!wrongParam && this.countDecinmalPar != countFloatO)
                    {
                        if (propertiesType.Length > 1 && propertiesType.Last() == Enumerators.PropertyType.Infinity &&
                       (int)propertiesType[propertiesType.Length - 2] == (int)Enumerators.PropertyType.Float
                       && this.countDecinmalPar > countFloatO)
                        { }
                        else
                            wrongParam = true;
                    }
                    if (!wrongParam && this.countIntPar != countIntO)
                    {
                        if (propertiesType.Length > 1 && propertiesType.Last() == Enumerators.PropertyType.Infinity &&
                            propertiesType[propertiesType.Length - 2] == Enumerators.PropertyType.Int && this.countIntPar > countIntO)
                        { }
                        else
                            wrongParam = true;
                    }
                    if (!wrongParam && this.countBoolPar != countBoolO)
                    {
                        if (propertiesType.Length > 1 && propertiesType.Last() == Enumerators.PropertyType.Infinity &&
                          propertiesType[propertiesType.Length - 2] == Enumerators.PropertyType.Bool && this.countBoolPar > countBoolO)
                        { }
                        else
                            wrongParam = true;
                    }
                    if (!wrongParam && this.countStrPar != countStrO)
                    {
                        if (propertiesType.Length > 1 && propertiesType.Last() == Enumerators.PropertyType.Infinity &&
                           propertiesType[propertiesType.Length - 2] == Enumerators.PropertyType.String && this.countStrPar > countStrO)
                        { }
                        else
                            wrongParam = true;
                    }
                    if (!wrongParam && this.countAFloatPar != countArrayF)
                    {
                        if (propertiesType.Length > 1 && propertiesType.Last() == Enumerators.PropertyType.Infinity &&
                      propertiesType[propertiesType.Length - 2] == Enumerators.PropertyType.ArrayFloat && this.countAFloatPar > countArrayF)
                        { }
                        else
                            wrongParam = true;
                    }
                    if (!wrongParam && this.countAIntPar != countArrayI)
                    {
                        if (propertiesType.Length > 1 && propertiesType.Last() == Enumerators.PropertyType.Infinity &&
                      propertiesType[propertiesType.Length - 2] == Enumerators.PropertyType.ArrayInt && this.countAIntPar > countArrayI)
                        { }
                        else
                            wrongParam = true;
                    }
                    if (!wrongParam && this.countEnum != countOEnum)
                    {
                        if (propertiesType.Length > 1 && propertiesType.Last() == Enumerators.PropertyType.Infinity &&
                   propertiesType[propertiesType.Length - 2] == Enumerators.PropertyType.Enum && this.countEnum > countOEnum)
                        { }
                        else
                            wrongParam = true;
                    }

                    if (!wrongParam)
                    {
                        possibilitiesParam.Add(propertiesType);
                    }
                }
            }

            if (possibilitiesParam.Count == 0)
            {
                // No combination fits the tallies, so an amount error is written. Null signals
                // rejection to ProcessAllParameters.
                pools.ErrorsWrite(this.Line, (int)ErrorBook.NumberError.AmountParameters,
                    ObjectClass, ErrorMethods.GetSyntaxError(this.SyntaxName, this.SyntaxParent));
                this.PossibilitiesParam = null;
                return;
            }
            else
            {
                if (possibilitiesParam.Count > 1)
                {
                    // With several survivors, the one whose length equals the parameter count
                    // wins. If none has that length, PossibilitiesParam keeps its earlier value
                    // and its first entry is used below.
                    for (int i = 0; i < possibilitiesParam.Count; i++)
                    {
                        if (possibilitiesParam[i].Length == this.Parameters.Count)
                        {
                            this.PossibilitiesParam = new Enumerators.PropertyType[][]
                            {
                                possibilitiesParam[i]
                            };

                            break;
                        }
                    }
                }
                else if (possibilitiesParam.Count == 1)
                {
                    // Survivors are drawn from PossibilitiesParam, so when it already has one
                    // entry that entry is the survivor and needs no replacing.
                    if (PossibilitiesParam?.Length > 1)
                        PossibilitiesParam = new Enumerators.PropertyType[][]
                        {
                            possibilitiesParam[0]
                        };
                }
            }

            // iParam is found by locating the chosen combination in ParametersType. A null first
            // entry, the accepted empty list, gives -1.
            if (this.PossibilitiesParam != null && this.PossibilitiesParam[0] != null)
                iParam = ParametersType.GetIndexOf(PossibilitiesParam[0]);
            else
                iParam = -1;

            // Identifiers are copied only for a single chosen combination with a valid index.
            if (this.PossibilitiesParam?.Length == 1 && this.ParametersIdentifier != null)
            {
                if (iParam < 0)
                    return;

                this.IdentifiersParm = this.ParametersIdentifier[iParam];
            }
        }
    }
    #endregion
    #region Propertys
    /// <summary>
    /// Zera as contagens das propriedades antes de processar o bloco, por isso que esse método é chamado antes no processo.
    /// </summary>
    private void ResetCountProperties()
    {
        // No properties means no counts to reset.
        if (this.CountProperties == null)
            return;
        else
        {
            for (int i = 0; i < this.CountProperties.Length; i++)
                this.CountProperties[i] = 0;
        }
    }

    private bool ProcessProperty(ObjectFields field)
    {
        // Returns false when the object declares no property names, so the entry is tried as a
        // child.
        if (this.PropertyNames == null)
            return false;
        string expression = field.ObjectClass;
        for (int i = 0; i < this.PropertyNames.Length; i++)
        {
            if (expression.Equals(this.PropertyNames[i], StringComparison.OrdinalIgnoreCase))
            {
                // Only the first occurrence updates the property. Later ones with the same name
                // are reported as repeated, but still return true so ProcessBlock does not try
                // them as children.
                this.CountProperties[i]++;
                if (this.CountProperties[i] == 1)
                {
                    this.Properties[i].Update(field);
                }
                else
                {
                    pools.ErrorsWrite(field.Line, (int)ErrorBook.NumberError.RepetWord, field.ObjectClass, "");
                }
                return true;
            }
        }
        return false;
    }

    private void VerifyCountProperty()
    {
        // After a block pass, a property absent from the text is reset unless it is already at its
        // default, so removing a line from the text undoes its effect.
        for (int i = 0; i < this.Properties?.Length; i++)
        {
            if (this.CountProperties[i] == 0)
            {
                if (!this.Properties[i].IsDefault)
                    this.Properties[i].Reset();
            }
            else if (this.CountProperties[i] > 1)
                this.pools.ErrorsWrite(this.Properties[i].Line, (int)ErrorBook.NumberError.RepetWord, this.Properties[i].ObjectClass, "");
        }
    }
    #endregion
    #region Chidrens
    /// <summary>
    /// Zeroes the per-slot and per-list child counts before ProcessBlock. It is virtual so
    /// subclasses can reset their own counts as well.
    /// </summary>
    protected virtual void ResetCountChildren()
    {
        for (int i = 0; i < this.CountChildren?.Length; i++)
        {
            this.CountChildren[i] = 0;
        }

        for (int i = 0; i < this.CountChildrenList?.Length; i++)
        {
            this.CountChildrenList[i] = 0;
        }
    }

    /// <summary>
    /// Recebe um block de text <see cref="ObjectFields"/> e verifica, se ele é alguma Non-Terminal / Terminal <see cref="ObjectBase"/>,
    /// e dentro dele pode declarar pra baixo na hierarquia tbm e retorna se o processamento está correto ou não.
    /// </summary>
    protected virtual bool ProcessChildren(ObjectFields field)
    {
        // The base accepts no child, so ProcessBlock reports every entry that is not a property.
        return false;
    }

    protected virtual void VerifyCountChildren()
    {
        for (int i = 0; this.Children?.Length > i; i++)
        {
            if (this.CountChildren[i] == 0)
            {
                // Compared by reference: an unwritten slot is put back to its default instance,
                // which may be null.
                if (this.Children[i] != this.ChildrenDefault[i])
                {
                    this.Children[i] = this.ChildrenDefault[i];
                }
            }
            else if (this.CountChildren[i] > 1 && this.Children[i] != null)
                this.pools.ErrorsWrite(this.Children[i].Line, (int)ErrorBook.NumberError.RepetWord, this.Children[i].ObjectClass, "");
        }

        for (int i = 0; this.ChildrensList?.Length > i; i++)
        {
            if (this.CountChildrenList[i] == 0)
            {
                if (this.ChildrensList[i] != null)
                    this.ChildrensList[i] = null;
            }
            else if (this.ChildrensList[i]?.Count > this.CountChildrenList[i])
            {
                // Keeps only as many entries as were counted this pass. A list of 5 with a count
                // of 3 loses entries 3 and 4.
                this.ChildrensList[i]?.RemoveRange(this.CountChildrenList[i], this.ChildrensList[i].Count - this.CountChildrenList[i]);
            }
        }
    }
    #endregion

    #region Alias
    /// <summary>
    /// Faz o processamento das variáveis que são alias, por hora: o .New(Chart.[nameClass]) ou o .Max(Chart.[nameClass])
    /// ou .Min(Chart.[nameClass]), esse método é chamado a cada Update a partir do momento em que todas as filhas da raiz LOC
    /// hierarquia mais alta forem instanciadas então ela chama os filhos próprios dela e realizar a atualização apenas de variáveis
    /// alias dela, e os filhos quando forem criados e atualizados fazem isso também, para poder reutilizar memória compartilhada, e não ficar
    /// reinstanciando variáveis várias e vária vezes.
    /// </summary>
    private void VerifyVariablesAliasInAllNodes()
    {
        // Faz a verificação das propriedades e seus nodes variáveis:
        for (int i = 0; i < Parameters?.Count; i++)
        {
            // Only decimal nodes take part in alias checks: single values and each element of
            // decimal arrays. Parameters are checked first, then properties, then the recursion
            // into children.
            if (Parameters[i] is PropertyDecimal)
            {
                Parameters[i]?.ValueDecimal?.VerifyVariableAlias();
            }
            if (Parameters[i] is PropertyArrayDecimal)
            {
                for (int ii = 0; ii < Parameters[i]?.ValueArrayFloat?.Count; ii++)
                {
                    Parameters[i]?.ValueArrayFloat?.GetNode(ii)?.VerifyVariableAlias();
                }
            }
        }

        for (int i = 0; i < Properties?.Length; i++)
        {
            if (Properties[i] is PropertyDecimal)
            {
                Properties[i]?.ValueDecimal?.VerifyVariableAlias();
            }
            if (Properties[i] is PropertyArrayDecimal)
            {
                for (int ii = 0; ii < Properties[i]?.ValueArrayFloat?.Count; ii++)
                {
                    Properties[i]?.ValueArrayFloat?.GetNode(ii)?.VerifyVariableAlias();
                }
            }
        }

        // Faz a recursão para poder acessar todas as variáveis que pode ter e recursivamente entrar em todas suas filhas
        // e buscar variáveis alias que existam dentro delas e etc e tal:
        for (int i = 0; i < this.Children?.Length; i++)
            this.Children[i]?.VerifyVariablesAliasInAllNodes();

        // List children are walked like slot children, skipping null lists and null entries.
        for (int i = 0; i < ChildrensList?.Length; i++)
            if (ChildrensList[i] != null)
                foreach (ObjectBase child in ChildrensList[i])
                    child?.VerifyVariablesAliasInAllNodes();
    }
    #endregion

    #region PrecalculeTable
    public void ForEachDecimalNode(Action<ObjectBase, PropertyBase, Node> visit)
    {
        // Throws ArgumentNullException before visiting anything when visit is null.
        ArgumentNullException.ThrowIfNull(visit);

        // Depth-first order: this object's parameters, then its properties, then slot children,
        // then list children. The owner passed to visit is the object holding the property.
        for (int i = 0; i < (Parameters?.Count ?? 0); i++)
            VisitDecimal(Parameters[i], visit);

        for (int i = 0; i < (Properties?.Length ?? 0); i++)
            VisitDecimal(Properties[i], visit);

        for (int i = 0; i < (Children?.Length ?? 0); i++)
            Children[i]?.ForEachDecimalNode(visit);

        for (int i = 0; i < (ChildrensList?.Length ?? 0); i++)
            if (ChildrensList[i] != null)
                foreach (ObjectBase child in ChildrensList[i])
                    child?.ForEachDecimalNode(visit);
    }

    private void VisitDecimal(PropertyBase property, Action<ObjectBase, PropertyBase, Node> visit)
    {
        // A decimal property with a null node visits nothing, and null array elements are skipped.
        if (property is PropertyDecimal)
        {
            Node node = property.ValueDecimal;
            if (node != null)
            {
                visit(this, property, node);
                return;
            }
        }

        if (property is PropertyArrayDecimal)
        {
            ArrayDecimal array = property.ValueArrayFloat;
            if (array != null)
                for (int i = 0; i < array.Count; i++)
                {
                    Node node = array.GetNode(i);
                    if (node != null)
                        visit(this, property, node);
                }
        }
    }
    #endregion


    public virtual void PreCalculateNode()
    {
        // Pre-calculates nodes across the whole tree in the same order as the other walks.
        for (int i = 0; i < Parameters?.Count; i++)
            Parameters[i]?.PreCalculeNode();

        for (int i = 0; i < Properties?.Length; i++)
            Properties[i]?.PreCalculeNode();

        for (int i = 0; i < Children?.Length; i++)
            Children[i]?.PreCalculateNode();

        for (int i = 0; i < ChildrensList?.Length; i++)
            for (int j = 0; j < ChildrensList[i]?.Count; j++)
                ChildrensList[i][j]?.PreCalculateNode();
    }


    public virtual void PreCalcule(
        CarrierToCalcule carrierCalc,
        CarrierReflection carrierRef = null)
    {

        // Unlike PreCalculateNode this covers only this object's own parameters and properties,
        // not its children. Cancellation is checked before each member, and null is passed as the
        // third argument.
        for (int i = 0; i < Parameters?.Count; i++)
        {
            if (Parameters[i] != null)
            {
                if (pools.IsCancel)
                    return;
                Parameters[i].PreCalcule(carrierCalc, carrierRef, null);
            }
        }

        if (pools.IsCancel)
            return;

        for (int i = 0; i < Properties?.Length; i++)
        {
            if (Properties[i] != null)
            {
                if (pools.IsCancel)
                    return;
                Properties[i].PreCalcule(carrierCalc, carrierRef, null);
            }
        }
    }


    /// <summary>
    /// Empty hook, not called by this class.
    /// </summary>
    protected virtual void VerifyPreCalcule(
       CarrierToCalcule carrierCalc,
       CarrierReflection carrierRef = null,
       CarrierAlias carrierAlias = null)
    {
    }
    /// <summary>
    /// Recebe o valor colocado nos parâmetros e calcula o seu valor em Yc, para mostrar na tabela:
    /// </summary>
    public virtual void CalculeYc(double[][] Yc, CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
    {
    }

    public void CalculeAllESDNode(
        CarrierToCalcule carrierCalc,
        CarrierReflection carrierRef = null,
        CarrierAlias carrierAlias = null)
    {
        // Only single decimal values are computed, not decimal arrays and not children.
        for (int i = 0; i < this.Parameters?.Count; i++)
        {
            if (this.Parameters[i] != null)
            {
                if (this.Parameters[i] is PropertyDecimal)
                {
                    this.Parameters[i].ValueDecimal?.CalculeESD(carrierCalc, carrierRef, carrierAlias);
                }
            }
        }

        for (int i = 0; i < this.Properties?.Length; i++)
        {
            if (this.Properties[i] != null)
            {
                if (this.Properties[i] is PropertyDecimal)
                {
                    this.Properties[i].ValueDecimal?.CalculeESD(carrierCalc, carrierRef, carrierAlias);
                }
            }
        }
    }

    public List<int> GetAllVariablesDependent()
    {
        // Same as passing no skip predicate, so every child is included.
        return this.GetAllVariablesDependent(null);
    }

    public List<int> GetAllVariablesDependent(Predicate<ObjectBase> skipChild)
    {
        // Collects the pool indices of the variables that decimal values and decimal array nodes
        // depend on. Each index appears once, in order of first appearance. Parameters come before
        // properties and children.
        List<int> result = new List<int>();
        for (int i = 0; i < this.Parameters?.Count; i++)
        {
            if (this.Parameters[i] != null)
            {
                if (this.Parameters[i] is PropertyDecimal)
                {
                    List<Variable> variablesDependents = this.Parameters[i].ValueDecimal?.VariablesDependent;
                    if (variablesDependents != null)
                    {
                        foreach (Variable variable in variablesDependents)
                        {
                            if (!result.Contains(variable.IndexPoolVar))
                            {
                                result.Add(variable.IndexPoolVar);
                            }
                        }
                    }
                }
                else if (this.Parameters[i] is PropertyArrayDecimal)
                {
                    for (int j = 0; j < this.Parameters[i].ValueArrayFloat?.Count; j++)
                    {
                        List<Variable> variablesDependents = this.Parameters[i].ValueArrayFloat?.GetNode(j)?.VariablesDependent;
                        if (variablesDependents != null)
                        {
                            foreach (Variable variable in variablesDependents)
                            {
                                if (!result.Contains(variable.IndexPoolVar))
                                {
                                    result.Add(variable.IndexPoolVar);
                                }
                            }
                        }
                    }
                }
            }
        }

        for (int i = 0; i < this.Properties?.Length; i++)
        {
            if (this.Properties[i] != null)
            {
                if (this.Properties[i] is PropertyDecimal)
                {
                    List<Variable> variablesDependents = this.Properties[i].ValueDecimal?.VariablesDependent;
                    if (variablesDependents != null)
                    {
                        foreach (Variable variable in variablesDependents)
                        {
                            if (!result.Contains(variable.IndexPoolVar))
                            {
                                result.Add(variable.IndexPoolVar);
                            }
                        }
                    }
                }
                else if (this.Properties[i] is PropertyArrayDecimal)
                {
                    for (int j = 0; j < this.Properties[i].ValueArrayFloat?.Count; j++)
                    {
                        List<Variable> variablesDependents = this.Properties[i].ValueArrayFloat?.GetNode(j)?.VariablesDependent;
                        if (variablesDependents != null)
                        {
                            foreach (Variable variable in variablesDependents)
                            {
                                if (!result.Contains(variable.IndexPoolVar))
                                {
                                    result.Add(variable.IndexPoolVar);
                                }
                            }
                        }
                    }
                }
            }
        }

        for (int i = 0; i < this.Children?.Length; i++)
        {
            ObjectBase child = this.Children[i];
            // A child the predicate accepts is skipped together with its whole subtree.
            if (child != null && skipChild != null && skipChild.Invoke(child))
            {
                continue;
            }

            List<int> list = this.Children[i]?.GetAllVariablesDependent(skipChild);
            if (list != null)
            {
                foreach (int item in list)
                {
                    if (!result.Contains(item))
                    {
                        result.Add(item);
                    }
                }
            }
        }

        for (int i = 0; i < this.ChildrensList?.Length; i++)
        {
            for (int ii = 0; ii < this.ChildrensList[i]?.Count; ii++)
            {
                ObjectBase child = this.ChildrensList[i][ii];
                if (child != null && skipChild != null && skipChild.Invoke(child))
                {
                    continue;
                }

                List<int> list = this.ChildrensList[i][ii]?.GetAllVariablesDependent(skipChild);
                if (list != null)
                {
                    foreach (int item in list)
                    {
                        if (!result.Contains(item))
                        {
                            result.Add(item);
                        }
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Verifica se o objeto, ou qualquer um dos seus filhos, possui um nó marcado como refinável.
    /// </summary>
    public bool HasRefinableNode()
    {
        // Stops at the first hit, checking parameters, then properties, then children, then list
        // children.
        if (HasRefinableNode(Parameters))
            return true;

        for (int i = 0; i < Properties?.Length; i++)
            if (IsRefinableProperty(Properties[i]))
                return true;

        for (int i = 0; i < Children?.Length; i++)
            if (Children[i]?.HasRefinableNode() ?? false)
                return true;

        for (int i = 0; i < ChildrensList?.Length; i++)
            for (int ii = 0; ii < ChildrensList[i]?.Count; ii++)
                if (ChildrensList[i][ii]?.HasRefinableNode() ?? false)
                    return true;

        return false;
    }

    private static bool HasRefinableNode(List<PropertyBase> list)
    {
        // A null list yields false.
        for (int i = 0; i < list?.Count; i++)
            if (IsRefinableProperty(list[i]))
                return true;

        return false;
    }

    private static bool IsRefinableProperty(PropertyBase p)
    {
        // Only decimal values and the elements of decimal arrays are checked. NodeRefinable
        // decides whether a node counts as refinable.
        if (p is PropertyDecimal)
        {
            Node n = p.ValueDecimal;
            return n != null && NodeRefinable.IsRefinable(n);
        }
        if (p is PropertyArrayDecimal)
        {
            for (int i = 0; i < (p.ValueArrayFloat?.Count ?? 0); i++)
            {
                Node n = p.ValueArrayFloat.GetNode(i);
                if (n != null && NodeRefinable.IsRefinable(n))
                    return true;
            }
        }
        return false;
    }


    #region Getters
    // Parameters
    public List<PropertyBase> GetParameters()
    {
        // Returns the live list, not a copy. Callers see later passes' changes, and their own
        // changes affect this object.
        return Parameters;
    }

    // Properties
    public PropertyBase[] GetProperties()
    {
        return Properties;
    }

    // IdParameters
    public string[] GetIdentifierParameters()
    {
        // Null until a single combination with identifiers has been chosen.
        return IdentifiersParm;
    }

    // IdProperties
    public string[] GetIdentifierProperties()
    {
        // Returns the property names table itself.
        return PropertyNames;
    }

    // Retorna se no contexto atual o último parâmetro pode ser repetido
    public bool IsLastIdentifierParametersRepeat()
    {
        // True when the first remaining combination ends in Infinity. With [Float, Infinity]
        // chosen it returns true. It is false when no combination was chosen or the chosen one is
        // null.
        return this.PossibilitiesParam?.Length > 0 && this.PossibilitiesParam[0]?.Length > 0 &&
            this.PossibilitiesParam[0].Last() == Enumerators.PropertyType.Infinity;
    }
    #endregion
}
#pragma warning restore IDE1006
