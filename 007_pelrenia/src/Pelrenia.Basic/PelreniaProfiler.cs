/*
 * Accumulates wall-clock time and call counts for the stages of a nonlinear least-squares fit:
 * Jacobian builds, linear algebra, precalculation phases, per-reflection substeps,
 * profile-assembly substeps and whole optimization passes. It then renders them as a text report.
 * A caller takes a timestamp from Begin before a block and passes it to the matching End method
 * afterwards, which adds the elapsed Stopwatch ticks, and for some stages a count, to one private
 * accumulator. Count methods only increment counters, and every update goes through Interlocked
 * and is skipped while Enabled is false. Reset zeroes the accumulators, and the properties and
 * Report convert ticks to milliseconds through Ms.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Runtime.CompilerServices;

namespace Pelrenia.Basic
{
    /// <summary>
    /// Cronômetro de DIAGNÓSTICO do custo da derivada/Jacobiana do ajuste não-linear (NLS).
    ///
    /// Mede quanto do tempo é PreCalcule (reconstrução dos perfis instrumentais) vs cálculo
    /// do yc vs diferença/derivada vs álgebra linear do NLS, além das passadas completas
    /// da otimização.
    ///
    /// PRINCÍPIOS:
    /// - DESLIGADO por padrão (<c>Enabled = false</c>): cada ponto de medida fica restrito a
    ///   um teste do flag — custo quase zero quando desligado.
    /// - Os acumuladores são incrementados via <see cref="Interlocked"/>, portanto seguros
    ///   entre threads.
    /// </summary>
    public sealed class PelreniaProfiler
    {
        // ------------------------------------------------------------------
        // Controle
        // ------------------------------------------------------------------

        public volatile bool Enabled = false;   // apagado por padrão

        // ------------------------------------------------------------------
        // Acumuladores em ticks de Stopwatch. Reset zera.
        // ------------------------------------------------------------------

        private long preCalcTicks;        // dentro da Jacobiana COMPLETA
        /// <summary>
        /// Together with preCalcTicks and diffTicks, this is one of the three stages timed inside a
        /// full-Jacobian derivative. Report adds the three and divides by derivCallCount to give
        /// the mean cost of one derivative.
        /// </summary>
        private long calcYcTicks;         // dentro da Jacobiana COMPLETA
        private long diffTicks;           // dentro da Jacobiana COMPLETA (derivada final)
        /// <summary>
        /// EndCalcJ feeds both this field and calcJRapidTicks, choosing exactly one of them from
        /// its isFullRecalcule flag, so each Jacobian call lands in a single bucket.
        /// </summary>
        private long calcJFullTicks;      // total da Jacobiana COMPLETA
        private long calcJRapidTicks;     // total da Jacobiana SIMPLIFICADA
        /// <summary>
        /// Report adds the full Jacobian, simplified Jacobian and algebra milliseconds into one
        /// total, which is the denominator for most of its percentages.
        /// </summary>
        private long algebraTicks;        // total da álgebra linear do NLS

        // Quebra FINA de PreCalculate (TODAS as chamadas — derivada + snapshot + base):
        //   GLOBAIS  = radiação + perfil instrumental + CalculeAtomicInfos + ToComputer
        //   FASES    = Parallel.For phases[i].PreCalcule
        private long preCalcGlobalsTicks;   // GLOBAIS
        /// <summary>
        /// Globals plus phases form the denominator for the PreCalculate breakdown in Report.
        /// atomicInfosTicks is printed as a part of globals and is not added to that sum again.
        /// </summary>
        private long preCalcPhasesTicks;    // FASES (Parallel.For phases[i].PreCalcule)
        /// <summary>
        /// EndSnapshot pairs this field with snapshotCount. Report shows the snapshot share against
        /// the Jacobian-plus-algebra total, not against globals plus phases.
        /// </summary>
        private long snapshotTicks;         // PrepareSparseDerivative (snapshot +1/passe)
        private long atomicInfosTicks;      // CalculeAtomicInfos dentro de GLOBAIS

        // Forma dos perfis (CalculeYFT / CalculeYNC):
        //   RECOMPUTADA = etapa executada; REUSADA = skip pelo dirty-check.
        private long shapeComputeCount;     // CalculeYFT/YNC recomputados
        /// <summary>
        /// Report adds the recomputed and reused counts to get the number of shape decisions, then
        /// prints the recomputed share. For example, 30 computed and 70 reused gives 30.0% of 100.
        /// </summary>
        private long shapeReusedCount;      // reusados
        private long shapeComputeTicks;

        // Convolução por pico: ConvolutionFFT + FFTCalcule + transpose de cada pico.
        private long convComputeCount;      // recomputados (por pico)
        /// <summary>
        /// Uses the same split as the shape counters: Report prints convComputeCount /
        /// (convComputeCount + convReusedCount) as the recomputed share whenever that sum is above
        /// zero.
        /// </summary>
        private long convReusedCount;       //   reusados
        private long convComputeTicks;      //   tempo da recomputação

        // Contador auxiliar: quantas vezes CalculeYDeriv foi chamado (para custo médio por derivada).
        private long derivCallCount;

        // Quantas vezes cada caminho foi executado.
        private long calcJFullCount;        // Jacobiana completa chamada
        /// <summary>
        /// Report prints these counts as cycles or calls next to the matching tick totals. They are
        /// not used as divisors.
        /// </summary>
        private long calcJRapidCount;       // Jacobiana simplificada chamada
        private long algebraCount;          // álgebra linear do NLS executada
        private long snapshotCount;         // passes de snapshot

        // Geração das reflexões (subconjunto de FASES) e fusão.
        private long genTicks;
        /// <summary>
        /// Report prints generation time as a subset of the phases and does not add it to the
        /// globals-plus-phases sum. mergeTicks is not printed in Report; MergeMs is its only
        /// reader.
        /// </summary>
        private long genCount;
        private long mergeTicks;

        // ------------------------------------------------------------------
        // Sub-passos de uma reflexão (RefIteracao.PreCalcule):
        // calculeD → ProcessCarrierRefPos → calculeXs → calculeIPeaks →
        // Profiles.PreCalcule → ProcessProfiles; cada passo tem o próprio acumulador.
        // ------------------------------------------------------------------
        private long refCalculeDTicks;
        /// <summary>
        /// Report adds the seven reflection substep totals into one sum that is the denominator for
        /// their percentages. refIterCount is a count, not a time, and is left out of that sum.
        /// </summary>
        private long refPositionTicks;       // ProcessCarrierRefPos
        private long refCalculeXsTicks;
        private long refCalculeITicks;       // calculeIPeaks
        private long refProfilesTicks;       // Profiles[p].PreCalcule
        private long refProcessProfilesTicks;
        private long refPeakTicks;           // Peaks.PreCalcule
        /// <summary>
        /// Also serves as the denominator for the master-gate share in Report: masterReusedCount /
        /// refIterCount.
        /// </summary>
        private long refIterCount;           // iterações de RefIteracao.PreCalcule

        // Sub-passos de ProcessProfiles (montagem do carrierProf por reflexão).
        private long ppInitTicks;            // InitializeInfoResult
        /// <summary>
        /// These five ProcessProfiles totals are added in Report into the denominator for their
        /// percentages.
        /// </summary>
        private long ppSeparateTicks;        // SeparateProfiles*
        private long ppProcessTicks;         // VerifyConvolutionLoad + ProcessInfos
        private long ppConvTicks;            // convoluções
        private long ppCalculeTicks;         // CalculeProfiles
        // Desmembramento de preCalculeConv:
        private long ppPreConvTicks;
        /// <summary>
        /// The pre-convolution, window and Voigt totals are printed as a breakdown under the
        /// convolution line and are not added to the ProcessProfiles sum. The window time is shown
        /// as a part of the pre-convolution time.
        /// </summary>
        private long ppConvWindowTicks;
        private long ppConvVoigtTicks;

        // Intra-ProcessProfiles: reuso de cache + GATE MESTRE (forma inteira reusada).
        private long sepReusedCount;         // Separate* reusados
        /// <summary>
        /// Report gives the cache reuse rate as sepReusedCount / (sepReusedCount + sepRanCount).
        /// For example, 45 reused and 5 run prints 90.0% reuse.
        /// </summary>
        private long sepRanCount;
        private long masterReusedCount;      // reflexões com forma inteira reusada

        // ------------------------------------------------------------------
        // E113: passadas COMPLETAS da otimização e sua decomposição auxiliar
        // (passadas que falharam, re-coletas, geração dentro da re-coleta,
        // passada após re-coleta).
        // ------------------------------------------------------------------
        private long fullPassTicks;
        /// <summary>
        /// Every timed pass adds to fullPass. A failed pass and a pass after re-collection also add
        /// to their own pair, so those two are overlapping subsets of the full-pass totals, not
        /// extra time.
        /// </summary>
        private long fullPassCount;
        private long failedPassTicks;
        private long failedPassCount;
        private long recollectTicks;
        private long recollectCount;
        private long genInRecollectTicks;
        private long genInRecollectCount;
        private long afterRecollectPassTicks;
        private long afterRecollectPassCount;

        // ------------------------------------------------------------------
        // Reset
        // ------------------------------------------------------------------
        public void Reset()
        {
            // Each field is zeroed by its own atomic exchange, and Enabled is left as it is, so
            // measuring continues after a reset if it was switched on.
            Interlocked.Exchange(ref fullPassTicks, 0L);
            Interlocked.Exchange(ref fullPassCount, 0L);
            Interlocked.Exchange(ref failedPassTicks, 0L);
            Interlocked.Exchange(ref failedPassCount, 0L);
            Interlocked.Exchange(ref recollectTicks, 0L);
            Interlocked.Exchange(ref recollectCount, 0L);
            Interlocked.Exchange(ref genInRecollectTicks, 0L);
            Interlocked.Exchange(ref genInRecollectCount, 0L);
            Interlocked.Exchange(ref afterRecollectPassTicks, 0L);
            Interlocked.Exchange(ref afterRecollectPassCount, 0L);
            Interlocked.Exchange(ref preCalcTicks, 0L);
            Interlocked.Exchange(ref calcYcTicks, 0L);
            Interlocked.Exchange(ref diffTicks, 0L);
            Interlocked.Exchange(ref calcJFullTicks, 0L);
            Interlocked.Exchange(ref calcJRapidTicks, 0L);
            Interlocked.Exchange(ref algebraTicks, 0L);
            Interlocked.Exchange(ref preCalcGlobalsTicks, 0L);
            Interlocked.Exchange(ref preCalcPhasesTicks, 0L);
            Interlocked.Exchange(ref snapshotTicks, 0L);
            Interlocked.Exchange(ref atomicInfosTicks, 0L);
            Interlocked.Exchange(ref shapeComputeCount, 0L);
            Interlocked.Exchange(ref shapeReusedCount, 0L);
            Interlocked.Exchange(ref shapeComputeTicks, 0L);
            Interlocked.Exchange(ref convComputeCount, 0L);
            Interlocked.Exchange(ref convReusedCount, 0L);
            Interlocked.Exchange(ref convComputeTicks, 0L);
            Interlocked.Exchange(ref derivCallCount, 0L);
            Interlocked.Exchange(ref calcJFullCount, 0L);
            Interlocked.Exchange(ref calcJRapidCount, 0L);
            Interlocked.Exchange(ref algebraCount, 0L);
            Interlocked.Exchange(ref snapshotCount, 0L);
            Interlocked.Exchange(ref genTicks, 0L);
            Interlocked.Exchange(ref genCount, 0L);
            Interlocked.Exchange(ref mergeTicks, 0L);
            Interlocked.Exchange(ref refCalculeDTicks, 0L);
            Interlocked.Exchange(ref refPositionTicks, 0L);
            Interlocked.Exchange(ref refCalculeXsTicks, 0L);
            Interlocked.Exchange(ref refCalculeITicks, 0L);
            Interlocked.Exchange(ref refProfilesTicks, 0L);
            Interlocked.Exchange(ref refProcessProfilesTicks, 0L);
            Interlocked.Exchange(ref refPeakTicks, 0L);
            Interlocked.Exchange(ref refIterCount, 0L);
            Interlocked.Exchange(ref ppInitTicks, 0L);
            Interlocked.Exchange(ref ppSeparateTicks, 0L);
            Interlocked.Exchange(ref ppProcessTicks, 0L);
            Interlocked.Exchange(ref ppConvTicks, 0L);
            Interlocked.Exchange(ref ppCalculeTicks, 0L);
            Interlocked.Exchange(ref ppPreConvTicks, 0L);
            Interlocked.Exchange(ref ppConvWindowTicks, 0L);
            Interlocked.Exchange(ref ppConvVoigtTicks, 0L);
            Interlocked.Exchange(ref sepReusedCount, 0L);
            Interlocked.Exchange(ref sepRanCount, 0L);
            Interlocked.Exchange(ref masterReusedCount, 0L);
        }

        // ------------------------------------------------------------------
        // Pontos de medida — BEGIN devolve o instante; END acumula.
        // Nos hot paths o padrão é: long t0 = Begin(); bloco; End...(t0);
        // ------------------------------------------------------------------

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long Begin()
        {
            // When measuring is off, this returns 0 without reading the clock. The value is only
            // meant to be handed back to an End or Count-style method of this class.
            if (!Enabled) return 0L;
            return Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Adds the current timestamp minus t0 to the accumulator. For example, t0 = 1,000,000 and
        /// a current timestamp of 1,250,000 adds 250,000 ticks.
        /// </summary>
        public void EndPreCalc(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref preCalcTicks, Stopwatch.GetTimestamp() - t0);
        }

        public void EndCalcYc(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref calcYcTicks, Stopwatch.GetTimestamp() - t0);
        }

        public void EndDiff(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref diffTicks, Stopwatch.GetTimestamp() - t0);
        }

        /// <summary>
        /// Records time and a call count in one flag check, so algebraCount tracks how many blocks
        /// fed algebraTicks.
        /// </summary>
        public void EndAlgebra(long t0)
        {
            if (Enabled)
            {
                Interlocked.Add(ref algebraTicks, Stopwatch.GetTimestamp() - t0);
                Interlocked.Increment(ref algebraCount);
            }
        }

        /// <summary>
        /// The flag is tested once at the start, and the elapsed value is computed once and then
        /// routed to either the full or the simplified pair of accumulators.
        /// </summary>
        public void EndCalcJ(long t0, bool isFullRecalcule)
        {
            if (!Enabled) return;
            long elapsed = Stopwatch.GetTimestamp() - t0;
            // True sends the time and count to the full-Jacobian pair and returns early. False
            // falls through to the simplified pair, so no call is counted twice.
            if (isFullRecalcule)
            {
                Interlocked.Add(ref calcJFullTicks, elapsed);
                Interlocked.Increment(ref calcJFullCount);
                return;
            }
            Interlocked.Add(ref calcJRapidTicks, elapsed);
            Interlocked.Increment(ref calcJRapidCount);
        }

        public void EndPreCalcGlobals(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref preCalcGlobalsTicks, Stopwatch.GetTimestamp() - t0);
        }

        public void EndPreCalcPhases(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref preCalcPhasesTicks, Stopwatch.GetTimestamp() - t0);
        }

        /// <summary>
        /// Each snapshot pass adds its time and increments snapshotCount, which Report prints as
        /// passes.
        /// </summary>
        public void EndSnapshot(long t0)
        {
            if (Enabled)
            {
                Interlocked.Add(ref snapshotTicks, Stopwatch.GetTimestamp() - t0);
                Interlocked.Increment(ref snapshotCount);
            }
        }

        /// <summary>
        /// Generation time goes to genTicks and genCount. Generations inside a re-collection are
        /// recorded separately by EndGenerationInRecollection, and each caller picks which one to
        /// use.
        /// </summary>
        public void EndGeneration(long t0)
        {
            if (Enabled)
            {
                Interlocked.Add(ref genTicks, Stopwatch.GetTimestamp() - t0);
                Interlocked.Increment(ref genCount);
            }
        }

        public void EndGenerationInRecollection(long t0)
        {
            if (Enabled)
            {
                Interlocked.Add(ref genInRecollectTicks, Stopwatch.GetTimestamp() - t0);
                Interlocked.Increment(ref genInRecollectCount);
            }
        }

        /// <summary>
        /// The elapsed time always goes to the full-pass pair, then to zero, one or both of the
        /// sub-buckets, depending on the two flags.
        /// </summary>
        public void EndFullPass(long t0, bool failed, bool afterRecollection)
        {
            if (!Enabled) return;
            long elapsed = Stopwatch.GetTimestamp() - t0;
            Interlocked.Add(ref fullPassTicks, elapsed);
            Interlocked.Increment(ref fullPassCount);
            // The two conditions are independent ifs, not else-if. A failed pass that follows a
            // re-collection is counted in full, failed and after-recollection alike.
            if (failed)
            {
                Interlocked.Add(ref failedPassTicks, elapsed);
                Interlocked.Increment(ref failedPassCount);
            }
            if (afterRecollection)
            {
                Interlocked.Add(ref afterRecollectPassTicks, elapsed);
                Interlocked.Increment(ref afterRecollectPassCount);
            }
        }

        /// <summary>
        /// Times one whole re-collection. Generation inside it is also recorded through
        /// EndGenerationInRecollection, so that time appears both here and in genInRecollectTicks.
        /// </summary>
        public void EndRecollection(long t0)
        {
            if (Enabled)
            {
                Interlocked.Add(ref recollectTicks, Stopwatch.GetTimestamp() - t0);
                Interlocked.Increment(ref recollectCount);
            }
        }

        /// <summary>
        /// These read the fields directly, not through Interlocked. Time values are converted to
        /// milliseconds by Ms.
        /// </summary>
        public long FullPassCount => fullPassCount;
        public long FailedPassCount => failedPassCount;
        public long RecollectionCount => recollectCount;
        public long GenerationInRecollectionCount => genInRecollectCount;
        public double FullPassMs => Ms(fullPassTicks);
        public double FailedPassMs => Ms(failedPassTicks);
        public double RecollectionMs => Ms(recollectTicks);
        public double GenerationInRecollectionMs => Ms(genInRecollectTicks);
        public long AfterRecollectionPassCount => afterRecollectPassCount;
        public double AfterRecollectionPassMs => Ms(afterRecollectPassTicks);

        /// <summary>
        /// Merge time is only added up. No count is kept, and the only reader is MergeMs.
        /// </summary>
        public void EndMerge(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref mergeTicks, Stopwatch.GetTimestamp() - t0);
        }

        /// <summary>
        /// Called inside the globals block, so this time is also part of preCalcGlobalsTicks.
        /// Report shows it as the portion of globals spent on atomic infos.
        /// </summary>
        public void EndAtomicInfos(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref atomicInfosTicks, Stopwatch.GetTimestamp() - t0);
        }

        /// <summary>
        /// Records one profile-shape recomputation. The reused case is counted by CountShapeReused
        /// without timing.
        /// </summary>
        public void EndShapeCompute(long t0)
        {
            if (Enabled)
            {
                Interlocked.Add(ref shapeComputeTicks, Stopwatch.GetTimestamp() - t0);
                Interlocked.Increment(ref shapeComputeCount);
            }
        }

        /// <summary>
        /// Only increments the reuse count. Reused shapes add no time.
        /// </summary>
        public void CountShapeReused()
        {
            if (Enabled)
                Interlocked.Increment(ref shapeReusedCount);
        }

        /// <summary>
        /// Records one per-peak convolution recomputation with its time. CountConvReused handles
        /// the skipped case.
        /// </summary>
        public void EndConvCompute(long t0)
        {
            if (Enabled)
            {
                Interlocked.Add(ref convComputeTicks, Stopwatch.GetTimestamp() - t0);
                Interlocked.Increment(ref convComputeCount);
            }
        }

        public void CountConvReused()
        {
            if (Enabled)
                Interlocked.Increment(ref convReusedCount);
        }

        /// <summary>
        /// Counter only. Report divides the summed PreCalc, CalcYc and Diff milliseconds by this to
        /// get the mean cost, for example (200 + 50 + 10) / 26 = 10.00 ms.
        /// </summary>
        public void CountDerivCall()
        {
            if (Enabled)
                Interlocked.Increment(ref derivCallCount);
        }

        /// <summary>
        /// This and the following six End methods each time one reflection substep in the order
        /// given in the field comments. Their totals are summed in Report.
        /// </summary>
        public void EndRefCalculeD(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref refCalculeDTicks, Stopwatch.GetTimestamp() - t0);
        }

        public void EndRefPosition(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref refPositionTicks, Stopwatch.GetTimestamp() - t0);
        }

        public void EndRefCalculeXs(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref refCalculeXsTicks, Stopwatch.GetTimestamp() - t0);
        }

        public void EndRefCalculeI(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref refCalculeITicks, Stopwatch.GetTimestamp() - t0);
        }

        public void EndRefProfiles(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref refProfilesTicks, Stopwatch.GetTimestamp() - t0);
        }

        public void EndRefProcessProfiles(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref refProcessProfilesTicks, Stopwatch.GetTimestamp() - t0);
        }

        public void EndRefPeak(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref refPeakTicks, Stopwatch.GetTimestamp() - t0);
        }

        /// <summary>
        /// Counts one reflection precalculation. Report uses it in the section header and as the
        /// divisor for the master-gate share.
        /// </summary>
        public void CountRefIter()
        {
            if (Enabled)
                Interlocked.Increment(ref refIterCount);
        }

        /// <summary>
        /// This and the next four End methods split ProcessProfiles into the five stages summed in
        /// Report.
        /// </summary>
        public void EndPpInit(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref ppInitTicks, Stopwatch.GetTimestamp() - t0);
        }

        public void EndPpSeparate(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref ppSeparateTicks, Stopwatch.GetTimestamp() - t0);
        }

        public void EndPpProcess(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref ppProcessTicks, Stopwatch.GetTimestamp() - t0);
        }

        public void EndPpConv(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref ppConvTicks, Stopwatch.GetTimestamp() - t0);
        }

        public void EndPpCalcule(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref ppCalculeTicks, Stopwatch.GetTimestamp() - t0);
        }

        /// <summary>
        /// Feeds the pre-convolution line printed under the convolution stage. It is not part of
        /// the ProcessProfiles sum.
        /// </summary>
        public void EndPpPreConv(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref ppPreConvTicks, Stopwatch.GetTimestamp() - t0);
        }

        /// <summary>
        /// Shown in Report as the portion of the pre-convolution time spent on the window, so it
        /// overlaps ppPreConvTicks.
        /// </summary>
        public void EndPpConvWindow(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref ppConvWindowTicks, Stopwatch.GetTimestamp() - t0);
        }

        public void EndPpConvVoigt(long t0)
        {
            if (Enabled)
                Interlocked.Add(ref ppConvVoigtTicks, Stopwatch.GetTimestamp() - t0);
        }

        /// <summary>
        /// CountSeparateReused and CountSeparateRan are complementary counters whose sum is the
        /// divisor of the reuse rate.
        /// </summary>
        public void CountSeparateReused()
        {
            if (Enabled)
                Interlocked.Increment(ref sepReusedCount);
        }

        public void CountSeparateRan()
        {
            if (Enabled)
                Interlocked.Increment(ref sepRanCount);
        }

        /// <summary>
        /// Counts reflections whose whole shape was reused. Report divides this by refIterCount.
        /// </summary>
        public void CountMasterReused()
        {
            if (Enabled)
                Interlocked.Increment(ref masterReusedCount);
        }

        public long MasterReusedCount => masterReusedCount;

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds using the platform tick frequency. For example,
        /// with Frequency = 10,000,000, 25,000,000 ticks give 2500.0 ms.
        /// </summary>
        private static double Ms(long ticks)
        {
            return ticks * 1000.0 / Stopwatch.Frequency;
        }

        // ------------------------------------------------------------------
        // Leituras
        // ------------------------------------------------------------------

        public double ProcessProfilesMs => Ms(refProcessProfilesTicks);
        /// <summary>
        /// Plain reads of the accumulators. GenMs, MergeMs and ProcessProfilesMs go through Ms,
        /// while the counts are returned as they are.
        /// </summary>
        public long RefIterCount => refIterCount;
        public long SeparateReusedCount => sepReusedCount;
        public long SeparateRanCount => sepRanCount;
        public long ShapeReusedCount => shapeReusedCount;
        public long ConvolutionReusedCount => convReusedCount;
        public double GenMs => Ms(genTicks);
        public long GenCount => genCount;
        public double MergeMs => Ms(mergeTicks);

        // ------------------------------------------------------------------
        // Relatório legível
        // ------------------------------------------------------------------

        public string Report()
        {
            // Each accumulator is read once into a millisecond value here, and the later lines and
            // the local percentage helpers work only on these copies.
            double full = Ms(calcJFullTicks);
            double rapid = Ms(calcJRapidTicks);
            double algebra = Ms(algebraTicks);
            double preCalc = Ms(preCalcTicks);
            double calcYc = Ms(calcYcTicks);
            double diff = Ms(diffTicks);
            // Denominator for Pct. For example, full 600, rapid 300 and algebra 100 give total
            // 1000, so Pct(600) prints 60.0%. PreCalc, CalcYc, Diff, generation and snapshot are
            // also expressed against this total.
            double total = full + rapid + algebra;
            // The invariant culture keeps a dot as the decimal separator in every number, whatever
            // the current thread culture is.
            IFormatProvider inv = CultureInfo.InvariantCulture;

            var sb = new StringBuilder();
            sb.AppendLine("==== PelreniaProfiler (derivada / matriz J do NLS) ====");
            // The interpolated values are formatted with the invariant provider. {full,10:F1}
            // right-aligns the value in 10 characters with one decimal.
            sb.AppendLine(inv, $"Jacobiana COMPLETA   : {full,10:F1} ms  ({Pct(full)})  em {calcJFullCount} ciclo(s)");
            sb.AppendLine(inv, $"Jacobiana simplificada: {rapid,9:F1} ms  ({Pct(rapid)})  em {calcJRapidCount} ciclo(s)");
            sb.AppendLine(inv, $"Álgebra linear (NLS)  : {algebra,10:F1} ms  ({Pct(algebra)})  em {algebraCount} chamada(s)");
            sb.AppendLine(inv, $"  TOTAL medido        : {total,10:F1} ms");

            sb.AppendLine("---- dentro da Jacobiana COMPLETA (por etapa de CalculeYDeriv) ----");
            sb.AppendLine(inv, $"  PreCalc (todas fases): {preCalc,9:F1} ms  ({Pct(preCalc)})");
            sb.AppendLine(inv, $"  CalcYc  (soma picos) : {calcYc,9:F1} ms  ({Pct(calcYc)})");
            sb.AppendLine(inv, $"  Diff (yc+−yc−)/δ     : {diff,9:F1} ms  ({Pct(diff)})");
            sb.AppendLine(inv, $"  CalculeYDeriv chamado: {derivCallCount} vez(es)");
            // Guards the division, so no mean line is printed when no derivative was counted.
            if (derivCallCount > 0)
                sb.AppendLine(inv, $"  custo médio/derivada : {(preCalc + calcYc + diff) / derivCallCount,9:F2} ms");

            double globals = Ms(preCalcGlobalsTicks);
            double phases = Ms(preCalcPhasesTicks);
            double snapshot = Ms(snapshotTicks);
            // Denominator for PctGp. Only globals and phases are added, because atomic infos and
            // generation are already inside them.
            double gpTotal = globals + phases;
            sb.AppendLine("---- quebra fina de PreCalculate (TODAS as chamadas: derivada+snapshot+base) ----");
            sb.AppendLine(inv, $"  GLOBAIS (radiação/perfil/atomicInfos/ToComputer): {globals,9:F1} ms  ({PctGp(globals)})  [dos quais CalculeAtomicInfos: {Ms(atomicInfosTicks):F1} ms]");
            sb.AppendLine(inv, $"  FASES (Parallel.For phases[i].PreCalcule)       : {phases,9:F1} ms  ({PctGp(phases)})");
            // Generation is printed against the overall Jacobian-plus-algebra total via Pct, not
            // against the globals-plus-phases sum.
            sb.AppendLine(inv, $"  GERAÇÃO reflexões (CalculeListReflection)       : {Ms(genTicks),9:F1} ms  em {genCount} geração(ões)  [subconjunto de FASES; {Pct(Ms(genTicks))} do refino]");
            sb.AppendLine(inv, $"  SNAPSHOT (PrepareSparseDerivative, +1/passe)    : {snapshot,9:F1} ms  em {snapshotCount} passe(s)  ({Pct(snapshot)} do refino)");

            long shapeTotal = shapeComputeCount + shapeReusedCount;
            sb.AppendLine("---- forma dos perfis (intra-fase) ----");
            // The nested percentage is built with string.Create using the same invariant provider.
            // It is omitted when no shape was either computed or reused.
            sb.AppendLine(inv, $"  FORMA recomputada (CalculeYFT/YNC): {Ms(shapeComputeTicks),9:F1} ms  em {shapeComputeCount} cálculo(s){(shapeTotal > 0 ? string.Create(inv, $"  ({100.0 * shapeComputeCount / shapeTotal:F1}% de {shapeTotal})") : "")}");
            sb.AppendLine(inv, $"  FORMA reusada (dirty-check)        : {shapeReusedCount} reuso(s)");

            long convTotal = convComputeCount + convReusedCount;
            sb.AppendLine("---- convolução por pico (Fase 2: ConvolutionFFT+FFTCalcule+transpose) ----");
            sb.AppendLine(inv, $"  CONVOLUÇÃO recomputada: {Ms(convComputeTicks),9:F1} ms  em {convComputeCount} cálculo(s){(convTotal > 0 ? string.Create(inv, $"  ({100.0 * convComputeCount / convTotal:F1}% de {convTotal})") : "")}");
            sb.AppendLine(inv, $"  CONVOLUÇÃO reusada (dirty-check): {convReusedCount} reuso(s)");

            double refD = Ms(refCalculeDTicks);
            double refPos = Ms(refPositionTicks);
            double refXs = Ms(refCalculeXsTicks);
            double refI = Ms(refCalculeITicks);
            double refProf = Ms(refProfilesTicks);
            double refProc = Ms(refProcessProfilesTicks);
            double refPeak = Ms(refPeakTicks);
            // Denominator for PctRef: the sum of the seven reflection substep times in
            // milliseconds.
            double rTotal = refD + refPos + refXs + refI + refProf + refProc + refPeak;
            sb.AppendLine(inv, $"---- INTRA-REFLEXÃO (sub-passos de ReflectionXI.PreCalcule, {refIterCount} iterações) ----");
            sb.AppendLine(inv, $"  calculeD            : {refD,9:F1} ms  ({PctRef(refD)})");
            sb.AppendLine(inv, $"  ProcessCarrierRefPos: {refPos,9:F1} ms  ({PctRef(refPos)})");
            sb.AppendLine(inv, $"  calculeXs           : {refXs,9:F1} ms  ({PctRef(refXs)})");
            sb.AppendLine(inv, $"  calculeIPeaks       : {refI,9:F1} ms  ({PctRef(refI)})");
            sb.AppendLine(inv, $"  Profiles.PreCalcule : {refProf,9:F1} ms  ({PctRef(refProf)})");
            sb.AppendLine(inv, $"  ProcessProfiles     : {refProc,9:F1} ms  ({PctRef(refProc)})");
            sb.AppendLine(inv, $"  Peaks.PreCalcule    : {refPeak,9:F1} ms  ({PctRef(refPeak)})");
            sb.AppendLine(inv, $"  soma intra-reflexão : {rTotal,9:F1} ms");

            double ppInit = Ms(ppInitTicks);
            double ppSeparate = Ms(ppSeparateTicks);
            double ppProcess = Ms(ppProcessTicks);
            double ppConv = Ms(ppConvTicks);
            double ppCalcule = Ms(ppCalculeTicks);
            // Denominator for PctPp: the five ProcessProfiles stages only.
            double ppTotal = ppInit + ppSeparate + ppProcess + ppConv + ppCalcule;
            sb.AppendLine("---- ProcessProfiles (montagem do carrierProf por reflexão) ----");
            sb.AppendLine(inv, $"  InitializeInfoResult: {ppInit,9:F1} ms  ({PctPp(ppInit)})");
            sb.AppendLine(inv, $"  SeparateProfiles*   : {ppSeparate,9:F1} ms  ({PctPp(ppSeparate)})");
            sb.AppendLine(inv, $"  VerifyConv+ProcInfos: {ppProcess,9:F1} ms  ({PctPp(ppProcess)})");
            sb.AppendLine(inv, $"  Convoluções         : {ppConv,9:F1} ms  ({PctPp(ppConv)})");
            // These two sub-lines break down the convolution stage and are not added into ppTotal.
            sb.AppendLine(inv, $"     ├ preCalculeConv (total)    : {Ms(ppPreConvTicks),9:F1} ms  (dos quais janela GetIndexX: {Ms(ppConvWindowTicks):F1} ms)");
            sb.AppendLine(inv, $"     └ calculeConvVoigtians      : {Ms(ppConvVoigtTicks),9:F1} ms");
            sb.AppendLine(inv, $"  CalculeProfiles     : {ppCalcule,9:F1} ms  ({PctPp(ppCalcule)})");
            sb.AppendLine(inv, $"  soma ProcessProfiles: {ppTotal,9:F1} ms");

            long sepTotal = sepReusedCount + sepRanCount;
            sb.AppendLine(inv, $"  cache Separate*: {sepReusedCount} reuso(s) / {sepRanCount} exec.{(sepTotal > 0 ? string.Create(inv, $"  ({100.0 * sepReusedCount / sepTotal:F1}% reuso)") : "")}");
            // The share is masterReusedCount over refIterCount. For example, 40 skips in 160
            // iterations prints 25.0%, and the percentage is omitted when refIterCount is zero.
            sb.AppendLine(inv, $"  GATE MESTRE (forma inteira reusada, só I mudou): {masterReusedCount} skip(s){(refIterCount > 0 ? string.Create(inv, $"  ({100.0 * masterReusedCount / refIterCount:F1}% das reflexões)") : "")}");

            sb.AppendLine("---- E113: passadas completas da otimizacao ----");
            sb.AppendLine(inv, $"  passadas completas  : {Ms(fullPassTicks),9:F1} ms  em {fullPassCount}");
            sb.AppendLine(inv, $"  que falharam        : {Ms(failedPassTicks),9:F1} ms  em {failedPassCount}");
            sb.AppendLine(inv, $"  re-coletas          : {Ms(recollectTicks),9:F1} ms  em {recollectCount}  [geracao da lista dentro delas: {Ms(genInRecollectTicks):F1} ms em {genInRecollectCount}]");
            sb.AppendLine(inv, $"  passada apos re-coleta: {Ms(afterRecollectPassTicks),7:F1} ms  em {afterRecollectPassCount}");
            return sb.ToString();

            // The local functions capture total, gpTotal, rTotal and ppTotal, which are all
            // assigned before their first use above. Each returns "-" when its denominator is zero
            // instead of dividing.
            string Pct(double v) => total > 0 ? (100.0 * v / total).ToString("F1", inv) + "%" : "-";
            string PctGp(double v) => gpTotal > 0 ? (100.0 * v / gpTotal).ToString("F1", inv) + "%" : "-";
            string PctRef(double v) => rTotal > 0 ? (100.0 * v / rTotal).ToString("F1", inv) + "%" : "-";
            string PctPp(double v) => ppTotal > 0 ? (100.0 * v / ppTotal).ToString("F1", inv) + "%" : "-";
        }
    }
}
