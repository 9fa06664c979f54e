/*
 * Resolves the cell's space group or lattice system from its first parameter, rebuilds the lattice
 * and symmetry data when that changes, and copies the remaining decimal parameters into the
 * lattice. It also lists the scattering species of the atoms in order. Before experimental
 * pre-calculation, it snapshots cached state while function limits are being collected and
 * registers a callback that restores that state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BaseLibrary.Collections;
using Pelrenia.Crystallography;
using Pelrenia.Crystallography.Symbols;
using Pelrenia.Math.Matrix;
using Pelrenia.Objects;
using Pelrenia.Objects.Atoms;

namespace Pelrenia.Objects.Crystallography;

public partial class Cell : ObjectBase
{
    /// <summary>
    /// Parameters[0] names a space group or lattice system, and Parameters[1..] are the lattice's
    /// decimal values; the lattice is rebuilt only while spaceGroupChanged is set, and this method
    /// never clears that flag.
    /// </summary>
    private void ProcessLattice()
    { 
        var spaceGroupInfo = SGMethods.GetSpaceGroup(Parameters[0].ValueString);
        // A lookup that yields index 0 is reassigned and marked changed on every call, even if it
        // matches the current index, so an unresolved name is rebuilt each time.
        if (spaceGroupInfo.Index != SpaceGroup.Index || spaceGroupInfo.Index == 0) { SpaceGroup = spaceGroupInfo; spaceGroupChanged = true; }
        if (spaceGroupChanged)
        {
            // A nonzero ITC number means a numbered space group: the lattice is built with its
            // axis choice, and the position generator is sized by the Hall atom multiplicity
            // before it is filled; otherwise the name is treated as a bare lattice system with no
            // space-group symmetry.
            if (SpaceGroup.ITCNumber != 0)
            {
                var axisChoice = SGMethods.AxisChoice(SpaceGroup);
                Lattice = LatticeBase.LatticeConstruct(SpaceGroup.Lattice, pools, Line, axisChoice);
                HallOperations = HallConstructor.Process(SpaceGroup.Hall);
                AllAtomPositionGenerator = new iMatrix[HallOperations.AtomMultiplicity];
                SGMethods.AllPositionsGeneration(in AllAtomPositionGenerator, in HallOperations);
                Lattice.SpaceGroupOperations = Pelrenia.Crystallography.SpaceGroupOperations.FromSpaceGroup(SpaceGroup);
                ReconcileSymmetryOperations();
                Laue = SGMethods.GetLaue(SpaceGroup.ITCNumber);
            }
            else
            {
                Laue = SGMethods.GetLaue(Parameters[0].ValueString);
                Lattice = LatticeBase.LatticeConstruct(Parameters[0].ValueString, pools, Line);
                // Cristalografia sem SpaceGroup
                ItaOperations = ItaSymmetryOperations.Default.For(-1);
                SymmetryReconciliation = null;
                if (AllAtomPositionGenerator != null) AllAtomPositionGenerator = null;
            }
            // Atoms and voids are refreshed from SpaceGroup's Wyckoff data in both branches.
            for (var i = 0; i < (Atoms?.Count ?? 0); i++) Atoms[i].SetWyckoffInfos(SpaceGroup.WyckoffInfos);
            for (var i = 0; i < (_voids?.Count ?? 0); i++) _voids[i].SetWyckoffInfos(SpaceGroup.WyckoffInfos);
        }
        if (Lattice == null) pools.ErrorsWrite(Line, 2410, ObjectClass, String.Format(CultureInfo.InvariantCulture, "The SpaceGroup or Lattice system is not recognized: {0}", Parameters[0].ValueString));
        // Returns before Lattice is touched once the pool is cancelled.
        if (pools.IsCancel) return;
        Lattice.Line = Line;
        // para economisar cálculos, faço pouca checagem
        for (var i = 1; i < Parameters.Count; i++)
            if (Lattice.Parameters.Count < i) Lattice.Parameters.Add(Parameters[i].ValueDecimal);
            else if (Lattice.Parameters[i - 1] != Parameters[i].ValueDecimal)
                Lattice.Parameters[i-1] = Parameters[i].ValueDecimal;
        // Parameters[i] maps to Lattice.Parameters[i-1]; the loop above overwrites changed values
        // and appends missing ones, and this trims any surplus, e.g. 4 parameters (name plus 3
        // decimals) against 6 stored values gives RemoveRange(3, 3), which leaves 3.
        if (Lattice.Parameters.Count > Parameters.Count - 1)
            Lattice.Parameters.RemoveRange(Parameters.Count - 1, Lattice.Parameters.Count - (Parameters.Count - 1));
        // Reports error 1132 when the number of decimals given differs from what the lattice
        // system requires.
        if (Lattice.TotalParameters != Lattice.Parameters.Count)
            pools.ErrorsWrite(Line, 1132, ObjectClass, $"The {SGMethods.GetLatticeString(SGMethods.GetLatticeEnum(Lattice))} lattice system must have {Lattice.TotalParameters} decimal parameter(s)");
    }
  
    /// <summary>
    /// Returns null when there are no atoms; a site atom adds one (ion type, atomic number) pair
    /// per element, any other atom adds its single scattering-factor pair, in _atoms order.
    /// </summary>
    public Queue<(string, short)> GetAtoms()
    {
        if (_atoms is null || _atoms.Count == 0) return null;
        var retVal = new Queue<(string, short)>();
        foreach (var atom in _atoms)
        { 
            if (atom.IsSite) foreach (var element in atom.Elements) retVal.Enqueue((element.IonType, element.AtomicNumber));
            else retVal.Enqueue((atom.ScateringFactor.Item1, atom.ScateringFactor.Item2));
        }
        return retVal;
    }

    public override void PreCalculateNode()
    { base.PreCalculateNode(); }

    /// <summary>
    /// Only one restore is registered at a time: collectionRestoreRegistered stays set until the
    /// registered callback runs and clears it.
    /// </summary>
    public void PreCalcule(AllCarriers.CarrierExperimental carrierExp)
    {
        atomData = carrierExp.AtomData;
        if (pools.IsCollectingFunctionLimits && !collectionRestoreRegistered)
        {
            // The snapshot is taken before PreCalculeCore, so the restore reverts whatever the
            // core pass changes.
            var memento = CaptureForCollection();
            collectionRestoreRegistered = true;
            pools.RegisterFunctionLimitCollectionRestore(() =>
            {
                RestoreAfterCollection(memento);
                collectionRestoreRegistered = false;
            });
        }
        PreCalculeCore(carrierExp);
    }

    /// <summary>
    /// The last lattice parameters are cloned, so later in-place edits do not alter the snapshot;
    /// the reflection map is stored as parallel key and value arrays.
    /// </summary>
    private CollectionMemento CaptureForCollection()
    {
        var memento = new CollectionMemento
        {
            LastLatticePar = lastLatticePar is null ? null : (double[])lastLatticePar.Clone(),
            InitialLatticePar = initialLatticePar,
            LastDMin = lastDMin,
            LastDMax = lastDMax,
            IsDegenerate = IsDegenerate,
            ReflectionsChanged = ReflectionsChanged,
            SpaceGroupChanged = spaceGroupChanged,
            ParametersChanged = parametersChanged,
            ReflectionUserChanged = reflectionUserChanged,
            LastComputerASF = lastComputerASF,
            IsASF = isASF,
            CountAtomToVerify = countAtomToVerify,
            CountRealAtomToVerify = countRealAtomToVerify,
            ReflectionKeys = _reflections?.OrderedKeys.ToArray(),
            ReflectionValues = _reflections?.OrderedValues.ToArray(),
        };
        // snapshot dos user reflections: salva apenas o index
        if (_reflectionsUser != null)
        {
            // Only each user reflection's Index is saved, and a null entry is recorded as
            // int.MinValue.
            memento.UserReflectionIndexes = new int[_reflectionsUser.Count];
            for (var i = 0; i < memento.UserReflectionIndexes.Length; i++)
                memento.UserReflectionIndexes[i] = _reflectionsUser[i]?.Index ?? int.MinValue;
        }
        if (_atoms != null)
        {
            // Each atom's position markers are captured by the atom itself, in list order.
            memento.AtomMarkers = new AtomBase.PositionMarkers[_atoms.Count];
            for (var i = 0; i < _atoms.Count; i++) memento.AtomMarkers[i] = _atoms[i].CapturePositionMarkers();
        }
        return memento;
    }

    /// <summary>
    /// Loops run over the shorter of the current and saved lengths, so items added since the
    /// snapshot are left as they are, and null user reflections are skipped.
    /// </summary>
    private void RestoreAfterCollection(CollectionMemento memento)
    {
        lastLatticePar = memento.LastLatticePar;
        initialLatticePar = memento.InitialLatticePar;
        lastDMin = memento.LastDMin;
        lastDMax = memento.LastDMax;
        IsDegenerate = memento.IsDegenerate;
        ReflectionsChanged = memento.ReflectionsChanged;
        spaceGroupChanged = memento.SpaceGroupChanged;
        parametersChanged = memento.ParametersChanged;
        reflectionUserChanged = memento.ReflectionUserChanged;
        lastComputerASF = memento.LastComputerASF;
        isASF = memento.IsASF;
        countAtomToVerify = memento.CountAtomToVerify;
        countRealAtomToVerify = memento.CountRealAtomToVerify;

        // Reverte as reflections ao snapshot pre-iteration.
        (_reflections ??= new OrderedRefMap<ReflectionHKL>()).
            SetFromOrdered(memento.ReflectionKeys, memento.ReflectionValues);
        if (_reflectionsUser != null && memento.UserReflectionIndexes != null)
            for (var i = 0; i < _reflectionsUser.Count && i < memento.UserReflectionIndexes.Length; i++)
                if (_reflectionsUser[i] != null)
                    _reflectionsUser[i].Index = memento.UserReflectionIndexes[i];

        // Restaura markers de posicao dos atomos ao snapshot pre-iteration.
        if (_atoms != null && memento.AtomMarkers != null)
            for (var i = 0; i < _atoms.Count && i < memento.AtomMarkers.Length; i++)
                _atoms[i].RestorePositionMarkers(ref memento.AtomMarkers[i]);

        // Flags the lattice parameters as changed after the cached values have been put back.
        Lattice.ParametersChanged = true;
    }

    /// <summary>
    /// Uses the pool's override when one is set; otherwise 0.5.
    /// </summary>
    private double LatticeDivergenceRatio => pools.LatticeDivergenceRatioOverride ?? 0.5;

    /// <summary>
    /// Queues a reflection index onto removeRef.
    /// </summary>
    private void RemoveRefEnqueue(int index) => removeRef.Enqueue(index);
}
