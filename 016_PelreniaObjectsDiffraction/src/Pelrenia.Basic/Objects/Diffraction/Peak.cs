using BaseLibrary.Collections;
using BaseLibrary.Math;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.ObjectsBase;
using Pelrenia.Objects.Profiles;
using Pelrenia.Results;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Pelrenia.Objects.Diffraction
{
    /// <summary>
    /// Holds one peak's position, intensity and wavelength index. It also keeps its own profile and
    /// reflection carriers, which are created once and reused on every later PreCalcule.
    /// </summary>
    public class Peak(IPools _pools, bool isPeak)
    {
        #region Variáveis Privadas
        private IPools pools = _pools;
        private CarrierProfile? carrierProfPeak;
        private CarrierReflection? carrierPeak;
        private bool isPeak = isPeak;
        #endregion

        #region Variáveis Públicas
        public double xPeak;
        public double I = double.NaN;
        public int IndexLambda;
        #endregion

        #region Métodos

        // Apenas informa variavel privada. Nao modifica nada.
        public CarrierProfile? GetCarrierProfile()
        {
            return carrierProfPeak;
        }

        /// <summary>
        /// No modo dificil, essa funcao nao pode ser chamada no pipeline typ 0 ou 2 sem antes fazer a restauracao.
        /// No modo balanceado, pode ser chamada em qualquer situacao. Mas certificar se eh na phase correta ao restauracao, caso contrario, nada acontecera.
        /// </summary>
        internal void RestoreFoldedForResults(CarrierExperimental carrierExp, CarrierPhase? carrierPha)
        {
            // Does nothing unless both local carriers exist and the local profile has a fold.
            CompositionFold? fold = this.carrierProfPeak?.Fold;

            if (fold != null && this.carrierPeak != null)
                fold.Restore(carrierExp, carrierPha, this.carrierPeak, this.carrierProfPeak);
        }

        /// <summary>
        /// Indica se o fold de execucao deste peak ja foi liberado.
        /// </summary>
        internal bool HasReleasedRunFold
        {
            get
            {
                CompositionFold? fold = this.carrierProfPeak?.Fold;
                // True only for a run fold that has already been released.
                return fold != null && fold.IsRunFold && fold.Released;
            }
        }

        internal void ReleaseFoldedAfterResults()
        {
            CompositionFold? fold = this.carrierProfPeak?.Fold;

            // Only a run fold that is out of the pipeline and not yet released is released, so
            // calling this twice releases it once.
            if (fold != null && fold.IsRunFold && !fold.InPipeline && !fold.Released)
                fold.Release(this.carrierProfPeak!);
        }


        /// <summary>
        /// Esta função é responsável por iniciar o carrierProfPeak
        /// essa funcao chama as funcoes principais de preCalculo do peak de cada profile dentro do peak
        /// </summary>
        /// <param name="carrierExp">a fase experimental que contém o peak</param>
        /// <param name="carrierPha">Caso for um Peak dentro do CarrierPhase, este parametro existira</param>
        /// <param name="carrierRef">Caso for um peak dentro do CarrierPhase, passara a CarrierReflection correpondente</param>
        /// <param name="profilesRef">Passara a profile da phase que contém a peak correspondente ao experimental.
        /// Caso for profiles do experimental, ficara null</param>
        /// <param name="carrierProf">Profile do experimental Bk(2Theta)</param>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public void PreCalcule(CarrierExperimental carrierExp, CarrierPhase? carrierPha, CarrierReflection? carrierRef, List<ProfileBase>? profilesRef,
            CarrierProfile? carrierProf)
        {
            // Lanca dentro de cada PreCalcule
            if (pools.IsCancel) return;

            // Verificar se o peak faz parte de um profile do experimental ou caso for outras variaveis
            if (carrierProf == null || pools.IsCalculationProfileInPeak || carrierProf.hasProfileRad)
            {
                // Processar os dados do carrierProfil LOCAL do peak e carrierPeak LOCAL
                ProcessCarrierProfilePeak();
                // With no carrierRef only IPeak and xPeak are synced; d, HKL, AnglesDirection and
                // isCalculeNC keep whatever they held before.
                ProcessCarrierPeak(carrierRef);

                // Se em algum dessa funcao resultou em null, significa que nao precisa calcular o peak
                if (carrierPeak == null || carrierProfPeak == null)
                {
                    return;
                }

                // Inicializa a parte de LimitBounds e BaseOverlapping quando existir regioes selecionadas
                ProcessProfileMethods.InitializeInfoResult(carrierExp, carrierProfPeak);

                // Cancellation is checked after every stage, so a cancelled run can leave the
                // local carriers part-way through the pipeline.
                if (pools.IsCancel) return;

                // Separa os bells, com LVL Natural e LogNormal, que estao incluidos no profile.
                // Caso nao for passado o profile, o carrierProfPeak carrega como referencai da profile do experimental
                // Caso for experimental, o Peak geralmente acha menos infos. Usado na fase de auto-check, e para desenho
                if (!pools.IsCalculationProfileInPeak)
                {
                    // Without profile-in-peak mode, phase, reflection and phase profiles are
                    // passed as null, so only the experimental profile data is separated.
                    ProcessProfileMethods.SeparateProfilesInitial(carrierExp, null, null, null, carrierProfPeak, pools, IndexLambda);

                    if (pools.IsCancel) return;
                }
                else
                {
                    ProcessProfileMethods.SeparateProfilesInitial(carrierExp, carrierPha, carrierPeak, profilesRef, carrierProfPeak, pools, IndexLambda);

                    if (pools.IsCancel) return;
                }

                // copiando os profiles da radiacoes experimentais. Primeiro tem que procurar quem é Lorentzian de cada tipo, seja de Strain, Size, ou illuminated
                if (!pools.IsCalculationProfileInPeak)
                {
                    // Runs after the initial separation and before the Voigtian separation, so the
                    // copied voigts and profiles are seen by the Voigtian step.
                    CopyCarrierProfiles(carrierProf, carrierExp.carrierRad);

                    if (pools.IsCancel) return;
                }

                // Separa os Bells Voigtians, que estao inclusos no profile, carregando ENGs de carrierPeak e copiando estruturas do carrierProfPeak
                ProcessProfileMethods.SeparateProfilesVoigtians(carrierExp, carrierProfPeak, pools);

                if (pools.IsCancel) return;

                // Verificando se a figura pseudo-Voigt jah existe, caso for null, vai calcular. caso contrario, nao precisa.
                // despois calculado as infos
                ProcessProfileMethods.SepareteProfilesFinal(carrierProfPeak, pools);

                if (pools.IsCancel) return;

                // Verificando os FFT daas figuras que nao possuem. Coloca a primeira figura magica nos profiles.
                // todas as funcoes de convolucoes verificar se eh necessario usar FFT ou fazer o Direto.
                ProcessProfileMethods.VerifyConvFFT(carrierExp, carrierProfPeak, pools);

                if (pools.IsCancel) return;

                // Processa as Figuras de todas as infos e de todos os profiles. Ocorre para o profile.FT e o Peak itens da infos. Todas posicoes da infos.
                ProcessProfileMethods.ProcessInfos(carrierExp, carrierPha, carrierPeak, carrierProfPeak, pools);

                if (pools.IsCancel) return;

                // nessa funcao, eh propagada os mesmo lvl das figuras de todos os peaks (mesmos que profiles, porem, pegos do profile original do cnrrierFase ou Exp)
                // retira as figuras de todos os peaks.
                // Coloca as figuras de todos os peaks.
                // preCalcula os PC e Ps de todos os peaks e todas receitas usados em dentro de todos os profiles.
                // depois disso, todos os itens da receitas dos profile do peak estao prontos para desenhar e convoluir.
                ProcessProfileMethods.preCalculeConv(carrierExp, carrierPha, carrierPeak, carrierProfPeak, pools);
                
                if (pools.IsCancel) return;

                // parte de convolucao doos profileVoigtians e Gauss. Cada view colocada recebe um parametro aqui.
                ProcessProfileMethods.calculeConvolutionsVoigtians(carrierExp, carrierPha, carrierPeak, carrierProfPeak, pools);

                if (pools.IsCancel) return;

                // Cada tipo de dimensao de calculo recebe um parametro na Figura. Apenas carrega as figuras. Depois de carregar os parametros, 
                // caso for FT antes de chamar essa funcao, ira calcular no FT. 
                if (!pools.OnlyCalculeNode)
                {
                    ProcessProfileMethods.CalculeProfiles(carrierExp, carrierPha, carrierPeak, carrierProfPeak, true, pools);

                    if (pools.IsCancel) return;

                    ProcessProfileMethods.calculeConvolutionsProfiles(carrierExp, carrierPha, carrierPeak, carrierProfPeak, pools);

                    if (pools.IsCancel) return;
                }
                else
                {
                    // In node-only mode the profiles are not calculated or convolved; the shapes
                    // are released right after the node pass.
                    CompositionFold.ReleaseShapesAfterNodePass(carrierProfPeak);
                }
            }
            // Caso nao existir mais, limpe os dados locais do peak.
            else
            {
                // With the local carriers dropped, CalculeYc falls back to the passed carrierProf
                // and the fold methods do nothing.
                if (carrierProfPeak != null)
                {
                    carrierProfPeak = null;
                }
                if (carrierPeak != null)
                {
                    carrierPeak = null;
                }
            }

            // verificar se sobrou algum profileInfos para calcular. Verificacao padrao. Nunca dar error. So para debug.
            if (carrierProf != null && carrierProf.infos != null && carrierProf.infos.Count == 0 && carrierProf.infosFT != null && carrierProf.infosFT.Count == 0 ||
                carrierProfPeak != null && carrierProfPeak.infos != null && carrierProfPeak.infos.Count == 0 && carrierProfPeak.infosFT != null && carrierProfPeak.infosFT.Count == 0)
            {
                // && binds tighter than ||, so this fires when either the experimental or the
                // local profile has both infos and infosFT allocated but empty.
                pools.ErrorsWrite(0, 4110, nameof(Peak), "Nenhum profileInfo inicializado");
                return;
            }
        }
        /// <summary>
        /// Soma o perfil do peak (area I) em ys. Com um unico profile calculado no peak o perfil ja esta nos pontos do
        /// segmento indexXYE (IndexXMin a IndexXMax); nos outros casos esta na grade XNC em torno de xPeak e e levado
        /// para os pontos de cada segmento que contem xPeak.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public void CalculeYc(double[][] ys, CarrierExperimental carrierExp, CarrierPhase? carrierPha, CarrierReflection? carrierRef,
            CarrierProfile? carrierProf)
        {
            // Prefers the peak's local profile; the passed profile is used only when no local one
            // was built.
            CarrierProfile? prof = carrierProfPeak ?? carrierProf;
            ProfileInfo? info = prof?.infoResult;
            double[][] X = carrierExp.carrierCalc.X;
            if (info?.Y == null || double.IsNaN(I) || X == null)
                return;

            // Direct path: with a single profile and no FT profiles, info.Y is already indexed on
            // the points of segment indexXYE.
            if (pools.IsCalculationProfileInPeak && prof!.ProfilesTotal == 1 && (prof.profilesFT == null || prof.profilesFT.Count == 0))
            {
                double mult = info.Area > 0 ? I / info.Area : I;
                double[] y = ys[info.indexXYE];
                // The loop is clipped to IndexXMin..IndexXMax and to the lengths of both y and
                // info.Y, and a negative IndexXMin starts at 0.
                for (int k = System.Math.Max(info.IndexXMin, 0); k <= info.IndexXMax && k < y.Length && k < info.Y.Length; k++)
                    y[k] += mult * info.Y[k];
                return;
            }

            // The general path needs Y sampled on XNC with at least two points. The step is taken
            // from the first two XNC points, so the grid is treated as evenly spaced.
            if (carrierExp.XNC == null || info.Y.Length != carrierExp.XNC.Length || info.Y.Length < 2)
                return;
            double area = ProfileMethods.CalculeNumericArea(info.Y, carrierExp.XNC, carrierExp.XNC[1] - carrierExp.XNC[0]);
            // Written as !(area > 0) so that a NaN area is rejected as well.
            if (!(area > 0))
                return;

            info.xPeak = xPeak;
            // Every segment whose range holds xPeak gets its own contribution. BinarySearch and
            // the [0] and [^1] bounds assume each X[s] is ascending.
            for (int s = 0; s < ys.Length && s < X.Length; s++)
            {
                if (X[s] == null || X[s].Length == 0 || xPeak < X[s][0] || xPeak > X[s][^1])
                    continue;
                int index = System.Array.BinarySearch(X[s], xPeak);
                // When there is no exact match, the complement gives the first point above xPeak.
                // E.g. X = {1.0, 1.2, 1.4} and xPeak = 1.3 give ~2, so the index is 2.
                info.IndexXPeak = index >= 0 ? index : ~index;
                // IndexXPeak and indexXYE are overwritten for each segment, so after the loop they
                // refer to the last matching segment.
                info.indexXYE = s;
                ProfileMethods.TransposeXNC2X(ys[s], X[s], carrierExp.XNC, info, I / area, carrierExp.dCutOff, carrierExp);
            }
        }

        private void ProcessCarrierProfilePeak()
        {
            if (carrierProfPeak == null)
            {
                carrierProfPeak = new CarrierProfile();
            }

            if (carrierProfPeak.xPeak != this.xPeak)
            {
                carrierProfPeak.xPeak = this.xPeak;
            }

            if (carrierProfPeak.IndexLambda != this.IndexLambda)
            {
                carrierProfPeak.IndexLambda = this.IndexLambda;
            }

            if (carrierProfPeak.I != this.I)
            {
                carrierProfPeak.I = this.I;
            }

            if (!carrierProfPeak.IsCalculationInPeak)
            {
                carrierProfPeak.IsCalculationInPeak = true;
            }

            if (carrierProfPeak.IsPeak != this.isPeak)
            {
                carrierProfPeak.IsPeak = this.isPeak;
            }
        }

        /// <summary>
        /// Creates the local reflection on first use. AnglesDirection is taken by reference, not
        /// copied, so it stays shared with carrierRef.
        /// </summary>
        private void ProcessCarrierPeak(CarrierReflection carrierRef)
        {
            if (carrierPeak == null)
            {
                carrierPeak = new CarrierReflection();
            }

            if (carrierPeak.IPeak != this.I)
            {
                carrierPeak.IPeak = this.I;
            }

            if (carrierPeak.xPeak != this.xPeak)
            {
                carrierPeak.xPeak = this.xPeak;
            }

            if (carrierRef == null) return;

            if (carrierPeak.d != carrierRef.d)
            {
                carrierPeak.d = carrierRef.d;
            }

            if (carrierPeak.HKL != carrierRef.HKL)
            {
                carrierPeak.HKL = carrierRef.HKL;
            }

            if (!ReferenceEquals( carrierPeak.AnglesDirection, carrierRef.AnglesDirection))
            {
                carrierPeak.AnglesDirection = carrierRef.AnglesDirection;
            }

            if (carrierPeak.isCalculeNC != carrierRef.isCalculeNC)
            {
                carrierPeak.isCalculeNC = carrierRef.isCalculeNC;
            }
        }

        /// <summary>
        /// voigtSizes and voigtStrains are copied whole. psVoigts, voigts, profiles and profilesFT
        /// skip entries at Lorentzian_Calculated, Intermediate_SSL and Intermediate_SYL_ISL levels.
        /// A target list is only created when something is added to it.
        /// </summary>
        private void CopyCarrierProfiles(CarrierProfile? carrierProf, List<Objects.AllCarriers.CarrierRadiation> rads)
        {
            // Somente o PowderExp chama essa funcao
            if (carrierProf == null) return;
            // De alguma forma, fara todo refinamento caso nao estiver presente voigts e profiles de Size, Strain e illuminated ou estruturacaos de voigts
            if (carrierProf.ProfilesTotal == 0) return;

            // carrierProfPeak must already exist here, so this runs after
            // ProcessCarrierProfilePeak. The total counts every source profile, including the
            // levels skipped below.
            carrierProfPeak.ProfilesTotal += carrierProf.ProfilesTotal;
            
            if (carrierProf.voigtSizes != null)
            {
                for (int i = 0; i < carrierProf.voigtSizes.Count; i++)
                {
                    carrierProfPeak.voigtSizes ??= [];
                    carrierProfPeak.voigtSizes.Add(carrierProf.voigtSizes[i]);
                }
            }

            // Os voigtStrains sao usados no Refinamento, mas como geralmente nao eh usado, passo null, mas caso for passado, carrego os profiles corresponentes
            if (carrierProf.voigtStrains != null)
            {
                for (int i = 0; i < carrierProf.voigtStrains.Count; i++)
                {
                    carrierProfPeak.voigtStrains ??= [];
                    carrierProfPeak.voigtStrains.Add(carrierProf.voigtStrains[i]);
                }
            }

            if (carrierProf.psVoigts != null)
            {
                for (int i = 0; i < carrierProf.psVoigts.Count; i++)
                {
                    if (carrierProf.psVoigts[i].Level != ProfileLevel.Lorentzian_Calculated &&
                        carrierProf.psVoigts[i].Level != ProfileLevel.Intermediate_SSL &&
                        carrierProf.psVoigts[i].Level != ProfileLevel.Intermediate_SYL_ISL)
                    { 
                        carrierProfPeak.psVoigts ??= [];
                        carrierProfPeak.psVoigts.Add(carrierProf.psVoigts[i]);
                    }
                }
            }

            if (carrierProf.voigts != null)
            { 
                for (int i = 0; i < carrierProf.voigts.Count; i++)
                {
                    if (carrierProf.voigts[i].Level != ProfileLevel.Lorentzian_Calculated &&
                        carrierProf.voigts[i].Level != ProfileLevel.Intermediate_SSL &&
                        carrierProf.voigts[i].Level != ProfileLevel.Intermediate_SYL_ISL)
                    {
                        carrierProfPeak.voigts ??= [];
                        carrierProfPeak.voigts.Add(carrierProf.voigts[i]);
                    }
                }
            }

            if (carrierProf.profiles != null)
            { 
                for (int i = 0; i < carrierProf.profiles.Count; i++)
                {
                    if (carrierProf.profiles[i].Level != ProfileLevel.Lorentzian_Calculated &&
                        carrierProf.profiles[i].Level != ProfileLevel.Intermediate_SSL &&
                        carrierProf.profiles[i].Level != ProfileLevel.Intermediate_SYL_ISL)
                    {
                        carrierProfPeak.profiles ??= [];
                        carrierProfPeak.profiles.Add(carrierProf.profiles[i]);
                    }
                }
            }

            if (carrierProf.profilesFT != null)
            { 
                for (int i = 0; i < carrierProf.profilesFT.Count; i++)
                {
                    if (carrierProf.profilesFT[i].Level != ProfileLevel.Lorentzian_Calculated &&
                        carrierProf.profilesFT[i].Level != ProfileLevel.Intermediate_SSL &&
                        carrierProf.profilesFT[i].Level != ProfileLevel.Intermediate_SYL_ISL)
                    {
                        carrierProfPeak.profilesFT ??= [];
                        carrierProfPeak.profilesFT.Add(carrierProf.profilesFT[i]);
                    }
                }
            }
        }
        #endregion
    }
}
