/*
 * Recomputes a crystal phase's per-cycle state before its pattern is calculated: lattice
 * parameters, rigid bodies, atom and void positions, and atomic scattering factors. The HKL
 * reflection list is rebuilt only when the space group, special positions, a lattice parameter (by
 * more than 0.01) or the d-range (by more than 0.1% relative) changed. User-defined reflections
 * are then matched to generated reflections of the same family, or inserted at a new index.
 * Structure factors F2 are recomputed in parallel only when something feeding them changed.
 * Reflections to drop are queued in removeRef and purged by removeReflection, and the cancel flags
 * in pools are checked between stages so the method can return with later stages undone.
 */
using BaseLibrary.Collections;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Pelrenia;
using Pelrenia.Basic;
using Pelrenia.Crystallography;
using Pelrenia.Crystallography.Symbols;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.Atoms;
using Pelrenia.Objects.ObjectsBase;
using Pelrenia.Objects.Profiles;

namespace Pelrenia.Objects.Crystallography
{
  public partial class Cell : ObjectBase
  {

    #region Calcule

    /// <summary>
    /// Order matters here: lattice and rigid bodies come before reflections, positions come before
    /// special-position detection, and the reflection list is rebuilt before F2 is computed,
    /// because each stage reads what the previous one produced.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void PreCalculeCore(CarrierExperimental carrierExp)
    {
      if (pools.IsCancel || pools.isCancelOptimiation)
        return;

      // ti times each stage and tti times the whole call; both are measured only when detailed
      // terminal output is on outside optimisation.
      if (!pools.IsOptimize && pools.TerminalDetail)
      {
        ti = PelreniaStatic.SW.Elapsed;
        tti = PelreniaStatic.SW.Elapsed;
      }

      base.PreCalcule(carrierExp.carrierCalc);
      Lattice.CalculeLatticeParameters();

      VerifyPreCalcule(carrierExp.carrierCalc, null, null);

      if (pools.IsCancel || pools.isCancelOptimiation)
        return;

      // Rigid bodies: recalculados antes de gerar os picos HKL.
      PlaceRigidBodies(carrierExp.carrierCalc);

      if (pools.IsCancel || pools.isCancelOptimiation)
        return;

      try
      {
        // Reset pass, which also creates _reflections on first use: every user-created reflection
        // is marked for removal and every verified flag is cleared. The user-reflection matching
        // below re-verifies and un-marks the ones still backed by a user entry, so stale ones end
        // up removed.
        Parallel.ForEach(_reflections ?? (_reflections = new BaseLibrary.Collections.OrderedRefMap<ReflectionHKL>()), pools.Options(), (r, state) =>
        {
          // Stops on an optimisation cancel, or on a global cancel that has not yet reached the
          // parallel cancellation token.
          if (pools.isCancelOptimiation || (pools.IsCancelGlobal && !pools.CancelParallel.IsCancellationRequested))
          {
            state.Stop();
            return;
          }
          if (r.Value.IsUserCreated)
            r.Value.IsToRemove = true;

          if (r.Value.IsVerified)
            r.Value.IsVerified = false;
        });
      }
      catch (OperationCanceledException)
      {
        return;
      }
      catch (Exception e)
      {
        // Any other failure is logged under code 2410 and ends the precalculation for this cell.
        pools.ErrorsWrite(Line, 2410, ObjectClass, e.Message); return;
      }

      if (!pools.IsOptimize && pools.TerminalDetail)
        pools.TerminalWrite(TerminalLevel + 1, $"{GetType().Name}: Calculando Lattice Parameters [{(PelreniaStatic.SW.Elapsed - ti).TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture) + "ms"}]");


      if (!pools.IsOptimize && pools.TerminalDetail)
        ti = PelreniaStatic.SW.Elapsed;

      // Atoms count as changed when either count differs from the value recorded at the last
      // verification.
      var atomChanged = countAtomToVerify != countAtom
        || countRealAtomToVerify != (_atoms?.Count ?? 0);

      var asfChanged = DetectAsfChange(carrierExp);

      for (int i = 0; i < _atoms?.Count; i++)
      {
        _atoms[i].PreCalcule(carrierExp.carrierCalc, null);

        if (pools.IsCancel || pools.isCancelOptimiation) return;

        // Equivalent positions are regenerated only when the space group changed or the atom
        // moved; clearing PositionChanged makes the next call skip this work.
        if (spaceGroupChanged || _atoms[i].PositionChanged)
        {
          SGMethods.CalculeAtomsPositions(in AllAtomPositionGenerator, _atoms[i]);

          if (_atoms[i].PositionChanged)
            _atoms[i].PositionChanged = false;
        }

        // The element is looked up by the atomic number in ScateringFactor.Item2, and an element
        // missing from the table gets an empty AtomInfo. The ASF is reloaded when the table
        // changed, or in ASF mode when fn1 or fn2 is still zero.
        if (carrierExp.AtomData.Elements.ContainsKey((int)_atoms[i].ScateringFactor.Item2))
        {
          if (asfChanged ||
            (carrierExp.IsASF && (_atoms[i].Fn1 == 0 || _atoms[i].Fn2 == 0)))
            _atoms[i].SetASF(carrierExp.AtomData.Elements[(int)_atoms[i].ScateringFactor.Item2], carrierExp.IsASF);
        }
        else _atoms[i].SetASF(new AtomInfo(), carrierExp.IsASF);

        // Resolve os SiteElement do átomo contra a carrierExp.AtomData.
        if (_atoms[i].IsSite)
        {
          SetElementsASF(_atoms[i], carrierExp, asfChanged);
        }
      }

      // Voids get the same position regeneration as atoms, but their scattering factor is always
      // empty. SpecialPosChanged is cleared on every call, so voids never trigger a reflection
      // rebuild.
      for (int i = 0; i < _voids?.Count; i++)
      {
        var v = _voids[i];
        v.PreCalcule(carrierExp.carrierCalc, null);

        if (pools.IsCancel || pools.isCancelOptimiation) return;

        if (spaceGroupChanged || v.PositionChanged)
        {
          SGMethods.CalculeAtomsPositions(in AllAtomPositionGenerator, in v);
          v.PositionChanged = false;
        }
        v.SpecialPosChanged = false;

        // void: fator f zerado (nao espalha).
        v.SetASF(new AtomInfo(), carrierExp.IsASF);
      }

      if (!pools.IsOptimize && pools.TerminalDetail)
        pools.TerminalWrite(TerminalLevel + 1, $"{GetType().Name}: Cálculo da multiplicidade dos átomos [{(PelreniaStatic.SW.Elapsed - ti).TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture) + "ms"}]");

      if (pools.IsCancel || pools.isCancelOptimiation) return;

      if (!pools.IsOptimize && pools.TerminalDetail)
        ti = PelreniaStatic.SW.Elapsed;


      var isSpecialPositionChanged = DetectSpecialPositionChanged();

      bool maxOrdemChanged = false;

      // On the first call, or when the parameter count changes, both arrays are allocated.
      // initialLatticePar keeps the starting values for the divergence check. lastLatticePar
      // starts at zero, so any parameter further than 0.01 from zero flags a change.
      if (lastLatticePar == null || lastLatticePar.Length != Lattice.Parameters.Count)
      {
        lastLatticePar = new double[Lattice.Parameters.Count];
        initialLatticePar = new double[Lattice.Parameters.Count];
        for (int i = 0; i < initialLatticePar.Length; i++)
          initialLatticePar[i] = pools.EvaluateNode(Lattice.Parameters[i], carrierExp.carrierCalc);
      }

      // lastLatticePar is updated only once a change beyond 0.01 is seen, so small drifts add up.
      // Example: stored 5.000 and current 5.004 leave it at 5.000; a later 5.012 differs by 0.012,
      // flags the change and updates it. After the flag is set, any later parameter that differs
      // at all is also updated.
      for (int i = 0; i < lastLatticePar.Length; i++)
      {
        var lp = pools.EvaluateNode(Lattice.Parameters[i], carrierExp.carrierCalc);
        if (lastLatticePar[i] != lp)
        {
          if (!maxOrdemChanged && global::System.Math.Abs(lastLatticePar[i] - pools.EvaluateNode(Lattice.Parameters[i], carrierExp.carrierCalc)) > 0.01)
            maxOrdemChanged = true;

          if (maxOrdemChanged)
            lastLatticePar[i] = pools.EvaluateNode(Lattice.Parameters[i], carrierExp.carrierCalc);

        }
      }

      // The change is relative to the new value: a stored dMin of 1.000 against a current 1.002
      // gives |−0.002/1.002| ≈ 0.002, which is above 0.001, so the d-range counts as changed.
      var dminmaxChanged = global::System.Math.Abs((lastDMin - carrierExp.carrierCalc.dMin) / carrierExp.carrierCalc.dMin) > 0.001
               || global::System.Math.Abs((lastDMax - carrierExp.carrierCalc.dMax) / carrierExp.carrierCalc.dMax) > 0.001;

      var isDegenerate = false;

      // Reflections are rebuilt only when the cell has atoms; the non-short-circuit | evaluates
      // every flag.
      if ((_atoms?.Count > 0) && (spaceGroupChanged | isSpecialPositionChanged | maxOrdemChanged | dminmaxChanged))
      {
        for (int i = 0; i < lastLatticePar.Length; i++)
          lastLatticePar[i] = pools.EvaluateNode(Lattice.Parameters[i], carrierExp.carrierCalc);

        if (lastDMin != carrierExp.carrierCalc.dMin)
          lastDMin = carrierExp.carrierCalc.dMin;

        if (lastDMax != carrierExp.carrierCalc.dMax)
          lastDMax = carrierExp.carrierCalc.dMax;

        //ReflectionsHKL
        ReflectionsChanged = true;
        // The list is cleared before the index bounds are recomputed from dMin, so a degenerate
        // cell ends this pass with no reflections.
        _reflections.Clear();
        Lattice.CalculeMaxOrdem(carrierExp.carrierCalc.dMin);
        isDegenerate = Lattice.IsReflectionRangeDegenerate();

        // Divergencia de celula: parametro que se afasta do valor inicial alem da
        // faixa relativa (LatticeDivergenceRatio) torna a celula degenerada.
        if (initialLatticePar != null)
        {
          // Example: an initial value of 10.0 that is now 13.0 has moved 0.3 relative. If that
          // exceeds LatticeDivergenceRatio, the cell is degenerate and every pool variable the
          // parameter depends on is reported through DegenerateCellParameterAdd.
          for (int i = 0; i < initialLatticePar.Length && i < Lattice.Parameters.Count; i++)
          {
            var ip = initialLatticePar[i];
            if (ip <= 0d)
              continue; // referencia zero ou negativa: ignorada

            var cur = pools.EvaluateNode(Lattice.Parameters[i], carrierExp.carrierCalc);
            if (global::System.Math.Abs(cur - ip) / ip <= LatticeDivergenceRatio)
              continue;

            isDegenerate = true;
            var vars = Lattice.Parameters[i].VariablesDependent;
            if (vars != null)
              for (int v = 0; v < vars.Count; v++)
                pools.DegenerateCellParameterAdd(vars[v].IndexPoolVar);

            if (pools.IsOptimize && vars != null && vars.Count > 0)
              pools.TerminalWrite(TerminalLevel + 1,
                $"LATTICE DIVERGENCE: cell parameter {i} (line {Line}) moved {((cur - ip) / ip).ToString("P1", CultureInfo.InvariantCulture)} from its initial value ({ip.ToString("G5", CultureInfo.InvariantCulture)} → {cur.ToString("G5", CultureInfo.InvariantCulture)}) — beyond the {LatticeDivergenceRatio.ToString("P0", CultureInfo.InvariantCulture)} relative limit; no reflections generated, step reverted and parameter set one-by-one");
          }
        }

        IsDegenerate = isDegenerate;

        // Degenerate cells record error 1133 and skip generation, so the list stays empty.
        if (isDegenerate)
          pools.AddErrorNode(TerminalLevel, Line, 1133, ObjectClass,
              "Degenerate cell: a lattice parameter diverged (reflection index range too large); no reflections generated for this phase.",
              Lattice.Parameters, false);
        else
        {
          // Generation time is always profiled, and it is also recorded separately while function
          // limits are being collected.
          var profileStart = pools.Profiler.Begin();
          Lattice.CalculeListReflection(_reflections, carrierExp.carrierCalc);
          if (pools.IsCollectingFunctionLimits)
            pools.Profiler.EndGenerationInRecollection(profileStart);
          pools.Profiler.EndGeneration(profileStart);
        }

        for (int i = 0; i < _atoms?.Count; i++)
          if (_atoms[i].SpecialPosChanged)
            _atoms[i].SpecialPosChanged = false;

        // Multiplicity needs a Laue group; without one, reflections keep their current
        // multiplicity.
        if (Laue != null)
          Lattice.CalculeReflectionMultiplicity(_reflections, Laue);

        FVerifyAnalytic();

        removeReflection(removeRef);
      }

      if (!pools.IsOptimize && pools.TerminalDetail)
        pools.TerminalWrite(TerminalLevel + 1, $"{GetType().Name}: Cálculo da lista de reflexão e multiplicidade[{(PelreniaStatic.SW.Elapsed - ti).TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture) + "ms"}]");
      if (pools.IsCancel)
        return;

      if (!isDegenerate && _reflectionsUser?.Count > 0)
      {
        ReflectionsChanged = true;
        if ((ReflectionsChanged || reflectionUserChanged || _reflectionsUser.Count > 0)
            || asfChanged || dminmaxChanged
            )
        {
          // Each iteration enters the stage barrier with its own index, and the finally block
          // closes the stage loop even when the loop is cancelled or throws.
          var userLoop = pools.BeginStageLoop(CalculationStage.Precalculation);
          try
          {
            Parallel.ForEach(_reflectionsUser, pools.Options(), (ru, state, index) =>
            {
              using (StageBarrier.Enter(userLoop, index))
              {
              // Null entries are removed from the user list and not processed.
              if (ru == null)
              {
                _reflectionsUser.Remove(ru);
                return;
              }

              ru.PreCalcule(carrierExp.carrierCalc, null);

              // int.MinValue is the marker for "not linked"; a stored index whose key no longer
              // exists is reset to it so the family search below runs.
              if (ru.Index != int.MinValue && !_reflections.ContainsKey(ru.Index))
                ru.Index = int.MinValue;

              // There are four cases. A generated reflection of the same family takes the user
              // definition. A generated reflection of another family drops its user link. A
              // user-created reflection of another family is queued for removal. A user-created
              // reflection of the same family is kept.
              if (ru.Index != int.MinValue)
              {
                var r = _reflections[ru.Index];
                if (!r.IsUserCreated && Lattice.IsSameFamily(ru.HKL, r.HKL))
                {
                  r.SetReflectionUser(ru); r.IsVerified = true;
                  if (r.IsToRemove)
                    r.IsToRemove = false;
                }
                else if (!r.IsUserCreated)
                {
                  // Pico gerado de outra família: remove o vínculo do usuário
                  // e marca o pico como verificado.
                  if (r.HasUserDefinition)
                    r.RemoveUserDefinitions();
                  r.IsVerified = true;
                }
                else if (!Lattice.IsSameFamily(ru.HKL, r.HKL))
                {
                  r.IsToRemove = true;
                  RemoveRefEnqueue(ru.Index);
                }
                else
                {
                  r.IsVerified = true;
                  r.IsToRemove = false;
                }
              }

              // Linear search over all keys; the first reflection of the same family wins, and the
              // user entry is linked to its key.
              if (ru.Index == int.MinValue)
              {
                var list = _reflections.GetKeysList();
                bool insideMap = false;

                for (int i = 0; i < list.Count; i++)
                {
                  var r = _reflections[list[i]];
                  if (r != null)
                  {
                    if (Lattice.IsSameFamily(ru.HKL, r.HKL))
                    {
                      r.SetReflectionUser(ru);
                      if (r.IsToRemove)
                        r.IsToRemove = false;

                      r.IsVerified = true;
                      ru.Index = list[i];
                      insideMap = true;

                      break;
                    }
                  }
                }

                // No family match, so a new reflection is built from the user entry. On a key
                // collision the index moves up by one until TryAdd succeeds: if 120 is taken, 121
                // is tried.
                if (!insideMap)
                {
                  int newIndex = Lattice.CalculeReflectionIndex(ru.HKL);
                  while (!_reflections.TryAdd(newIndex, new ReflectionHKL(ru)))
                    newIndex++;

                  ru.Index = newIndex;
                  _reflections[newIndex].IsVerified = true;
                  _reflections[newIndex].IsToRemove = false;

                  Lattice.CalculeReflectionMultiplicity(_reflections[newIndex], Laue);
                }
              }

              if (pools.isCancelOptimiation || ((pools.IsCancelGlobal && !pools.CancelParallel.IsCancellationRequested)))
              {
                state.Stop();
                return;
              }
              }
            });
          }
          catch (OperationCanceledException)
          {
          }
          catch (Exception) { throw; }
          finally
          {
            pools.EndStageLoop(userLoop);
          }
        }
        removeReflection(removeRef);
      }
      else if (hadRefUser)
      {
        try
        {
          Parallel.ForEach(_reflections, pools.Options(), (r, state) =>
          {
            if (r.Value.HasUserDefinition)
            {
              bool isUser = r.Value.IsUserCreated;
              if (!r.Value.IsVerified)
              { r.Value.RemoveUserDefinitions(); r.Value.IsVerified = true; }
              else if (_reflectionsUser != null && !_reflectionsUser.Contains(r.Value.GetReflectionUser()))
              {
                r.Value.RemoveUserDefinitions();
                if (!r.Value.IsVerified)
                  r.Value.IsVerified = true;
              }

              if (isUser)
              {
                var remR = _reflections.SingleOrDefault(x => x.Value == r.Value);
                if (remR.Value != null) RemoveRefEnqueue(remR.Key);
              }
              else r.Value.IsToRemove = false;
            }

            if (pools.isCancelOptimiation || ((pools.IsCancelGlobal && !pools.CancelParallel.IsCancellationRequested)))
            {
              state.Stop();
              return;
            }
          });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception) { throw; }
        removeReflection(removeRef);
      }

      if (!pools.IsOptimize && pools.TerminalDetail)
        ti = PelreniaStatic.SW.Elapsed;

      // The result is needed again by FinalizeChangeFlags at the end.
      bool atomParamChanged = DetectAtomChanged(carrierExp);

      if (isASF != carrierExp.IsASF)
        isASF = carrierExp.IsASF;

      uSystematicNode = carrierExp.nUSystematic;
      uSystematic = carrierExp.dUSystematic;
      // Compared by bit pattern, so +0.0 against −0.0 counts as a change and identical NaN values
      // do not.
      bool uSysChanged = BitConverter.DoubleToInt64Bits(uSystematic) != BitConverter.DoubleToInt64Bits(uSystematicInF2);

      // Any one of these inputs invalidates every F2; each flag is evaluated without
      // short-circuit.
      bool needCalculeF2 = (spaceGroupChanged || Lattice.ParametersChanged) | atomChanged | atomParamChanged | asfChanged | dminmaxChanged | uSysChanged;

      if (needCalculeF2)
        StructureFactorPasses = StructureFactorPasses + 1;

      // The loop also runs without an F2 change when user reflections exist or existed, so that
      // d-spacings and user links are refreshed.
      if (needCalculeF2 || hadRefUser || _reflectionsUser?.Count > 0)
      {
        var f2Loop = pools.BeginStageLoop(CalculationStage.Precalculation);
        try
        {
          Parallel.ForEach(_reflections, pools.Options(), (r, state) =>
          {
            using (StageBarrier.Enter(f2Loop, r.Key))
            {
              // Null or flagged reflections are only queued here, because removeReflection runs
              // after the parallel loop finishes.
              if (r.Value == null || r.Value.IsToRemove)
              {
                RemoveRefEnqueue(r.Key);
                return;
              }

              if (r.Value.HasUserDefinition)
              {
                if (!r.Value.IsVerified)
                {
                  r.Value.RemoveUserDefinitions();
                  r.Value.IsVerified = true;
                }
                else if (_reflectionsUser != null && !_reflectionsUser.Contains(r.Value.GetReflectionUser()))
                {
                  r.Value.RemoveUserDefinitions();
                  if (!r.Value.IsVerified)
                    r.Value.IsVerified = true;
                }
              }

              // D is computed before F2 because both structure-factor routines and the systematic
              // correction take it.
              Lattice.CalculeD(r.Value);

              if (_atoms?.Count > 0 & needCalculeF2)
              {
                // The ASF variant also receives the centrosymmetry flag of the space group.
                r.Value.F2 = isASF
                    ? CellMethods.CalculeStructureFactorASF(r.Value.HKL, r.Value.D, _atoms,
                        Lattice.AS, Lattice.BS, Lattice.CS, SpaceGroup.isCentroSymmetric)
                    : CellMethods.CalculeStructureFactor(r.Value.HKL, r.Value.D, _atoms,
                        Lattice.AS, Lattice.BS, Lattice.CS);

                // The systematic factor is applied to F2 only when it is non-zero.
                if (uSystematic != 0)
                  r.Value.F2 *= CellMethods.USystematicF2Factor(r.Value.D, uSystematic);
              }

              // User-created reflections inserted without a multiplicity get one here.
              if (r.Value.IsUserCreated && r.Value.Multiplicity == 0)
                Lattice.CalculeReflectionMultiplicity(r.Value, Laue);

              if (pools.isCancelOptimiation || ((pools.IsCancelGlobal && !pools.CancelParallel.IsCancellationRequested)))
              {
                state.Stop();
                return;
              }
            }
          });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception) { throw; }
        finally
        {
          pools.EndStageLoop(f2Loop);
        }
      }

      // uSystematicInF2 is stored only when the pass was not cancelled, so an interrupted pass is
      // redone on the next call.
      if (uSysChanged && !pools.IsCancel && !pools.isCancelOptimiation)
        uSystematicInF2 = uSystematic;

      removeReflection(removeRef);

      if (needCalculeF2)
      {
        // Threshold pruning runs only after a real F2 recomputation, with atoms present and a
        // positive threshold.
        if (_atoms?.Count > 0 && pools.StructureFactorThreshold > 0)
        {
          if (_reflections?.Count > 0)
          {
            RemoveReflectionsBelowStructureFactorThreshold(pools.StructureFactorThreshold);
          }
        }
      }

      if (!pools.IsOptimize && pools.TerminalDetail)
        pools.TerminalWrite(TerminalLevel + 1, $"{GetType().Name}: Cálculo dos picos HKL [{(PelreniaStatic.SW.Elapsed - ti).TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture) + "ms"}]");

      // Cálculo da multiplicidade dos picos

      if (!pools.IsCancel && !pools.isCancelOptimiation && _reflections != null && Laue != null)
      {
        if (_atoms?.Count > 0)
        {
          // Multiplicity is recomputed for the whole list, and any reflection the recomputation
          // flagged for removal is then queued and purged.
          Lattice.CalculeReflectionMultiplicity(_reflections, Laue);

          foreach (var r in _reflections)
            if (r.Value != null && r.Value.IsToRemove)
              removeRef.Enqueue(r.Key);

          removeReflection(removeRef);
        }
      }

      // Change flags are reset last, after every stage above has read them.
      FinalizeChangeFlags(atomParamChanged);


      if (!pools.IsOptimize && pools.TerminalDetail)
        pools.TerminalWrite(TerminalLevel + 1, $"{GetType().Name}: Cáculo total da célula [{(PelreniaStatic.SW.Elapsed - tti).TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture) + "ms"}]");
    }

    /// <summary>
    /// Detecta se algum elemento da tabela mudou o fator de espalhamento atômico (ASF),
    /// comparando FnsOld com Fns, ou se algum átomo está fora de sincronia com a tabela.
    /// </summary>
    private bool DetectAsfChange(CarrierExperimental carrierExp)
    {
      // If Fns.xy is null, the ?. comparison is false, so that element counts as changed.
      var changed = false;
      foreach (var d in carrierExp.AtomData.Elements)
        if (!(d.Value.FnsOld.X == d.Value.Fns.xy?.X && d.Value.FnsOld.Y == d.Value.Fns.xy?.Y))
        {
          changed = true;
          break;
        }

      // Even with an unchanged table, atoms whose stored fn1 or fn2 disagree with it force a
      // reload.
      return changed || AtomAsfOutOfSync(carrierExp);
    }

    /// <summary>
    /// Verifica se alguma fn1/fn2 do átomo (uma por elemento, no modo site)
    /// difere do ASF atual da carrierExp.
    /// </summary>
    private bool AtomAsfOutOfSync(CarrierExperimental carrierExp)
    {
      // Só se aplica no modo ASF.
      if (!carrierExp.IsASF) return false;

      // Site atoms are checked per element; other atoms use their single atomic number, and the
      // first mismatch returns true.
      for (int i = 0; i < _atoms?.Count; i++)
      {
        if (_atoms[i].IsSite)
        {
          foreach (var sd in _atoms[i].Elements)
            if (FnsOutOfSync(carrierExp, sd.AtomicNumber, sd.Fn1, sd.Fn2))
              return true;
        }
        else if (FnsOutOfSync(carrierExp, _atoms[i].ScateringFactor.Item2, _atoms[i].Fn1, _atoms[i].Fn2))
          return true;
      }
      // Every atom matched the current table.
      return false;
    }

    #endregion
  }
}
