using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using BaseLibrary.Collections;
using BaseLibrary.Numbers;
using Pelrenia;
using Pelrenia.Crystallography;
using Pelrenia.Crystallography.Symbols;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects;
using Pelrenia.Objects.Atoms;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Results;
using BaseLibrary.Math;

namespace Pelrenia.Objects.Crystallography
{
   public partial class Cell : ObjectBase
   {
      private static bool FnsOutOfSync(CarrierExperimental carrierExp, short atomicNumber, double fn1, double fn2)
      {
         if (!carrierExp.AtomData.Elements.TryGetValue(atomicNumber, out var data) || data.Fns?.xy == null)
            return false;
         // The values are compared bit for bit, not with ==. So 0.0 and -0.0 count as different,
         // and a NaN with an unchanged bit pattern counts as equal. An element missing from the
         // carrier data, or one without Fns.xy, is never reported as out of sync.
         return BitConverter.DoubleToInt64Bits(fn1) != BitConverter.DoubleToInt64Bits(data.Fns.xy.X)
             || BitConverter.DoubleToInt64Bits(fn2) != BitConverter.DoubleToInt64Bits(data.Fns.xy.Y);
      }

      private static void SetElementsASF(AtomBase site, CarrierExperimental carrierExp, bool changeASF)
      {
         foreach (var element in site.Elements)
         {
            if (carrierExp.AtomData.Elements.ContainsKey(element.AtomicNumber))
            {
               // The scattering data is reapplied when forced, when AtomInfo is not set yet, or in
               // ASF mode when either Fn1 or Fn2 is 0.
               if (changeASF || element.AtomInfo == null || (carrierExp.IsASF && (element.Fn1 == 0 || element.Fn2 == 0)))
                  element.SetASF(carrierExp.AtomData.Elements[element.AtomicNumber], carrierExp.IsASF);
            }
            else
            {
               // An element with no entry in the carrier data gets a fresh, empty AtomInfo.
               element.SetASF(new AtomInfo(), carrierExp.IsASF);
            }
         }
      }

      private bool DetectSpecialPositionChanged()
      {
         bool specialPosChanged = false;
         // If _atoms is null the loop does not run and false is returned. The flags are read but
         // not reset here.
         for (int i = 0; i < _atoms?.Count ; i++)
         {
            if (_atoms[i].SpecialPosChanged)
            {
               specialPosChanged = true;
               break;
            }
         }
         return specialPosChanged;
      }

      private bool DetectAtomChanged(CarrierExperimental carrierExp)
      {
         // Vérifier si un atome a changé (User ET non-User : les atomes symétrie doivent suivre les modifs)
         bool atomChanged = false;
         for (int i = 0; i < _atoms?.Count ; i++)
         {
            if (_atoms[i].AtomChanged)
            {
               atomChanged = true;
               break;
            }
         }
         // Vérifier si isASF a changé
         if (lastComputerASF != carrierExp.IsASF)
         {
            // This has a side effect: the stored ASF mode is updated here. A switch of IsASF makes
            // only the first call after it return true.
            lastComputerASF = carrierExp.IsASF;
            atomChanged = true;
         }
         return atomChanged;
      }

      private void FinalizeChangeFlags(bool atomChanged)
      {
         // Réinitialiser les flags après détection
         if (atomChanged)
         {
            // Atom flags are cleared only when a change was detected. The cell-level flags below
            // are always cleared.
            for (int i = 0; i < _atoms?.Count ; i++)
            {
               if (_atoms[i].AtomChanged)
                  _atoms[i].AtomChanged = false;
            }
         }
         if (parametersChanged) parametersChanged = false;
         if (spaceGroupChanged) spaceGroupChanged = false;
         if (Lattice.ParametersChanged) Lattice.ParametersChanged = false;
         if (reflectionUserChanged) reflectionUserChanged = false;

         // CRITIQUE : Toujours mettre à jour countAtomToVerify pour détecter les changements de nombre d'atomes
         // même si aucun flag de changement d'atome n'est activé (ex: lecture CIF initiale)
         countAtomToVerify = _parsedAtoms == null ? 0 : _parsedAtoms.Count;
         countRealAtomToVerify = _atoms?.Count ?? 0;
      }

      private void removeReflection(ConcurrentQueue<int> remove)
      {
         while (remove.TryDequeue(out int key))
         {
            // TryDequeue garantit l'exclusivité entre threads : chaque index
            // n'est retiré que par un seul.
            if (_reflections.ContainsKeyUnsafe(key))
            {
               // The flag is only ever raised here, and only when a queued key is actually
               // present. Keys that are already gone are skipped silently.
               if (ReflectionsChanged == false) ReflectionsChanged = true;
               _reflections.RemoveUnsafe(key);
            }
         }
      }

      // Mode link : supprime les ReflectionHKL dont F² < threshold × max(F²).
      // Référence : |F_max| de la phase = sqrt(max F²)  (le |F|_max strict).
      private void RemoveReflectionsBelowStructureFactorThreshold(double threshold)
      {
         double maxF2 = 0;
         foreach (var kv in _reflections)
            if (kv.Value != null && kv.Value.F2 > maxF2) maxF2 = kv.Value.F2;
         // This returns when no reflection has a positive F², which includes an empty dictionary.
         // Example: threshold 0.01 and max F² = 400 give a cutoff of 4, so every reflection with
         // |F| < 2 (a tenth of |F|max = 20) is removed.
         if (!(maxF2 > 0)) return;
         double cutoff = threshold * maxF2;  // 0.01·max(F²) = (|F|/0.01)²
         foreach (var kv in _reflections)
         {
            // A null entry is removed along with the weak ones.
            if (kv.Value == null || kv.Value.F2 < cutoff)
               RemoveRefEnqueue(kv.Key);
         }
         // Removal happens only after the enumeration of _reflections is finished, because the
         // dictionary must not change while it is being enumerated. This drains the whole shared
         // queue, so keys queued earlier by FVerify or FVerifyAnalytic are removed here as well.
         removeReflection(removeRef);
      }

      public double USystematic { get => uSystematic; }
      public bool HasUSystematic => uSystematicNode is not null;

      //reflection list for printout/plot/export **************************************
      [MethodImpl(MethodImplOptions.AggressiveOptimization)]
      private void calculeFToResults(bool isASF)
      {
         if (_reflections == null) return;
         // F2=1.0 alors que FTot=0 : _atoms peut être vide juste après Init()
         // (OLEX2 silencieux, ou TargetAtomName sans résolution). Avant, reflection.F2 était
         // initialisé à 1.0 en défaut et jamais touché si FStruct() ne partait pas.
         // Conséquence : Sigma[k]=0 et (Yobs-Ycalc)²/Sigma[k]=∞ → Y/Chi2 émis pourri.
         var atomsReady = _atoms != null && _atoms.Count > 0;
         foreach (var reflection in _reflections)
         {
            ReflectionHKL reflectHKL = reflection.Value;
            reflectHKL.HasStructureFactor = atomsReady;
            if (!atomsReady)
            {
               // The value is set back to 1 only when it differs, and HasStructureFactor stays
               // false, so the row is marked as having no computed factor.
               if (reflectHKL.F2 != 1.0)
                  reflectHKL.F2 = 1;
               continue;
            }
            // The ASF path also takes the centrosymmetric flag. In both paths FStruct holds the
            // square root of the value returned.
            reflectHKL.FStruct = isASF ?
                                  System.Math.Sqrt(CellMethods.CalculeStructureFactorASF(reflectHKL.HKL, reflectHKL.D, Atoms, Lattice.AS, Lattice.BS, Lattice.CS, SpaceGroup.isCentroSymmetric)) :
                                  System.Math.Sqrt(CellMethods.CalculeStructureFactor(reflectHKL.HKL, reflectHKL.D, Atoms, Lattice.AS, Lattice.BS, Lattice.CS));
            // Apply USystematic to F.
            // F_adjusted = F × sqrt(exp(-8π²·U_sys·s²)).
            if (uSystematic != 0.0)
                reflectHKL.FStruct *= System.Math.Sqrt(CellMethods.USystematicF2Factor(reflectHKL.D, uSystematic));
         }
      }

      [MethodImpl(MethodImplOptions.AggressiveOptimization)]
      internal void FVerify()
      {
         // Gerer Parallelisme par le methode
         if (Atoms == null || Atoms.Count == 0)
            return;

         try
         {
            // Inside the parallel loop, keys are only queued and never removed, so the dictionary
            // is not modified during the enumeration. The removal itself is left to
            // removeReflection.
            Parallel.ForEach(_reflections, EngineParallel.Options(pools), (r, state) =>
            {
               if (r.Value == null || r.Value.IsToRemove)
               {
                  removeRef.Enqueue(r.Key);
               }
               else if (CellMethods.CalculeF2Verify(r.Value.HKL, r.Value.D, Atoms) < 1e-12 && !r.Value.IsUserCreated)
               {
                  // check to manual changes
                  r.Value.IsToRemove = true;
                  removeRef.Enqueue(r.Key);
               }
               if (pools.IsCancel)
               {
                  // Stop() prevents new iterations from starting; iterations already running still
                  // finish and may still queue keys.
                  state.Stop();
               }
            });
         }
         catch (OperationCanceledException)
         {
            // Cancellation utilisateur — signal standard .NET, on continue le calcul.
         }
         catch (Exception)
         {
            // Toute autre exception doit propager.
            throw;
         }
      }
      // Analytic approach : uses the space-group reflection conditions (absent HKL
      // types) instead of the geometric CalculeF2Verify with ε=1e-12. Removes a
      // reflection only when it is absent for ALL sites AND the reflection is not
      // user-created.
      [MethodImpl(MethodImplOptions.AggressiveOptimization)]
      private void FVerifyAnalytic()
      {
         if (_reflections == null || _atoms == null || _atoms.Count == 0) return;
         if (SpaceGroup.ITCNumber == 0) return;   // pas de groupe spatial → pas d'extinction analytique
         var sg = SpaceGroup;

         // Précompute absent conditions per atom.
         var siteConditions = new IReadOnlyList<ReflectionCondition>[_atoms.Count];
         for (int i = 0; i < _atoms.Count; i++)
         {
            var w = _atoms[i].Wyckoff;
            IReadOnlyList<ReflectionCondition> c = w != null
               ? w.GetReflectionConditions(sg)
               : System.Array.Empty<ReflectionCondition>();
            // One atom with no Wyckoff position or no reflection conditions ends the whole pass
            // before any reflection is looked at. A reflection is removed only when every site
            // makes it absent, so a site that can never make anything absent means nothing would
            // be removed.
            if (c.Count == 0) return; // un atome sans conditions → tous les H,K,L différents pourraient rester
            siteConditions[i] = c;
         }

         try
         {
            Parallel.ForEach(_reflections, EngineParallel.Options(pools), (r, state) =>
            {
               if (r.Value == null || r.Value.IsToRemove)
               {
                  removeRef.Enqueue(r.Key);
               }
               else if (!r.Value.IsUserCreated)
               {
                  int h = r.Value.H, k = r.Value.K, l = r.Value.L;
                  bool allExtinct = true;
                  for (int i = 0; i < siteConditions.Length; i++)
                  {
                     bool foundForSite = false;
                     var conds = siteConditions[i];
                     for (int c = 0; c < conds.Count; c++)
                     {
                        // A site makes the reflection absent as soon as any one of its conditions
                        // does. The first site that does not stops the outer loop and the
                        // reflection is kept.
                        if (conds[c].MakesAbsent(h, k, l)) { foundForSite = true; break; }
                     }
                     if (!foundForSite) { allExtinct = false; break; }
                  }
                  if (allExtinct)
                  {
                     r.Value.IsToRemove = true;
                     removeRef.Enqueue(r.Key);
                  }
               }
               if (pools.IsCancel) state.Stop();
            });
         }
         catch (OperationCanceledException)
         {
            // cancellation utilisateur — signal standard
         }
         catch (Exception)
         {
            throw; // propager
         }
      }

      public void GetResults(ResultsCell resultsCell, CarrierExperimental carrierExp, CarrierPhase carrierPha, ICoordinationPolyhedraAnalyzer? polyhedra = null)
      {
         // Calcul des ESD du Lattice *********************************************
         // IsCancel guard AVANT GetResults : si l'utilisateur a annulé avant
         // ce point (entre Refine/Abs et le GetResults), on évite tout calcul
         // résiduel et les paires Set/Value Thread-unsafe qui peuvent produire
         // des NaN dans les résultats QFresh (bug observé 31/05/2026).
         if (pools.IsCancel) return;
         if (Lattice == null) return;
         if (resultsCell == null) return;

         // All node ESDs are computed first, then each lattice parameter's ESD, and only then does
         // the switch read Parameters[..].ESD.
         CalculeAllESDNode(carrierExp.carrierCalc);

         if (SpaceGroup.ITCNumber != 0)
         {
            resultsCell.SGHM = SpaceGroup.HermannMauguin;
            resultsCell.SGHall = SpaceGroup.Hall;
            resultsCell.SGNum = SpaceGroup.ITCNumber;
         }
         FillSymmetryOperations(resultsCell);
         if (Laue != null)
            resultsCell.Laue = Laue.Value.GetLaueString();

         for (int p = 0; p < Lattice.Parameters?.Count; p++)
         {
            Lattice.Parameters[p].CalculeESD(carrierExp.carrierCalc);
         }

         // Lattice
         if (Lattice != null)
            resultsCell.Lattice = Lattice.GetType().Name;

         // write values to resuts of cell parameters with esd
         double a = double.NaN, b = double.NaN, c = double.NaN,
                alpha = double.NaN, beta = double.NaN, gamma = double.NaN;

         string sa = string.Empty, sb = string.Empty, sc = string.Empty,
            salpha = string.Empty, sbeta = string.Empty, sgamma = string.Empty;

         // The switch is on the lattice type name. A name not listed leaves every ESD as NaN and
         // every ESD string empty.
         switch (Lattice.GetType().Name.ToUpperInvariant())
         {
            case "CUBIC":
               a = b = c = Lattice.Parameters[0].ESD;
               sa = sb = sc = Lattice.Parameters[0].GetNodeString();
               break;
            case "HEXAGONAL":
               a = b = Lattice.Parameters[0].ESD;
               c = Lattice.Parameters[1].ESD;
               sa = sb = Lattice.Parameters[0].GetNodeString();
               sc = Lattice.Parameters[1].GetNodeString();
               break;
            case "RHOMBOHEDRAL":
               a = b = c = Lattice.Parameters[0].ESD;
               alpha = beta = gamma = Lattice.Parameters[1].ESD;
               sa = sb = sc = Lattice.Parameters[0].GetNodeString();
               salpha = sbeta = sgamma = Lattice.Parameters[1].GetNodeString();
               break;
            case "TETRAGONAL":
               a = b = Lattice.Parameters[0].ESD;
               c = Lattice.Parameters[1].ESD;
               sa = sb = Lattice.Parameters[0].GetNodeString();
               sc = Lattice.Parameters[1].GetNodeString();
               break;
            case "ORTHORHOMBIC":
               a = Lattice.Parameters[0].ESD;
               b = Lattice.Parameters[1].ESD;
               c = Lattice.Parameters[2].ESD;
               sa = Lattice.Parameters[0].GetNodeString();
               sb = Lattice.Parameters[1].GetNodeString();
               sc = Lattice.Parameters[2].GetNodeString();
               break;
            case "MONOCLINIC":
               a = Lattice.Parameters[0].ESD;
               b = Lattice.Parameters[1].ESD;
               c = Lattice.Parameters[2].ESD;

               // AxisChoice 0 puts the ESD of the single free angle on beta, 1 on gamma and 2 on
               // alpha. Any other value leaves all three angle ESDs as NaN.
               if ((Lattice as Monoclinic).AxisChoice == 0)
                  beta = Lattice.Parameters[3].ESD;
               else if ((Lattice as Monoclinic).AxisChoice == 1)
                  gamma = Lattice.Parameters[3].ESD;
               else if ((Lattice as Monoclinic).AxisChoice == 2)
                  alpha = Lattice.Parameters[3].ESD;

               sa = Lattice.Parameters[0].GetNodeString();
               sb = Lattice.Parameters[1].GetNodeString();
               sc = Lattice.Parameters[2].GetNodeString();

               if ((Lattice as Monoclinic).AxisChoice == 0)
                  sbeta = Lattice.Parameters[3].GetNodeString();
               else if ((Lattice as Monoclinic).AxisChoice == 1)
                  sgamma = Lattice.Parameters[3].GetNodeString();
               else if ((Lattice as Monoclinic).AxisChoice == 2)
                  salpha = Lattice.Parameters[3].GetNodeString();
               break;
            case "TRICLINIC":
               a = Lattice.Parameters[0].ESD;
               b = Lattice.Parameters[1].ESD;
               c = Lattice.Parameters[2].ESD;

               alpha = Lattice.Parameters[3].ESD;
               beta = Lattice.Parameters[4].ESD;
               gamma = Lattice.Parameters[5].ESD;

               sa = Lattice.Parameters[0].GetNodeString();
               sb = Lattice.Parameters[1].GetNodeString();
               sc = Lattice.Parameters[2].GetNodeString();
               salpha = Lattice.Parameters[3].GetNodeString();
               sbeta = Lattice.Parameters[4].GetNodeString();
               sgamma = Lattice.Parameters[5].GetNodeString();
               break;
         }
         resultsCell.A = new NumberESD(Lattice.A, a, "G9", sa);
         resultsCell.B = new NumberESD(Lattice.B, b, "G9", sb);
         resultsCell.C = new NumberESD(Lattice.C, c, "G9", sc);
         resultsCell.Alpha = new NumberESD(Lattice.Alpha, alpha, "G8", salpha);
         resultsCell.Beta = new NumberESD(Lattice.Beta, beta, "G8", sbeta);
         resultsCell.Gamma = new NumberESD(Lattice.Gamma, gamma, "G8", sgamma);

         calculeFToResults(isASF);

         // The volume must be set before the density, because the density ESD uses
         // resultsCell.Volume.ESD.
         resultsCell.Volume = new NumberESD(Lattice.Volume, Lattice.CalculeVolumeEsd(carrierExp.carrierCalc));

         double density = CalculeDensity(carrierExp.carrierCalc, Lattice.Volume);
         // A density of exactly 0 gives an empty NumberESD rather than a value with an ESD.
         resultsCell.Density = density == 0
            ? new NumberESD()
            : new NumberESD(density, CalculeDensityEsd(carrierExp.carrierCalc, Lattice.Volume, resultsCell.Volume.ESD));

         // write results atom
         int countLines = 0;
         // L'itérateur ResultLines() est la source unique de vérité
         // partagée avec CountResultLines. Garantit l'ordre émis == ordre attendu.
         foreach (var (am, scatterIdx, elemIdxInAtom) in ResultLines())
         {
            while (resultsCell.Atoms.Count <= countLines) resultsCell.Atoms.Add(new ResultsAtom());
            if (elemIdxInAtom < 0)
               am.GetResults(resultsCell.Atoms[countLines], carrierExp.carrierCalc);
            else
               am.GetResults(resultsCell.Atoms[countLines], carrierExp.carrierCalc, elemIdxInAtom);
            // SiteIndex is the atom's index in _atoms, so every element row of one site carries
            // the same index.
            resultsCell.Atoms[countLines].SiteIndex = scatterIdx;
            FillTotalU(resultsCell.Atoms[countLines], am, carrierExp.carrierCalc);
            FillUDecomposition(resultsCell.Atoms[countLines], am, carrierExp.carrierCalc);
            FillPositionRotations(resultsCell.Atoms[countLines], am);
            countLines++;
         }
         // Si on est plus nombreux que ResultLines() ne le prévoit (cas anormal,
         // ex : stale row d'un cycle précédent), tronque la liste pour rester aligné.
         while (resultsCell.Atoms.Count > countLines)
            resultsCell.Atoms.RemoveAt(resultsCell.Atoms.Count - 1);

         // Blocs de corps rigides
         FillRigidBodyResults(resultsCell, carrierExp.carrierCalc);

         // Voids — crystallographic voids, own block (no scattering factor, zero symmetry operator)
         FillVoidResults(resultsCell, carrierExp.carrierCalc);

         // ElectronShare : charge électron-équivalent par élément (Z × Occ × Mult / total).
         // On itère ResultLines() une seule fois et on collecte dans une liste plate
         // alignée sur resultsCell.Atoms (qui contient countLines lignes valides ici).
         GetElectronShares(resultsCell);

         // Bonds (copie des liaisons de l'ASU).
         GetBondResults(resultsCell, carrierExp.carrierCalc, polyhedra);

         // Résultats dérivés de la géométrie (USER_FROZEN) : avertit en mode test si la
         // géométrie gelée diverge des coordonnées / paramètres de maille courants.
         geometry?.WarnIfFrozenChanged();

         // Résultats dérivés du cache image rigide : avertit en mode test si le cache fige
         // des images rigides pendant que les coordonnées fractionnaires ont changé.
         WarnIfRigidImagesChanged(carrierExp.carrierCalc);
      }

      // Emits the void rows after the atom rows. A void is a crystallographic cavity that carries
      // no scattering factor.
      private void FillVoidResults(ResultsCell resultsCell, CarrierToCalcule carrierCalc)
      {
         int countVoids = _voids?.Count ?? 0;

         // Reuse the ResultsAtom record (which already carries every plot field) rather than a parallel type.
         while (resultsCell.Voids.Count < countVoids) resultsCell.Voids.Add(new ResultsAtom());
         while (resultsCell.Voids.Count > countVoids) resultsCell.Voids.RemoveAt(resultsCell.Voids.Count - 1);

         int atomCount = _atoms?.Count ?? 0;
         for (int i = 0; i < countVoids; i++)
         {
            _voids[i].GetResults(resultsCell.Voids[i], carrierCalc);
            // Void indices continue after the atoms. Example: with 5 atoms, the voids get
            // SiteIndex 5, 6, and so on.
            resultsCell.Voids[i].SiteIndex = atomCount + i;
            FillPositionRotations(resultsCell.Voids[i], _voids[i]);
         }
      }

      // Bond distances and angles from every atom to its neighbours, with their esds; the bond-valence sums
      // and the global instability index, with the coordination polyhedra when an analyzer is given; then the
      // thermal analysis of the bonds and the report of the thermal restraint.
      private void GetBondResults(ResultsCell resultsCell, CarrierToCalcule carrierCalc, ICoordinationPolyhedraAnalyzer? polyhedra)
      {
         // The lists are cleared and the index is set to NaN before the early return, so an empty
         // cell or a missing metric never shows values from an earlier call.
         resultsCell.BondDistances.Clear();
         resultsCell.BondAngles.Clear();
         resultsCell.SiteValences.Clear();
         resultsCell.GlobalInstabilityIndex = double.NaN;
         List<AtomBase> siteAtoms = _atoms ?? new List<AtomBase>();
         if (siteAtoms.Count == 0 || Lattice?.G is null)
            return;

         // One bond site per atom; a site with several elements is measured with its first one.
         var sites = new List<BondSite>(siteAtoms.Count);
         foreach (AtomBase atom in siteAtoms)
         {
            // A site with elements is measured with its first element; otherwise the atom's own
            // scattering factor is used.
            var (ion, z) = atom.IsSite && atom.Elements.Count > 0
               ? (atom.Elements[0].IonType, atom.Elements[0].AtomicNumber) : (atom.ScateringFactor.Item1, atom.ScateringFactor.Item2);
            double[][] positions = atom.AllPositions.Select(p => new[] { p[0, 0], p[1, 0], p[2, 0] }).ToArray();
            sites.Add(new BondSite(atom.Label ?? string.Empty, ion, z, positions, !string.IsNullOrEmpty(atom.Label), new[] { atom.X, atom.Y, atom.Z }));
         }
         BondGeometryMethods.Compute(BondValence, sites, Lattice.G, resultsCell.BondDistances, resultsCell.BondAngles,
            BondGeometryMethods.DefaultTolerance, ItaOperations);
         FillBondEsd(resultsCell, sites, siteAtoms, carrierCalc);

         // One valence site per result line: an atom, or one element of a site.
         var valenceSites = new List<BondValenceSite>();
         var valenceAtoms = new List<int>();
         foreach (var (atom, a, e) in ResultLines())
         {
            // The index a is the position in _atoms, and sites was filled with one entry per atom
            // in the same order. Element rows reuse that atom's geometry with the element's ion
            // and Z.
            BondSite site = e < 0 ? sites[a] : new BondSite(sites[a].Label, atom.Elements[e].IonType, atom.Elements[e].AtomicNumber,
               sites[a].Positions, sites[a].HasLabel, sites[a].Declared);
            string element = AtomicWeight.AtomicInfos.FirstOrDefault(i => i.AtomicNumber == site.AtomicNumber)?.Symbol ?? string.Empty;
            // An element row takes occupation × fraction. Example: occupation 0.9 and fraction 0.5
            // give 0.45.
            valenceSites.Add(new BondValenceSite(site, element, e < 0 ? atom.NoxForBondValence : atom.Elements[e].ScateringFactor.Valence,
               e < 0 ? atom.Occupation : atom.Occupation * atom.Elements[e].Fraction));
            // valenceAtoms maps each valence site back to its atom index for the thermal analysis.
            valenceAtoms.Add(a);
         }
         resultsCell.GlobalInstabilityIndex = BondValenceMethods.Compute(BondValence, valenceSites, Lattice.G, resultsCell.SiteValences,
            BondValenceMethods.DefaultCutoff, polyhedra, JarvinenLatticeCode(Lattice.GetLatticeParameters()));

         FillThermalAnalysis(resultsCell, sites, siteAtoms, valenceSites, valenceAtoms, carrierCalc);
         FillThermalRestraint(resultsCell);
      }

      // U_total : U_iso + U_systématique, ESD combinée en quadrature.
      // Anisotrope : on émet le tenseur 6 composantes Uanis et, si U_systématique existe,
      // le tenseur total UanisTotal = Uanis + U_sys isotrope.
      private void FillTotalU(ResultsAtom resultAtom, AtomBase atom, CarrierToCalcule carrierCalc)
      {
         resultAtom.UTotal = new NumberESD();
         resultAtom.UanisTotal = null;
         resultAtom.Uanis = null;
         // Évalue les composantes ANISO Uanis[i] pour les atomes anisotropes.
         double[]? uanis = null;
         var comps = atom.UanisComponentNodes;
         // Uanis is emitted only when there are at least six component nodes; with fewer it stays
         // null.
         if (comps is not null && comps.Count >= 6)
         {
            uanis = new double[6];
            for (int i = 0; i < 6; i++)
               uanis[i] = pools.EvaluateNode(comps[i], carrierCalc);
            resultAtom.Uanis = uanis;
         }
         if (uSystematicNode is null) return;
         if (atom.UanisComponentNodes is not null)
         {
            // Anisotrope : AdpFrame porte U_sys isotrope exactement, on ajoute vers les Uanis.
            if (uanis is null) return;
            var f = AdpFrame.Create(Lattice.A, Lattice.B, Lattice.C,
                                    Lattice.Alpha, Lattice.Beta, Lattice.Gamma);
            if (f is null) return;
            double[] u = f.IsotropicUcif(uSystematic);
            for (int i = 0; i < 6; i++) u[i] += uanis[i];
            resultAtom.UanisTotal = u;
            return;
         }
         double sigmaSys = uSystematicNode.ESD;
         // A non-finite or non-positive ESD counts as 0. Example: 0.003 and 0.004 combine to
         // 0.005.
         sigmaSys = double.IsFinite(sigmaSys) && sigmaSys > 0 ? sigmaSys : 0;
         double sigmaStat = resultAtom.Uiso.ESD;
         sigmaStat = double.IsFinite(sigmaStat) && sigmaStat > 0 ? sigmaStat : 0;
         double esd = System.Math.Sqrt((sigmaStat * sigmaStat) + (sigmaSys * sigmaSys));
         double total = resultAtom.Uiso.Value + uSystematic;
         // With no usable ESD, only the value is emitted.
         resultAtom.UTotal = esd > 0 ? new NumberESD(total, esd, "G6") : new NumberESD(total, "G6");
      }

      // U_static vs U_dynamic. U_static = Σ markers Uiso (ou, mode anisotrope,
      // Σ composantes markers). La part Debye est émise séparément.
      private void FillUDecomposition(ResultsAtom resultAtom, AtomBase atom, CarrierToCalcule carrierCalc)
      {
         resultAtom.UStatic = new NumberESD();
         resultAtom.UStaticCorrelated = new NumberESD();
         resultAtom.UanisStatic = null;
         resultAtom.UanisStaticCorrelated = null;
         resultAtom.DebyeTemperature = new NumberESD();
         resultAtom.DebyeTemperatureVariable = string.Empty;

         var comps = atom.UanisMarkers;
         // When UanisMarkers is present the atom is treated as anisotropic and UStatic stays
         // empty. Each tensor is filled only when at least one marker of that kind exists.
         if (comps is not null)
         {
            bool hasStatic = comps.Any(m => m.Any(x => x.Kind == AdpMarkerKind.Static));
            bool hasCorr = comps.Any(m => m.Any(x => x.Kind == AdpMarkerKind.StaticCorrelated));
            if (hasStatic) resultAtom.UanisStatic = MarkerSumByComponent(comps, AdpMarkerKind.Static, carrierCalc);
            if (hasCorr) resultAtom.UanisStaticCorrelated = MarkerSumByComponent(comps, AdpMarkerKind.StaticCorrelated, carrierCalc);
            // Anisotrope : pas de UStatic séparé
         }
         else
         {
            resultAtom.UStatic = MarkerSum(atom.UisoMarkers, AdpMarkerKind.Static, carrierCalc);
            resultAtom.UStaticCorrelated = MarkerSum(atom.UisoMarkers, AdpMarkerKind.StaticCorrelated, carrierCalc);
         }

         // U_dyn(T) est dérivé et n'a pas de colonne CIF propre : variable Debye + ESD dérivée.
         var tArg = atom.UisoDebye?.DebyeTemperatureNode;
         if (tArg is not null)
         {
            resultAtom.DebyeTemperature = GetterResultsObjectsMethods.GetNumberESD(tArg, "G6", carrierCalc);
            resultAtom.DebyeTemperatureVariable = atom.UisoDebye!.DebyeTemperatureVariable()?.IdentifierToTerminal() ?? string.Empty;
         }
      }

      private static NumberESD MarkerSum(IReadOnlyList<AdpMarkerNode> markers, AdpMarkerKind kind, CarrierToCalcule carrierCalc)
      {
         var set = markers.Where(m => m.Kind == kind).ToList();
         if (set.Count == 0) return new NumberESD();
         double esd = NodeMethods.CalculeESDOfSum(set, carrierCalc);
         // Valeur = somme des marqueurs (cohérente avec l'ESD ; pas un nœud d'arbre).
         double value = 0;
         foreach (var m in set) value += m.GetValue(carrierCalc);
         return esd > 0 ? new NumberESD(value, esd, "G6") : new NumberESD(value, "G6");
      }

      private static double[] MarkerSumByComponent(IReadOnlyList<AdpMarkerNode>[] components, AdpMarkerKind kind, CarrierToCalcule carrierCalc)
      {
         var sums = new double[6];
         // At most six components are summed; any extra ones are ignored and missing ones stay 0.
         for (int c = 0; c < components.Length && c < 6; c++)
            foreach (var m in components[c])
               if (m.Kind == kind) sums[c] += m.GetValue(carrierCalc);
         return sums;
      }

      // ElectronShare per scattering factor (Z × occupation × multiplicité / Σ totaux).
      // Itère ResultLines() et divise par le total.
      private void GetElectronShares(ResultsCell resultsCell)
      {
         static double ElectronCount(AtomBase atom, int element)
         {
            // For an element row, the element's own occupation is used.
            if (element >= 0)
               return atom.Elements[element].AtomicNumber * atom.Elements[element].Occupation * (atom.AllPositions?.Count ?? 0);
            // Site ordonné : sf.second × _occupation × multiplicité
            return atom.ScateringFactor.Item2 * atom.Occupation * (atom.AllPositions?.Count ?? 0);
         }

         resultsCell.ElementShares.Clear();
         // Une seule énumération de ResultLines() (generator) puis deux passes sur la liste plate.
         var rows = ResultLines().ToList();
         // Example: rows of 8 × 1 × 4 = 32 and 26 × 0.5 × 2 = 26 give a total of 58, so the shares
         // are about 0.552 and 0.448.
         int n = System.Math.Min(rows.Count, resultsCell.Atoms.Count);
         double total = 0;
         for (int i = 0; i < n; i++)
            total += ElectronCount(rows[i].atom, rows[i].elemIndex);
         for (int i = 0; i < n; i++)
         {
            var ra = resultsCell.Atoms[i];
            // A zero total gives NaN. The other share fields are reset to NaN on every call.
            ra.ElectronShare = total > 0 ? ElectronCount(rows[i].atom, rows[i].elemIndex) / total : double.NaN;
            ra.PatternShare = double.NaN;
            ra.PatternShareEsd = double.NaN;
            ra.PatternShareEsdCorrected = double.NaN;
            ra.MostSensitiveHKL = null;
            ra.MostSensitiveShare = double.NaN;
            ra.MostSensitiveShareEsd = double.NaN;
            ra.MostSensitiveShareEsdCorrected = double.NaN;
         }
      }

      // Yields chaque ligne de résultat dans l'ordre canonique unique :
      // pour chaque atome Sp, [Sp] si ce n'est pas un site,
      // sinon [Sp_e0, Sp_e1, ...] une ligne par élément du site.
      // Paramètres emit : (atom, scatterIdx, elemIdxInAtom)
      //   - elemIdxInAtom == -1 : ligne unique pour l'atome
      //   - elemIdxInAtom >= 0  : restriction à un élément [0..Elements.Count-1]
      // SOURCE UNIQUE de vérité partagée avec GetResults :
      // garantit l'ordre émis == ordre attendu côté parser.
      public System.Collections.Generic.IEnumerable<(AtomBase atom, int scatterIndex, int elemIndex)> ResultLines()
      {
         // If _atoms is null the lifted comparison is false and nothing is yielded. A site with no
         // elements yields no row at all.
         for (int i = 0; i < _atoms?.Count; i++)
         {
            var sp = _atoms[i];
            if (!sp.IsSite)
            {
               yield return (sp, i, -1);
            }
            else
            {
               // Example: O1 (not a site) and then M1 (a site with two elements) yield (O1,0,-1),
               // (M1,1,0), (M1,1,1).
               for (int e = 0; e < sp.Elements.Count; e++)
                  yield return (sp, i, e);
            }
         }
      }

      /// <summary>Nombre de lignes de résultat atomiques.</summary>
      public int ResultLineCount => CellMethods.CountResultLines(_atoms);
   }
}
