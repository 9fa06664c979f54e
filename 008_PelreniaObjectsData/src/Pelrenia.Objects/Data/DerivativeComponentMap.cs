using System;
using System.Collections.Generic;

namespace Pelrenia.Objects.Data;

/// <summary>
/// Precomputed mapping from varKey -> set of phases whose profile functions
/// depend on that varKey, plus the set of background variables. Built once and reused
/// across iterations so that derivative accumulation can skip phases (and background)
/// that a given varKey cannot influence.
/// </summary>
internal sealed class DerivativeComponentMap
{
   private readonly Dictionary<int, bool[]> phaseMaskByVar;
   private readonly HashSet<int> backgroundVars;
   private readonly bool[] allPhases;
   private readonly bool[] noPhases;

   public int PhaseCount { get; }

   private DerivativeComponentMap(int phaseCount, Dictionary<int, bool[]> phaseMaskByVar, HashSet<int> backgroundVars)
   {
      PhaseCount = phaseCount;
      this.phaseMaskByVar = phaseMaskByVar;
      this.backgroundVars = backgroundVars;

      // Cached shared mask arrays for the common all-phases / no-phases cases; callers
      // treat the returned array as read-only.
      allPhases = new bool[phaseCount];
      for (int i = 0; i < phaseCount; i++)
         allPhases[i] = true;

      noPhases = new bool[phaseCount];
   }

   /// <summary>
   /// Build the dependency map from per-phase variable sets (indexed by phase order).
   /// Background variables are tracked separately; global vars participate in every
   /// phase's contribution.
   /// </summary>
   public static DerivativeComponentMap Build(
      IReadOnlyList<IReadOnlyCollection<int>> phaseVarSets,
      IReadOnlyCollection<int> backgroundVarSet,
      IReadOnlyCollection<int> globalVarSet)
   {
      int phaseCount = phaseVarSets.Count;
      Dictionary<int, bool[]> phaseMaskByVar = [];

      for (int p = 0; p < phaseCount; p++)
      {
         foreach (int key in phaseVarSets[p])
         {
            // A key repeated within one phase set just sets the same flag again.
            bool[] mask = GetOrCreateMask(phaseMaskByVar, key, phaseCount);
            mask[p] = true;
         }
      }

      // Globals stay shared across every phase.
      foreach (int key in globalVarSet)
      {
         bool[] mask = GetOrCreateMask(phaseMaskByVar, key, phaseCount);
         for (int p = 0; p < phaseCount; p++)
            mask[p] = true;
      }

      // Copies the background keys, so later changes to the caller's collection don't alter this
      // map.
      HashSet<int> bgSet = new(backgroundVarSet);
      return new DerivativeComponentMap(phaseCount, phaseMaskByVar, bgSet);
   }

   /// <summary>
   /// Returns the cached shared phase mask for varKey. Callers MUST treat the returned
   /// array as read-only — the same instance is handed back across calls.
   /// </summary>
   public bool[] GetAffectedPhases(int varKey)
   {
      // A phase mask takes precedence over background membership, so a key listed in both gets its
      // phase mask rather than noPhases.
      if (phaseMaskByVar.TryGetValue(varKey, out bool[]? mask))
         return mask;

      // Background-only varKey: no phase sees it.
      if (backgroundVars.Contains(varKey))
         return noPhases;

      // Unrelated varKey: surface as all-phases by passing the cached all-true mask.
      return allPhases;
   }

   /// <summary>
   /// True when varKey is in the background set or appears in no set at all; a key in both a phase
   /// set and the background also returns true. For example, an unknown key affects both background
   /// and every phase.
   /// </summary>
   public bool AffectsBackground(int varKey) => !phaseMaskByVar.ContainsKey(varKey) && !backgroundVars.Contains(varKey) || backgroundVars.Contains(varKey);

   /// <summary>
   /// Number of phases affected by varKey.
   /// </summary>
   public int AffectedPhaseCount(int varKey)
   {
      // Unknown keys count as PhaseCount, background-only keys as 0; with zero phases every result
      // is 0.
      bool[] mask = GetAffectedPhases(varKey);
      int n = 0;
      for (int i = 0; i < mask.Length; i++)
         if (mask[i]) n++;
      return n;
   }

   private static bool[] GetOrCreateMask(Dictionary<int, bool[]> source, int varKey, int phaseCount)
   {
      if (!source.TryGetValue(varKey, out bool[]? mask))
      {
         mask = new bool[phaseCount];
         source[varKey] = mask;
      }
      return mask;
   }
}
