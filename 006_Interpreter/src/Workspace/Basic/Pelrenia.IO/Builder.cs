using Pelrenia.Basic;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects;
using Pelrenia.Objects.Atoms;
using Pelrenia.Objects.Crystallography;
using Pelrenia.Objects.Data;
using Pelrenia.Objects.Diffraction;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Pelrenia;

internal class Builder
{
    /// <summary>
    /// Null until the first build reaches ObjectsConstructor.
    /// </summary>
    private PoolObjects objects = null;
    private readonly IPools pools;
    /// <summary>
    /// Summary lines use this level, and their detail lines use level + 1.
    /// </summary>
    private readonly short terminalLevel = 1;

    internal Builder(IPools pools)
    {
        this.pools = pools;
    }

    internal void Clear()
    {
        this.objects = null;
    }
    internal PoolObjects GetObjects()
    {
        return this.objects;
    }
    /// <summary>
    /// Before the first build there are no objects, so this returns false.
    /// </summary>
    public bool IsExperimentalChanged()
    {
        if (objects != null && objects.Experimentals != null)
            return objects.Experimentals.Any(c => c.XYEChanged);
        return false;
    }
    internal void Build(PoolPelreniaToken pelreniaToken)
    {
        // IsReader stays set while the pool is rebuilt and is cleared at the end, just before the
        // first calculation.
        pools.SetIsReader(true);
        pools.ClearInscriptionRewriteCells();

        TimeSpan lastTime = PelreniaStatic.SW.Elapsed;
        bool isTerminalDetail = false;

        // Terminal Detail, only one is allowed
        List<ObjectFields> tokenObjects = pelreniaToken.GetTokenObjects();
        // A null object list ends the build before any variable or object is touched.
        if (tokenObjects is null)
            return;
        int countDetail = 0;
        foreach (ObjectFields item in tokenObjects)
            if (item.ObjectClass != null)
            {
                if (item.ObjectClass.ToUpperInvariant() == "TERMINALDETAIL")
                {
                    countDetail++;
                    // Only the first TerminalDetail turns detail on. Each later one writes error
                    // 1160 and changes nothing else.
                    if (countDetail == 1)
                    {
                        pools.SetTerminalDetail(true);
                        isTerminalDetail = true;
                    }
                    else
                        pools.ErrorsWrite(item.Line, 1160, item.ObjectClass, "");
                }
            }
        // The pool keeps the flag between builds. It is turned off here when the current text no
        // longer has a TerminalDetail.
        if (!isTerminalDetail && pools.TerminalDetail)
            pools.SetTerminalDetail(false);

        // Variables and parameters explicit and implicit
        VariableListConstructor(pelreniaToken);
        if (pools.IsCancel) return;

        // Objects Experimental, Data, Simule and Calculation
        /* 
	        Valores de tokenObjects
	        ObjectClass = Experimental
	        ObjectClass = Data
	        ObjectClass = Simulation
	        ObjectClass = Calculation
        */
        ObjectsConstructor(tokenObjects);
        if (pools.IsCancel) return;

        // Vincula os nós CellFunctionNode (a função Cell) à seção Cell de cada fase
        BindCellFunctions();

        // Finalize the binding of the component parameters of the variables Uiso and Debye
        BindUisoDebye();

        // Finalize the binding of the ADP markers (UStatic, THERMAL, UStaticCorrelated)
        BindAdpMarkers();

        // A void atom (Va) is off the calculation: the refinement parameters that are only used by void
        // atoms do not yield to the gradient and have to be fixed by hand. The refinable parameters that
        // were used by void atoms alone are left out of the cycle, with their real value.
        FixVoidVariables();

        // Summary of the objects that were built
        if (pools.VariablesRead().Count(x => x.Value != null) > 0)
        {
            pools.TerminalWrite(terminalLevel, $"Variables: {pools.VariablesRead().Count(x => x.Value != null)}");
        }
        // objects is never null here, since ObjectsConstructor creates it when missing.
        if (objects.Experimentals.Count > 0)
            pools.TerminalWrite(terminalLevel, $"Experimentals: {objects.Experimentals.Count}");
        if (objects.Simulation.Count > 0)
            pools.TerminalWrite(terminalLevel, $"Simulations: {objects.Simulation.Count}");

        pools.SetIsReader(false);

        // Runs only after IsReader is cleared. Inside, it stops at once when any error was written
        // during the build.
        InitialCalculation();
    }

    /// <summary>
    /// Fixes the refinable parameters that only void atoms use.
    /// </summary>
    private void FixVoidVariables()
    {
        // The flag is cleared on every build, so a variable that is no longer used only by void
        // atoms is refined again.
        IReadOnlyDictionary<int, Variable> vars = pools.VariablesRead();
        foreach (Variable variable in vars.Values)
            if (variable is not null)
                variable.FixedByVoid = false;

        // The cells of the experimentals and simulations that have void atoms
        List<Cell> cells = objects.Experimentals.Concat(objects.Simulation)
                                                .OfType<ExperimentalBase>()
                                                .SelectMany(e => e.Phases)
                                                .Where(p => p.Cell?.Voids is not null && p.Cell.Voids.Count > 0)
                                                .Select(p => p.Cell)
                                                .ToList();
        // With no void atoms, every FixedByVoid stays false.
        if (cells.Count == 0)
            return;

        static bool IsVoid(ObjectBase ix)
        {
            return ix is AtomBase iy && iy.IsVoid;
        }

        // What the Calculation, the experimentals and the simulations depend on, void atoms left out
        HashSet<int> used = new(objects.Calculation.GetAllVariablesDependent(IsVoid));
        foreach (ObjectBase obj in objects.Experimentals.Concat(objects.Simulation).OfType<ObjectBase>())
            used.UnionWith(obj.GetAllVariablesDependent(IsVoid));

        // The variables referenced by aliases
        foreach (Variable variable in vars.Values)
            variable?.ForEachNode(node =>
        {
            if (node is VariableAlias va && va.ReferencedVariable() is { } referenced)
                used.Add(referenced.IndexPoolVar);
        });

        // Variables only used by void atoms, those are fixed
        List<Variable> alone = [];
        foreach (Cell cell in cells)
        {
            List<int> lines = [];
            foreach (AtomBase atom in cell.Voids)
            {
                bool fitAlone = false;
                // An index missing from used is a variable that only void atoms depend on. alone
                // can hold the same variable twice; setting the flag twice does nothing more.
                foreach (int index in atom.GetAllVariablesDependent())
                    if (!used.Contains(index) && vars.TryGetValue(index, out Variable variable) && variable is not null)
                    {
                        fitAlone |= variable.IsFit || variable.OneByOneFit;
                        alone.Add(variable);
                    }
                // The warning lists an atom only when one of its lone variables is refinable. Lone
                // fixed variables are still flagged at the end without a warning.
                if (fitAlone)
                    lines.Add(atom.Line);
            }
            if (lines.Count > 0)
                pools.TerminalWrite(1, $"WARNING: void atoms (Va) do not change the calculation: the refinable markers on lines {string.Join(", ", lines)} are kept fixed");
        }

        foreach (Variable variable in alone)
            variable.FixedByVoid = true;
    }

    /// <summary>
    /// Vincula os nós CellFunctionNode (a função <c>Cell</c>) aos objetos de geometria Cell das fases.
    /// Uma função Cell solta, fora de qualquer fase, é um erro.
    /// </summary>
    private void BindCellFunctions()
    {
        // Cells de todas as fases dos experimentos e das simulações
        List<(ExperimentalBase experimental, Cell cell)> phases = objects.Experimentals
            .Concat(objects.Simulation)
            .OfType<ExperimentalBase>()
            .SelectMany(e => e.Phases.Where(p => p.Cell is not null).Select(p => (experimental: e, cell: p.Cell)))
            .ToList();
        List<Cell> cells = phases.Select(t => t.cell).ToList();

        // Reinicia a geometria das fases de cada experimento e, nos Experimental, passa a temperatura e o USystematic
        foreach ((ExperimentalBase experimental, Cell cell) in phases)
        {
            // The geometry of every phase is reset on each build so that bindings from the
            // previous build are gone. Only an Experimental passes temperature and USystematic;
            // Data and the simulations do not.
            cell.Geometry.Reset();
            if (experimental is Experimental measured)
                cell.Geometry.SetExperimental(measured.TemperatureNode, measured.USystematicNode);
        }

        // Cell functions achadas no VariablePool, com a variável dona
        List<(Variable owner, CellFunctionNode node)> found = [];
        foreach (Variable variable in pools.VariablesRead().Values)
            variable?.ForEachNode(node =>
        {
            if (node is CellFunctionNode cfn)
            {
                // Unbind clears IsBound left over from the previous build before the node is
                // matched again.
                cfn.Unbind();
                found.Add((variable, cfn));
            }
        });
        // With no Cell functions, the geometry has still been reset above.
        if (found.Count == 0)
            return;

        // Vincula cada Cell function à Cell cujas linhas contêm a variável dona; se falhar, erro único
        HashSet<CellFunctionNode> rejected = new(ReferenceEqualityComparer.Instance);
        int code = 0;
        string message = null;
        foreach (Cell cell in cells)
        {
            HashSet<int> lines = cell.VariableLines();
            foreach ((Variable owner, CellFunctionNode node) in found)
                if (!node.IsBound && !rejected.Contains(node) && lines.Contains(owner.Line))
                    if (!cell.Geometry.TryBind(node, out code, out message))
                    {
                        rejected.Add(node);
                        pools.ErrorsWrite(node.Line, code, "Cell", message);
                    }
        }

        // Cell functions que ficaram fora de qualquer fase
        foreach ((Variable owner, CellFunctionNode node) in found)
        {
            // A node that was rejected already has its error, so only nodes that no cell claimed
            // get 1113.
            if (!node.IsBound && !rejected.Contains(node))
                pools.ErrorsWrite(node.Line, 1113, node.Name, node.Name + " can only be used inside a Cell paragraph");
        }
    }

    /// <summary>
    /// Finaliza o binding dos nós filhos das variáveis Uiso e Debye
    /// </summary>
    private void BindUisoDebye()
    {
        AtomUBinding.BindUisoDebye(InscriptionAtoms(), pools);
    }

    /// <summary>
    /// Finaliza o binding dos nós filhos dos marcadores de ADP (UStatic, THERMAL, UStaticCorrelated),
    /// para todos os átomos da inscrição: Cell, Phase e Inscripition.
    /// </summary>
    private void BindAdpMarkers()
    {
        AtomUBinding.BindAdpMarkers(InscriptionAtoms(), pools);
    }

    /// <summary>
    /// Atoms of all the inscriptions: the Cell of the Phase of each Experimental and Simulation
    /// </summary>
    private List<AtomBase> InscriptionAtoms()
    {
        // Phases without a Cell, and a Cell with null Atoms, add no atoms.
        return objects.Experimentals.Concat(objects.Simulation)
                                    .OfType<ExperimentalBase>()
                                    .SelectMany(e => e.Phases)
                                    .Select(p => p.Cell)
                                    .OfType<Cell>()
                                    .SelectMany(c => c.Atoms ?? [])
                                    .ToList();
    }

    private void ObjectsConstructor(IEnumerable<ObjectFields> tokenObjects)
    {
        // The objects are kept between builds and updated. Clear sets them to null, so the next
        // build creates everything again.
        if (objects is null)
            objects = new PoolObjects(pools);

        // Variaveis para acompanhamento da velocidade do algoritimo
        TimeSpan lastTime = PelreniaStatic.SW.Elapsed;

        // É preciso contar quantas ocorrencias dos objetos existem pois novas podem aparecer e as atuais serem removidas,
        // por exemplo, quando salvamos e abrimos o resultado já salvo, parâmetros podem ser removidos e criados novamente
        int countCalculation = 0;
        int countExperimentals = 0;
        // Entries are matched by position: the nth Experimental or Data in the text meets the nth
        // entry of objects.Experimentals, and the nth Simulation or DataSimulation meets the nth
        // entry of objects.Simulation. An entry of the same type is updated in place and keeps its
        // state; one of another type is replaced. For example, with [Experimental, Data] kept from
        // the last build and a text with Data before Experimental, both entries are replaced by
        // new objects.
        int countSimulations = 0;

        foreach (ObjectFields item in tokenObjects)
            if (item.ObjectClass != null)
            {
                bool isWord = Variable.IsWordVariable(item.ObjectClass, pools);
                // Variable lines and TerminalDetail are skipped here; TerminalDetail is handled in
                // Build.
                if (!isWord && item.ObjectClass.ToUpperInvariant() != "TERMINALDETAIL")
                {
                    switch (item.ObjectClass.ToUpperInvariant())
                    {
                        case "EXPERIMENTAL":
                            {
                                countExperimentals++;
                                if (objects.Experimentals.Count < countExperimentals)
                                    objects.Experimentals.Add(new Experimental(item, null));
                                else if (objects.Experimentals[countExperimentals - 1] is Experimental)
                                    (objects.Experimentals[countExperimentals - 1] as ObjectBase).Update(item);
                                else
                                    objects.Experimentals[countExperimentals - 1] = new Experimental(item, null);
                            }
                            break;
                        case "DATA":
                            {
                                countExperimentals++;
                                if (objects.Experimentals.Count < countExperimentals)
                                    objects.Experimentals.Add(new Objects.Data.Data(item));
                                else if (objects.Experimentals[countExperimentals - 1] is Objects.Data.Data)
                                    (objects.Experimentals[countExperimentals - 1] as ObjectBase).Update(item);
                                else
                                    objects.Experimentals[countExperimentals - 1] = new Objects.Data.Data(item);
                            }
                            break;
                        case "SIMULATION":
                            {
                                countSimulations++;
                                if (objects.Simulation.Count < countSimulations)
                                    objects.Simulation.Add(new Simulation(item));
                                else if (objects.Simulation[countSimulations - 1] is Simulation)
                                    (objects.Simulation[countSimulations - 1] as ObjectBase).Update(item);
                                else
                                    objects.Simulation[countSimulations - 1] = new Simulation(item);
                            }
                            break;
                        case "DATASIMULATION":
                            {
                                countSimulations++;
                                if (objects.Simulation.Count < countSimulations)
                                    objects.Simulation.Add(new DataSimulation(item));
                                else if (objects.Simulation[countSimulations - 1] is DataSimulation)
                                    (objects.Simulation[countSimulations - 1] as ObjectBase).Update(item);
                                else
                                    objects.Simulation[countSimulations - 1] = new DataSimulation(item);
                            }
                            break;
                        case "CALCULATION":
                            {
                                countCalculation++;
                                // Only the first Calculation is applied. Each later one writes
                                // 1160, the same code as a repeated TerminalDetail.
                                if (countCalculation != 1)
                                    pools.ErrorsWrite(item.Line, 1160, item.ObjectClass, "");
                                else
                                    objects.Calculation.Update(item);
                            }
                            break;
                        default:
                            {
                                (int error, string message) = ErrorMethods.GetObjectsError(item.ObjectClass);
                                pools.ErrorsWrite(item.Line, error, item.ObjectClass, message);
                            }
                            break;
                    }
                }
                else if (isWord && ObjectFields.HasObjectChild(item.Children))
                {
                    // Variável não pode ter paragrafo e subtopicos
                    pools.ErrorsWrite(item.Line, 1120, "Variable", "Variables can't have a paragraph or subtopics");
                }
            }

        // Without a Calculation in the text, the kept Calculation is reset so that settings from
        // the last build don't stay.
        if (countCalculation == 0)
            objects.Calculation.Reset();
        // Entries past the ones found in this text are dropped. For example, 3 kept Experimentals
        // and 2 in the text give RemoveRange(2, 1).
        if (objects.Experimentals.Count > countExperimentals)
            objects.Experimentals.RemoveRange(countExperimentals, objects.Experimentals.Count - countExperimentals);
        if (objects.Simulation.Count > countSimulations)
            objects.Simulation.RemoveRange(countSimulations, objects.Simulation.Count - countSimulations);
    }

    /// <summary>
    /// Adiciona na pool as variáveis explicitas e implicitas encontradas.
    /// </summary>
    private void VariableListConstructor(PoolPelreniaToken pelreniaToken)
    {
        pools.VariablesProblemClear();

        // Variaveis para acompanhamento da velocidade do algoritimo
        TimeSpan lastTime;

        List<VariableFields> varFieldsExplicit = pelreniaToken.GetTokenVariablesExplicit();
        // With no explicit list, the pool is left as it is, implicit variables included.
        if (varFieldsExplicit is null)
            return;

        // Variaveis explicitas do token

        // Tira do Pool os Variable removidos/inalterados
        // Primeiro salva as keys já que a lista de keys pode mudar dentro do 'for' que varre as keys atuais, 'for' que verifica que nenhum dos parametros/variaveis removida
        pools.VariablesProcessKeyList();
        int[] varKeys = pools.VariableKeys;
        for (int i = 0; i < varKeys.Length; i++)
        {
            // remove is true when the identifier is still present in the text, and those keys are
            // kept. For the others, an empty slot is removed, an explicit variable has its slot
            // written null, and an implicit variable is removed.
            bool remove = false;
            foreach (VariableFields varToVerify in varFieldsExplicit)
                if (!pools.VariablesIsNull(varKeys[i]) && pools.VariablesIdentifier(varKeys[i]) == varToVerify.Identifier)
                {
                    remove = true;
                    break;
                }
            if (!remove)
            {
                if (pools.VariablesIsNull(varKeys[i]))
                    pools.VariablesRemove(varKeys[i]);
                else if (!pools.VariablesRead(varKeys[i]).IsImplicit)
                    pools.VariablesWriteNull(varKeys[i]);
                else if (!pools.VariablesIsNull(varKeys[i]) && pools.VariablesRead(varKeys[i]).IsImplicit)
                    pools.VariablesRemove(varKeys[i]);
            }
        }
        lastTime = PelreniaStatic.SW.Elapsed;

        if (pools.TerminalDetail)
            pools.TerminalWrite(this.terminalLevel, $"{GetType().Name}: Converte MatchCollection das variáveis em VariableStrings [{(PelreniaStatic.SW.Elapsed - lastTime).TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)}ms]");

        // Verifica se existe erros, os internal identfiers são as palavras reservadas "X", "XL", "XPEAK", "IPEAK", "FWHM", "HKL", "XMIN", "XMAX", "YMIN", "YMAX"
        lastTime = PelreniaStatic.SW.Elapsed;
        // Identifier errors are written, but the variables are still built.
        VerifyInternalIdentfiers(varFieldsExplicit, pools);
        if (pools.TerminalDetail)
            pools.TerminalWrite(this.terminalLevel, $"{GetType().Name}: verify internal identifiers [{(PelreniaStatic.SW.Elapsed - lastTime).TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)}ms]");


        // Initer variaveis explicitas
        pools.VariablesProcessKeyList();
        varKeys = pools.VariableKeys;

        // All negative (implicit) keys are dropped here, whether or not they are still in the
        // text. Implicit variables are always created again below and never updated.
        for (int i = 0; i < varKeys.Length; i++)
        {
            if (varKeys[i] < 0) // implicits
                pools.VariablesRemove(varKeys[i]);
        }
        try
        {
            Parallel.For(0, varFieldsExplicit.Count, EngineParallel.Options(pools), j =>
            {
                // An explicit variable with an empty identifier is an error (1240). An empty
                // implicit identifier is skipped without an error.
                if (string.IsNullOrWhiteSpace(varFieldsExplicit[j].Identifier))
                    pools.ErrorsWrite(varFieldsExplicit[j].Line, 1240, varFieldsExplicit[j].Identifier, "Variable identifier is empty");
                else
                {
                    // Procura a variável na pool pelo identifier
                    int index = int.MinValue;
                    int count = 0;
                    for (int i = 0; i < varKeys.Length; i++)
                    {
                        if (!pools.VariablesIsNull(varKeys[i]) && pools.VariablesIdentifier(varKeys[i]) == varFieldsExplicit[j].Identifier)
                        {
                            count++;
                            index = varKeys[i];
                            break;
                        }
                    }

                    // Every occurrence of a repeated identifier reports 3300, so an identifier
                    // written three times gives three errors. Each occurrence is still created or
                    // updated.
                    int count2 = 0;
                    for (int i = 0; i < varFieldsExplicit.Count; i++)
                    {
                        if (varFieldsExplicit[i].Identifier == varFieldsExplicit[j].Identifier)
                            count2++;
                    }
                    if (count2 > 1)
                        pools.ErrorsWrite(varFieldsExplicit[j].Line, 3300, varFieldsExplicit[j].Identifier, "");

                    // A criação ou atualização da variável é dentro da thread para que ela possa criar os nós
                    if (index != int.MinValue)
                    {
                        Variable var = pools.VariablesRead(index);
                        var.Update(varFieldsExplicit[j]);

                        pools.BuildNode(var);
                    }
                    else
                    {
                        Variable var = new(varFieldsExplicit[j]);
                        pools.BuildNode(var);

                        // Variáveis explicitas têm índice positivo, incrementado até achar um livre na pool
                        var.SetIndexPool(j);
                        while (!pools.VariablesTryAdd(var))
                            var.SetIndexPool(var.IndexPoolVar + 1);
                    }
                }
            });
        }
        catch (OperationCanceledException) { }  // Cancelado por casusa do Cancel

        // Variaveis implicitas do token
        pools.VariablesProcessKeyList();
        varKeys = pools.VariableKeys;

        // Returning here leaves out the index pass at the end of the method.
        List<VariableFields> varFieldsImplicit = pelreniaToken.GetTokenVariablesImplicit();
        if (varFieldsImplicit is null)
            return;
        if (varFieldsImplicit.Count > 0)
            try
            {
                Parallel.For(0, varFieldsImplicit.Count, EngineParallel.Options(pools), j =>
                {
                    if (!string.IsNullOrWhiteSpace(varFieldsImplicit[j].Identifier))
                    {
                        // A criação ou atualização da variável é dentro da thread para que ela possa criar os nós
                        Variable var = new(varFieldsImplicit[j]);
                        pools.BuildNode(var);

                        // Variáveis implicitas têm índice negativo, decrementado até achar um livre na pool
                        var.SetIndexPool(-j - 1);
                        while (!pools.VariablesTryAdd(var))
                            var.SetIndexPool(var.IndexPoolVar - 1);
                    }
                });
            }
            catch (OperationCanceledException) { }  // Cancelado por casusa do Cancel

        // Ajuste do indice das variaveis pois ao usar TryAdd da pool não temos controle sobre o indice de algumas variáveis colocadas na pool
        // processar a sequencia para organizar os negativos, para os indices que dependem das negativas funcionarem 
        pools.VariablesProcessKeyList();
        varKeys = pools.VariableKeys;
        for (int i = 0; i < varKeys.Length; i++)
            if (!pools.VariablesIsNull(varKeys[i]) && pools.VariablesRead(varKeys[i]).IndexPoolVar != varKeys[i])
                pools.VariablesRead(varKeys[i]).SetIndexPool(varKeys[i]);
    }

    /// <summary>
    /// Avisa quando a temperatura de um experimento é refinada, mas nenhum outro valor do modelo depende dela.
    /// </summary>
    private void WarnUnidentifiableTemperature()
    {
        List<Experimental> withTemperature = objects.Experimentals.OfType<Experimental>().Where(e => e.TemperatureNode is not null).ToList();
        if (withTemperature.Count == 0)
            return;

        // The set compares by reference. The temperature nodes themselves are skipped, so a
        // temperature does not count as its own user.
        HashSet<Node> temperatureNodes = new(withTemperature.Select(e => e.TemperatureNode), ReferenceEqualityComparer.Instance);
        HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
        foreach (ObjectBase item in objects.Experimentals.Concat(objects.Simulation).OfType<ObjectBase>().Append(objects.Calculation))
            item.ForEachDecimalNode((_, _, node) =>
        {
            if (!temperatureNodes.Contains(node))
                foreach (Variable v in VariablesOf(node))
                    used.Add(v.Identifier);
        });

        foreach (Experimental experimental in withTemperature)
        {
            // Only the refinable variables behind the temperature node are checked.
            List<string> fit = VariablesOf(experimental.TemperatureNode).Where(v => v.IsFit).Select(v => v.Identifier).ToList();
            if (Results.TemperatureModelWarnings.IsUnidentifiable(fit, used))
                pools.TerminalWrite(terminalLevel, string.Format(CultureInfo.InvariantCulture, "WARNING: the Temperature of experimental \"{0}\" (line {1}) is refined, but nothing in the model depends on it, so the data cannot determine it. Use it in an expression (UisoDebye, a parametric cell) or fix it.", experimental.Label, experimental.TemperatureLine));
        }
    }

    /// <summary>
    /// Avisa quando, com um único experimento, o USystematic é refinado junto com o deslocamento de todos os átomos.
    /// </summary>
    private void WarnCorrelatedUSystematic()
    {
        List<Experimental> experimentals = objects.Experimentals.OfType<Experimental>().ToList();
        // Only Experimental counts toward the single-experimental rule; Data entries don't. The
        // check runs only when USystematicNode is set.
        if (experimentals.Count == 1 && experimentals[0].USystematicNode is Node node)
            WarnCorrelatedUSystematic(experimentals[0], node);
    }

    private void WarnCorrelatedUSystematic(Experimental experimental, Node node)
    {
        List<bool> independent = [];
        foreach (Phase phase in experimental.Phases)
            foreach (AtomBase atom in phase.Cell?.Atoms ?? [])
            {
                // An anisotropic atom counts as independent only when its first three components
                // each have a refinable variable. Fewer than three components counts as not
                // independent.
                if (atom.UanisComponentNodes is { } comps)
                    independent.Add(comps.Count >= 3 && comps.Take(3).All(c => VariablesOf(c).Any(v => v.IsFit)));
                else
                    independent.Add(atom.HasUiso && VariablesOf(atom.nUiso).Any(v => v.IsFit));
            }

        if (Results.TemperatureModelWarnings.IsUSystematicCorrelated(1, VariablesOf(node).Any(v => v.IsFit), independent))
            pools.TerminalWrite(terminalLevel, string.Format(CultureInfo.InvariantCulture, "WARNING: the USystematic of experimental \"{0}\" (line {1}) is refined together with the displacement parameter of every atom. With a single experimental only their sums are determined, so USystematic and the U values are fully correlated. Fix USystematic, fix one U, or refine USystematic against experimentals measured at different temperatures.", experimental.Label, experimental.USystematicLine));
    }

    /// <summary>
    /// With a single experimental only the sum of UStatic and the other U terms is determined, so both parts are
    /// refined yet the split between them is not. Refining the static part against experimentals measured at
    /// different temperatures is what the parameter is for.
    /// </summary>
    private void WarnStaticPartCorrelated()
    {
        // Only Experimental counts here too; with any number other than one, the warning is never
        // written.
        int experimentals = objects.Experimentals.OfType<Experimental>().Count();
        if (experimentals != 1)
            return;

        List<string> atoms = [];
        foreach (Phase phase in objects.Experimentals.OfType<Experimental>().SelectMany(e => e.Phases))
            foreach (AtomBase atom in phase.Cell?.Atoms ?? [])
            {
                if (!atom.HasAdpMarkers)
                    continue;

                HashSet<string> markerFit = new(
                    atom.UisoMarkers.Concat(atom.UanisMarkers is null
                                                ? Array.Empty<AdpMarkerNode>()
                                                : atom.UanisMarkers.SelectMany(m => m))
                        .SelectMany(m => VariablesOf(m))
                        .Where(v => v.IsFit)
                        .Select(v => v.Identifier), StringComparer.OrdinalIgnoreCase);
                // The rest is every refinable identifier under the ADP roots that is not already
                // behind a marker. Identifiers are compared ignoring case.
                List<string> rest = AtomUBinding.AdpRoots(atom)
                                                .SelectMany(r => VariablesOf(r))
                                                .Where(v => v.IsFit)
                                                .Select(v => v.Identifier)
                                                .Where(id => !markerFit.Contains(id))
                                                .ToList();
                // Each atom label is listed once.
                if (Results.TemperatureModelWarnings.IsStaticPartCorrelated(experimentals, markerFit, rest) && !atoms.Contains(atom.Label))
                    atoms.Add(atom.Label);
            }

        if (atoms.Count > 0)
            pools.TerminalWrite(terminalLevel, string.Format(CultureInfo.InvariantCulture, "WARNING: the static part of U (UStatic or UStaticCorrelated) of {0} is refined together with the rest of the same U. With a single experimental only their sum is determined, so the split between static and thermal U is not. Fix one of the parts, or refine the static part against experimentals measured at different temperatures with a temperature-dependent thermal part (UisoDebye).", string.Join(", ", atoms.Select(l => "\"" + l + "\""))));
    }

    /// <summary>
    /// Checks that the variable of each CompositionDistribution takes the composition of a single Phase and is
    /// used only inside the paragraph of that Phase.
    /// </summary>
    private void CheckCompositionVariableIsolation()
    {
        List<Phase> phases = objects.Experimentals.Concat(objects.Simulation)
                                                  .OfType<ExperimentalBase>()
                                                  .SelectMany(e => e.Phases)
                                                  .Where(p => p.CompositionDistribution is not null)
                                                  .ToList();
        if (phases.Count == 0)
            return;

        // variable -> Phase that it takes the composition of, and the composition owners inside it
        Dictionary<Variable, (Phase phase, HashSet<ObjectBase> inside)> ownerOf = new(ReferenceEqualityComparer.Instance);
        foreach (Phase phase in phases)
        {
            CompositionDistribution distribution = phase.CompositionDistribution;
            // The unsupported-feature checks run for every phase with a distribution, even when it
            // has no slice variable.
            CheckCompositionUnsupported(phase, distribution);
            if (!distribution.RefreshSliceVariable())
                continue;

            Variable identifier = distribution.SliceVariable;
            // The same Variable cannot take the composition of two phases. The first phase keeps
            // it and each later one gets error 2100.
            if (ownerOf.TryGetValue(identifier, out _))
                pools.ErrorsWrite(distribution.Line, 2100, distribution.ObjectClass, string.Format(CultureInfo.InvariantCulture, "CompositionDistribution variable \"{0}\" already takes the composition of the Phase in line {1}: each Phase with a CompositionDistribution needs its own variable", identifier.Identifier, ownerOf[identifier].phase.Line));
            else
            {
                HashSet<ObjectBase> inside = new(ReferenceEqualityComparer.Instance);
                // Every object owning a decimal node in the phase counts as inside it, except the
                // distribution itself. Any other property of the distribution that uses the
                // variable is therefore an error.
                phase.ForEachDecimalNode((owner, _, _) => inside.Add(owner));
                inside.Remove(distribution);               // the CompositionDistribution line itself is not a place to use the variable
                ownerOf[identifier] = (phase, inside);
            }
        }
        if (ownerOf.Count == 0)
            return;

        // Calculation is scanned as well. One error is written per property line that uses the
        // variable outside its phase.
        foreach (ObjectBase item in objects.Experimentals.Concat(objects.Simulation).OfType<ObjectBase>().Append(objects.Calculation))
            item?.ForEachDecimalNode((owner, property, node) =>
            {
                // The variable parameter of CompositionDistribution itself is skipped
                if (owner is CompositionDistribution distribution && distribution.IsVariableParameter(property))
                    return;
                foreach (Variable v in VariablesOf(node))
                    if (ownerOf.TryGetValue(v, out var info) && !info.inside.Contains(owner))
                        pools.ErrorsWrite(property.Line, 2100, "CompositionDistribution", string.Format(CultureInfo.InvariantCulture, "Variable \"{0}\" takes the composition of each slice of the Phase in line {1} and can only be used inside that Phase paragraph, out of the CompositionDistribution line: line {2} ({3}) uses it", v.Identifier, info.phase.Line, property.Line, owner.ObjectClass));
            });
    }

    /// <summary>
    /// Reports what a Phase with CompositionDistribution does not support: Cell functions bound to its cell, the
    /// declared bond valence restraint, UisoDebye and the ADP markers of its atoms.
    /// </summary>
    private void CheckCompositionUnsupported(Phase phase, CompositionDistribution distribution)
    {
        Cell cell = phase.Cell;
        if (cell is null)
            return;

        string Unsupported(string what)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} is not available in a Phase with CompositionDistribution (line {1}): each composition slice has its own Cell", what, distribution.Line);
        }
        void Reject(Node node)
        {
            // Matches by reference against this cell's geometry, so a Cell function bound to
            // another phase is left alone.
            if (node is CellFunctionNode cfn && ReferenceEquals(cfn.Cell, cell.Geometry))
                pools.ErrorsWrite(cfn.Line, 2100, cfn.Name, Unsupported(cfn.Name));
        }

        // Cell functions bound to the geometry of this cell
        foreach (Variable variable in pools.VariablesRead().Values)
            variable?.ForEachNode(Reject);
        if (cell.DeclaredBondValenceRestraint is { } bondValence)
            pools.ErrorsWrite(bondValence.Line, 2100, bondValence.ObjectClass, Unsupported(bondValence.ObjectClass));

        // One atom can report both errors.
        foreach (AtomBase atom in cell.Atoms ?? [])
        {
            if (atom.UisoDebye is not null)
                pools.ErrorsWrite(atom.Line, 2100, atom.ObjectClass, Unsupported("UisoDebye"));
            if (atom.HasAdpMarkers)
                pools.ErrorsWrite(atom.Line, 2100, atom.ObjectClass, Unsupported("UStatic and UStaticCorrelated"));
        }
    }

    /// <summary>
    /// Every variable the <c>node</c> tree depends on: the variables in the tree and, recursively, the variables
    /// they depend on.
    /// </summary>
    private static HashSet<Variable> VariablesOf(Node node)
    {
        HashSet<Variable> found = new(ReferenceEqualityComparer.Instance);
        Stack<Variable> pending = new();
        node.ForEachNode(n =>
        {
            if (n is Variable ownVariable)
                pending.Push(ownVariable);
            foreach (Variable dependent in n.VariablesDependent ?? [])
                pending.Push(dependent);
        });
        while (pending.Count > 0)
        {
            Variable variable = pending.Pop();
            // found.Add returns false for a variable already seen, so a cycle in
            // VariablesDependent ends and each variable is returned once. A null
            // VariablesDependent counts as empty.
            if (found.Add(variable))
                foreach (Variable dependent in variable.VariablesDependent ?? [])
                    pending.Push(dependent);
        }
        return found;
    }

    private void InitialCalculation()
    {
        // When any error was written, the build ends after construction and nothing is calculated.
        if (pools.ErrorsCount() != 0)
            return;

        // Start Init and Prepare()
        // Variaveis para acompanhamento da velocidade do algoritimo
        TimeSpan lastTime = PelreniaStatic.SW.Elapsed;
        int[] varKeys;
        if (pools.VariablesCount() > 0)
        {
            // Processa as dependências de cada variável (VariablesDependent).
            // Antes de inicializar todos os parametros é necessário processar essas depencias
            pools.VariablesProcessKeyList();
            varKeys = pools.VariableKeys;
            for (int i = 0; i < varKeys.Length; i++)
                if (!pools.VariablesIsNull(varKeys[i]))
                {
                    if (pools.CancelAsyncRead() || pools.IsCancel)
                        return;

                    Variable var = pools.VariablesRead(varKeys[i]);
                    var.ClearDependence();
                    var.ProcessDependence();
                    pools.BuildNode(var);
                }

            // These checks run only when the pool has variables. CheckCompositionUnsupported
            // compares each Cell function with cell.Geometry, so it needs the binding done by
            // BindCellFunctions during Build.
            WarnUnidentifiableTemperature();
            WarnCorrelatedUSystematic();
            WarnStaticPartCorrelated();
            CheckCompositionVariableIsolation();

            // Inits all explicit variables
            if (pools.CancelAsyncRead() || pools.IsCancel)
                return;
            try
            {
                Parallel.For(0, varKeys.Length, EngineParallel.Options(pools), i =>
                {
                    if (pools.CancelAsyncRead() || pools.IsCancel)
                        return;
                    if (!pools.VariablesIsNull(varKeys[i]) && !pools.VariablesRead(varKeys[i]).IsInternalDependent && !pools.VariablesRead(varKeys[i]).IsImplicit)
                        pools.EvaluateNode(pools.VariablesRead(varKeys[i]), null, null, null);
                });
            }
            catch (OperationCanceledException) { return; }  // Cancelado por casusa do Cancel
            catch (Exception) { throw; }

            if (pools.CancelAsyncRead() || pools.IsCancel)
                return;
            try
            {
                // Restrictions are checked in a second pass, after every explicit variable has
                // been evaluated by the loop above. Implicit and internal-dependent variables are
                // skipped in both passes.
                Parallel.For(0, varKeys.Length, EngineParallel.Options(pools), i =>
                {
                    if (!pools.VariablesIsNull(varKeys[i]) && !pools.VariablesRead(varKeys[i]).IsInternalDependent && !pools.VariablesRead(varKeys[i]).IsImplicit)
                    {
                        Variable var = pools.VariablesRead(varKeys[i]);
                        var.RestrictionVerify();
                        pools.BuildNode(var);
                    }
                });
            }
            catch (OperationCanceledException) { return; }  // Cancelado por casusa do Cancel
            catch (Exception) { throw; }

            if (pools.CancelAsyncRead() || pools.IsCancel)
                return;

            List<int> lines = [];
            string linesString = string.Empty;
            int countImplicit, countExplicit, countDependet, countFixa, countRefinavel, countRefinavelOneByOne;
            countExplicit = countFixa = countDependet = countImplicit = countRefinavel = countRefinavelOneByOne = 0;

            IReadOnlyDictionary<int, Variable> values = pools.VariablesRead();
            foreach (var item in pools.VariablesRead())
                if (item.Value is not null)
                {
                    // The sign of the key comes from SetIndexPool: explicit variables take indices
                    // from j upward and implicit ones from -1 downward.
                    if (item.Key < 0)
                    {
                        // Negative indexes are the implicit variables
                        countImplicit++;
                        if (item.Value.OneByOneFit)
                        {
                            countRefinavelOneByOne++;
                            // Each line is listed once, in the order it was first seen.
                            if (!lines.Contains(item.Value.Line))
                                lines.Add(item.Value.Line);
                        }
                    }
                    else
                    {
                        // Positive indexes are the explicit variables
                        countExplicit++;

                        // Dependentes, dependem de outras variáveis
                        if (item.Value.CountVariablesDependet > 0)
                            countDependet++;
                        // Fixa, não depende de outras variáveis; as refináveis são contadas à parte
                        else if (item.Value.CountVariablesDependet == 0)
                        {
                            countFixa++;
                            if (item.Value.IsFit)
                                countRefinavel++;
                        }

                        if (item.Value.OneByOneFit)
                        {
                            countRefinavelOneByOne++;
                            if (!lines.Contains(item.Value.Line))
                                lines.Add(item.Value.Line);
                        }
                    }
                }

            for (int i = 0; i < lines.Count; i++)
            {
                // Builds text such as " in line(s): 3, 7". With no lines it stays empty.
                if (string.IsNullOrEmpty(linesString))
                    linesString += $" in line(s): {lines[i]}";
                else
                    linesString += $", {lines[i]}";
            }

            pools.TerminalWrite(terminalLevel, "Variables Processed [" + (PelreniaStatic.SW.Elapsed - lastTime).TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture) + "ms]");
            pools.TerminalWrite(terminalLevel + 1, $"Implicit variables: {countImplicit}");
            pools.TerminalWrite(terminalLevel + 1, $"Explicit variables: {countExplicit} | {countDependet} are dependent | {countRefinavel} are refinables");
            pools.TerminalWrite(terminalLevel + 1, $"One by one: {countRefinavelOneByOne}{linesString}");
        }

        // Pré-calculo dos objetos.
        lastTime = PelreniaStatic.SW.Elapsed;
        try
        {
            // PreCalculateNode runs before PreCalcule, and cancellation is checked after each.
            objects.Calculation.PreCalculateNode();
            if (pools.IsCancel)
                return;
            objects.Calculation.PreCalcule();
            if (pools.IsCancel)
                return;
        }
        catch (Exception)
        {
            throw;
        }
        pools.TerminalWrite(terminalLevel, string.Format(CultureInfo.InvariantCulture, "Computer Processed [{0}ms]", (PelreniaStatic.SW.Elapsed - lastTime).TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)));

        // Calcula a simulação
        if (!pools.IsNoCalculeSimulation && objects.Simulation.Count > 0)
        {
            lastTime = PelreniaStatic.SW.Elapsed;
            for (int i = 0; i < objects.Simulation.Count; i++)
                if (objects.Simulation[i] is Simulation or DataSimulation)
                {
                    bool changed = (objects.Simulation[i] is Simulation s) ? s.Changed : objects.Simulation[i] is DataSimulation ds && ds.Changed;
                    if (changed)
                    {
                        try
                        {
                            (objects.Simulation[i] as DataXYE).WriteXYInterval();
                            if (pools.IsCancel)
                                return;
                            (objects.Simulation[i] as DataXYE).CalculeSymulation();
                            if (pools.IsCancel)
                                return;
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }
                }

            pools.TerminalWrite(terminalLevel, string.Format(CultureInfo.InvariantCulture, "Simulation Processed [{0}ms]", (PelreniaStatic.SW.Elapsed - lastTime).TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)));
        }

    }

    // Verifica se as variáveis estão usando variáveis e palavras dos sistemas como identifier, que não é permitido
    private static void VerifyInternalIdentfiers(List<VariableFields> fields, IPools pools)
    {
        for (int i = 0; i < fields.Count; i++)
        {
            bool error = false;
            // The first three lists stop at the first match. The enumerator check runs only when
            // none of them matched. The class-name check always runs, so one identifier can get
            // two errors.
            for (int ii = 0; ii < InternalIdentifiers.Length && !error; ii++)
                if (fields[i].Identifier.ToUpperInvariant() == InternalIdentifiers[ii])
                {
                    pools.ErrorsWrite(fields[i].Line, 1241, "Variable", string.Format(CultureInfo.InvariantCulture, "Variable identifier can not be the same of the internal identifier \"{0}\"", fields[i].Identifier));
                    error = true;
                }

            for (int ii = 0; ii < InternalIdentifiers2.Length && !error; ii++)
                if (fields[i].Identifier.ToUpperInvariant() == InternalIdentifiers2[ii])
                {
                    pools.ErrorsWrite(fields[i].Line, 1241, "Variable", string.Format(CultureInfo.InvariantCulture, "Variable identifier can not be the same of the reserved word \"{0}\"", fields[i].Identifier));
                    error = true;
                }

            for (int ii = 0; ii < InternalConstants.Length && !error; ii++)
                if (fields[i].Identifier.ToUpperInvariant() == InternalConstants[ii])
                {
                    pools.ErrorsWrite(fields[i].Line, 1241, "Variable", string.Format(CultureInfo.InvariantCulture, "Variable identifier can not be the same of the internal constants \"{0}\"", fields[i].Identifier));
                    error = true;
                }

            if (!error)
            {
                // Verifica os enumeradores, não vai permitir identifier variaveis que sejam igual a um enumerador
                string[] names = System.Enum.GetNames(typeof(Enumerators.EnumeratorProperty));
                foreach (string name in names)
                    if (fields[i].Identifier.ToUpperInvariant() == name.ToUpperInvariant())
                    {
                        pools.ErrorsWrite(fields[i].Line, 1241, "Variable", string.Format(CultureInfo.InvariantCulture, "Variable identifier can't be same of a internal enumerator \"{0}\"", fields[i].Identifier));
                        error = true;
                    }
            }

            // Verifica se o identifier é uma classe
            ClassInfo classInfo = ClassList.GetClassInfo(fields[i].Identifier);
            if (classInfo != null)
            {
                pools.ErrorsWrite(fields[i].Line, 1241, "Variable", "Variable identifier can't be same of the first word from Pelrenia dictionary \"" + classInfo.ObjectClass + "\"");
                error = true;
            }
        }
    }

    // As variaveis internas, essas não devem conflitar com as variáveis do usuário
    static readonly string[] InternalIdentifiers = ["X", "XL", "XPEAK", "IPEAK", "FWHM", "HKL", "XMIN", "XMAX", "YMIN", "YMAX"];
    // Identifier que são palavras reservadas
    static readonly string[] InternalIdentifiers2 = ["MIN", "MAX", "TRUE", "FALSE"];
    // As constantes internas
    static readonly string[] InternalConstants = ["E", "PI", "NAN", "HPLANK", "CLIGHT", "NAVOG"];
}
