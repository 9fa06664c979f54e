using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Shared foundation for the double-Voigtian shaped families. Holds the crystallite-shape properties
    /// (Shape / Direction / Width / Tau) and owns the optional shape-descriptor children
    /// SHParameters (Jarvinen HKL-Dependent SH) and LanvonoParameters (Lanvono Crystallite-Size
    /// Distribution), so each shaped family inherits the same object-with-children handling.
    /// </summary>
    public abstract class DoubleVoigtianMStructBase : psVoigtBase, INeedCellInfoPreCalcule
    {
        /// <summary>
        /// 255 marks "not yet set"; it stays until SetLatticeAndLaue supplies real values.
        /// </summary>
        public byte Lattice { get; protected set; } = 255;
        public byte Laue { get; protected set; } = 255;
        public byte AxisChoice { get; protected set; } = 255;

        protected Math.ISphericalHarmonic? sh = null;
        protected const double SubFamilyCosTolerance = 1e-9;

        /// <summary>
        /// With no Shape, or Shape set to none, this reports Sphere even though IsShaped is false,
        /// so checks that depend on a declared shape must also test IsShaped.
        /// </summary>
        protected Enumerators.EnumeratorProperty Shape => Properties is null || Properties.Length == 0 || Properties[0].IsNull || Properties[0].ValueEnumerator == Enumerators.EnumeratorProperty.none
                ? Enumerators.EnumeratorProperty.Sphere : Properties[0].ValueEnumerator;
        /// <summary>
        /// Properties are positional: 0 = Shape, 1 = Direction, 2 = Width, 3 = Tau. Any index that
        /// is missing or null reads as absent.
        /// </summary>
        protected int[]? Direction => Properties is null || Properties.Length <= 1 || Properties[1].IsNull
                ? null : Properties[1].ValueArrayInteger!.GetValue(null, null, null);
        protected Pelrenia.Math.Nodes.Node? nWidth => Properties is null || Properties.Length <= 2 || Properties[2].IsNull
                ? null : Properties[2].ValueDecimal;
        protected Pelrenia.Math.Nodes.Node? nTau => Properties is null || Properties.Length <= 3 || Properties[3].IsNull
                ? null : Properties[3].ValueDecimal;

        /// <summary>Number of children: SHParameters + LanvonoParameters.</summary>
        protected override int TotalChildren => 2;
        /// <summary>Children[0] = the spherical-harmonic parameters object (Jarvinen shape), if assigned.</summary>
        protected SHParameters? shPar { get => Children[0] as SHParameters; private set => Children[0] = value; }
        /// <summary>Children[1] = the Lanvono parameters object (Lanvono shape), if assigned.</summary>
        protected LanvonoParameters? lanvonoPar { get => Children[1] as LanvonoParameters; private set => Children[1] = value; }

        /// <summary>The Tau value, then the optional SHParameters / LanvonoParameters values.</summary>
        public override int CountShapeKeyExtras => 1 + (Children is not null && Children.Length > 0 && Children[0] is SHParameters sd ? sd.ShapeKeyCount : 0)
                                                     + (Children is not null && Children.Length > 1 && Children[1] is LanvonoParameters p ? p.ShapeKeyCount : 0);
        public override bool TryWriteShapeKeyExtras(Span<double> key, ref int k)
        {
            bool ok = true;
            // Tau is always written first, even when it is NaN, so the key length matches
            // CountShapeKeyExtras (1 + SH count + Lanvono count). The order Tau, SH, Lanvono must
            // stay the same in both members.
            key[k++] = dTau;
            // The &= keeps running the later writers after a failure, so k still advances past
            // every slot.
            if (Children is not null && Children.Length > 0 && Children[0] is SHParameters sd) ok &= sd.TryWriteShapeKey(key, ref k);
            if (Children is not null && Children.Length > 1 && Children[1] is LanvonoParameters p) ok &= p.TryWriteShapeKey(key, ref k);
            return ok;
        }

        public override bool NeedLatticeAndLaue { get; protected set; } = false;
        public override bool CanCalculateBefore
        {
            get
            {
                // Any peak-dependent decimal parameter, Width or Tau forces evaluation per
                // reflection instead of once beforehand.
                if (Parameters is not null && Parameters.Any(c => c is Objects.PropertyDecimal && c.ValueDecimal is not null && c.ValueDecimal.IsPeakDependent)) return false;
                if (nWidth is not null && nWidth.IsPeakDependent) return false;
                if (nTau is not null && nTau.IsPeakDependent) return false;
                return true;
            }
        }

        protected double dTau = Double.NaN;

        /// <summary>True when a crystallite shape is declared (a concrete Shape enumerator, not none).
        /// When false, the shape / SH / Lanvono / Direction / Width / Tau checks below are skipped.</summary>
        protected virtual bool IsShaped
        {
            get
            {
                return Properties is not null && Properties.Length > 0 && !Properties[0].IsNull
                     && Properties[0].ValueEnumerator != Enumerators.EnumeratorProperty.none;
            }
        }
        /// <summary>True when the declared shape is one of the ellipsoidal/plate shapes, which share the same
        /// perpendicular-direction machinery.</summary>
        public bool IsAnis {
            get {
                return IsShaped && (Shape == Enumerators.EnumeratorProperty.TriaxialEllipsoid || Shape == Enumerators.EnumeratorProperty.OblateEllipsoid
                        || Shape == Enumerators.EnumeratorProperty.ProlateEllipsoid
                        || Shape == Enumerators.EnumeratorProperty.YoungLamellae || Shape == Enumerators.EnumeratorProperty.CosBiAxialEllipsoid);
            }
        }

        public DoubleVoigtianMStructBase(Objects.ObjectFields fields, Enumerators.ProfileLevel level) : base(fields, level)
        {
        }

        protected override bool ProcessChildren(Objects.ObjectFields field)
        {
            switch (field.ObjectClass.ToUpperInvariant())
            {
                case "SHPARAMETERS":
                    CountChildren[0]++;
                    // The first occurrence creates the child, or updates it if one is already
                    // held. Any further occurrence in the same pass is reported as error 1160 and
                    // leaves the first one in place.
                    if (CountChildren[0] == 1) { if (shPar is null) shPar = new SHParameters(field); else shPar.Update(field); }
                    else ((Math.Nodes.IErrorSink)pools).ErrorsWrite(field.Line, 1160, field.ObjectClass, "");
                    break;
                // Both class names fill the same slot and share one counter, so giving both counts
                // as a duplicate.
                case "POPAPARAMETERS":
                case "LANVONOPARAMETERS":
                    CountChildren[1]++;
                    if (CountChildren[1] == 1) { if (lanvonoPar is null) lanvonoPar = new LanvonoParameters(field); else lanvonoPar.Update(field); }
                    else ((Math.Nodes.IErrorSink)pools).ErrorsWrite(field.Line, 1160, field.ObjectClass, "");
                    break;
                // An unknown class is reported back as not handled here.
                default: return false;
            }
            return true;
        }

        // The Jarvinen shape needs a spherical harmonic and therefore the Lattice / Laue / AxisChoice feed.
        protected override void AfterProcess()
        {
            // A new SH object is built on every pass while the shape is Jarvinen. Switching to
            // another shape drops it and clears the lattice/Laue requirement.
            if (Shape == Enumerators.EnumeratorProperty.Jarvinen)
            {
                sh = new Math.SHJarvinen();
                NeedLatticeAndLaue = true;
            }
            else if (sh is not null)
            {
                sh = null;
                NeedLatticeAndLaue = false;
            }
        }

        protected override void VerifyProcess()
        {
            // Without a declared Shape, Direction/Width/Tau are not allowed.
            if (!IsShaped)
            {
                if (Direction is not null || nWidth is not null || nTau is not null)
                    ((Math.Nodes.IErrorSink)pools).ErrorsWrite(Line, 1142, ObjectClass, $"Direction/Width/Tau require a Shape to be written (crystallite-shape form)");
            }
            // Tau stays allowed for Jarvinen; only Width and Direction are rejected here.
            if (Shape == Enumerators.EnumeratorProperty.Jarvinen)
            {
                if (shPar is null || shPar.CountParameters < 1)
                    ((Math.Nodes.IErrorSink)pools).ErrorsWrite(Line, 1143, ObjectClass, $"SHParameters object must be assigned for the Jarvinen shape");
                if (Direction is not null || nWidth is not null)
                    ((Math.Nodes.IErrorSink)pools).ErrorsWrite(Line, 1142, ObjectClass, $"Width and Direction cannot be assigned for the Jarvinen shape");
            }
            else
            {
                if (shPar is not null)
                    ((Math.Nodes.IErrorSink)pools).ErrorsWrite(Line, 1144, ObjectClass, $"SHParameters object can only be assigned for the Jarvinen shape");
            }

            if (Shape == Enumerators.EnumeratorProperty.Lanvono)
            {
                // The Lanvono shape takes no Direction/Width/Tau.
                if (lanvonoPar is null || lanvonoPar.CountParameters < 1)
                    ((Math.Nodes.IErrorSink)pools).ErrorsWrite(Line, 1143, ObjectClass, $"LanvonoParameters object must be assigned for the Lanvono shape");
                if (Direction is not null || nWidth is not null || nTau is not null)
                    ((Math.Nodes.IErrorSink)pools).ErrorsWrite(Line, 1142, ObjectClass, $"Direction/Width/Tau cannot be assigned for the Lanvono shape");
            }
            else
            {
                if (lanvonoPar is not null)
                    ((Math.Nodes.IErrorSink)pools).ErrorsWrite(Line, 1144, ObjectClass, $"LanvonoParameters object can only be assigned for the Lanvono shape");
            }

            // Width is rejected for every declared shape, including the ones that need Tau.
            if (IsShaped)
            {
                // Width is rejected; the dimensionless aspect Tau drives the shaped forms.
                if (nWidth is not null)
                    ((Math.Nodes.IErrorSink)pools).ErrorsWrite(Line, 1142, ObjectClass, $"Width is not supported; use Tau (dimensionless perpendicular/principal aspect)");

                // This check sits inside IsShaped, so an undeclared shape that only defaults to
                // Sphere is not checked here.
                if (Shape == Enumerators.EnumeratorProperty.Sphere)
                {
                    if (Direction is not null || nTau is not null)
                        ((Math.Nodes.IErrorSink)pools).ErrorsWrite(Line, 1142, ObjectClass, $"Direction/Tau cannot be assigned for the Sphere shape");
                }

                if (Shape == Enumerators.EnumeratorProperty.TriaxialEllipsoid || Shape == Enumerators.EnumeratorProperty.OblateEllipsoid || Shape == Enumerators.EnumeratorProperty.ProlateEllipsoid || Shape == Enumerators.EnumeratorProperty.YoungLamellae || Shape == Enumerators.EnumeratorProperty.CosBiAxialEllipsoid)
                {
                    if (nTau is null)
                        ((Math.Nodes.IErrorSink)pools).ErrorsWrite(Line, 1143, ObjectClass, $"Tau must be assigned for the {Enumerators.EnumeratorPropertyExtensions.Name(Shape)} shape");
                }
            }
        }

        /// <summary>Pre-calculate the dimensionless Tau parameter.</summary>
        public override void PreCalcule(CarrierToCalcule? carrierCalc, CarrierReflection? carrierRef)
        {
            base.PreCalcule(carrierCalc, carrierRef);
            // On cancel or empty parameters, dTau keeps its previous value.
            if (((Math.Nodes.INodeContext)pools).IsCancel || dParameters is null || dParameters.Length == 0)
                return;
            // Tau is NaN when not given; TryWriteShapeKeyExtras still writes that NaN into the
            // key.
            dTau = nTau is not null ? pools.EvaluateNode(nTau, carrierCalc, carrierRef, null) : Double.NaN;
        }

        /// <summary>
        /// The ellipsoidal/plate shapes resolve their convolution family per reflection.
        /// </summary>
        public override bool NeedSubFamilyReflection { get { return IsAnis; } }

        public override IList<ReflectionToSubcomponent> GetSubcomponents(IList<int[]> equivalentReflections, AllCarriers.CarrierPhase carrierPha)
        {
            List<ReflectionToSubcomponent> components = new();
            if (equivalentReflections is null || equivalentReflections.Count == 0)
                return components;

            int[]? direction = Direction;
            // Without a usable direction or metric, all equivalents form one component. Its
            // multiplicity is set directly to twice the equivalent count, and
            // ApplyFriedelMultiplicity is not called on this path.
            if (direction is null || direction.Length != 3 || carrierPha?.G is null || carrierPha.GS is null)
            {
                ReflectionToSubcomponent component = new ReflectionToSubcomponent(equivalentReflections[0]);
                for (int i = 0; i < equivalentReflections.Count; i++)
                    component.EquivalentReflections.Add(equivalentReflections[i]);
                component.SetProfile(this);
                component.SetMult(equivalentReflections.Count * 2);
                components.Add(component);
                return components;
            }
            // Group the equivalent family by the squared cosine to the model direction and, when an
            // azimuth direction is modelled, by the squared azimuth cosine as well; equivalent reflections
            // share a component only when both match.
            int[]? azimuth = AzimuthDirection;
            // groupClasses[f] describes components[f]; both lists grow together, so their indices
            // stay aligned.
            List<(double pp, double bb)> groupClasses = new();
            for (int h = 0; h < equivalentReflections.Count; h++)
            {
                double cos = Math.CrystallographyMethods.CosPhiDirection(direction, equivalentReflections[h], carrierPha.G, carrierPha.GS);
                (double pp, double bb) key = (cos * cos, 0.0);
                if (azimuth is not null && azimuth.Length == 3)
                {
                    double bcos = VoigtianSizeDistributionMath.AzimuthCos(direction, azimuth, equivalentReflections[h], carrierPha.G, carrierPha.GS);
                    // A NaN azimuth cosine counts as 0 and groups with reflections that are
                    // perpendicular in azimuth.
                    key.bb = Double.IsNaN(bcos) ? 0.0 : bcos * bcos;
                }
                int existing = -1;
                for (int f = 0; f < groupClasses.Count; f++)
                {
                    // The tolerance applies to the squared values. The linear scan costs
                    // equivalents × groups comparisons.
                    if (System.Math.Abs(groupClasses[f].pp - key.pp) <= SubFamilyCosTolerance && System.Math.Abs(groupClasses[f].bb - key.bb) <= SubFamilyCosTolerance)
                    {
                        existing = f;
                        break;
                    }
                }
                if (existing >= 0)
                    components[existing].EquivalentReflections.Add(equivalentReflections[h]);
                else
                {
                    // The first reflection of a new class becomes the component's representative.
                    ReflectionToSubcomponent component = new ReflectionToSubcomponent(equivalentReflections[h]);
                    component.EquivalentReflections.Add(equivalentReflections[h]);
                    component.SetProfile(this);
                    groupClasses.Add(key);
                    components.Add(component);
                }
            }
            // See ProfileBase.ApplyFriedelMultiplicity.
            ProfileBase.ApplyFriedelMultiplicity(components);
            return components;
        }

        /// <summary>The azimuth direction used when grouping equivalent reflections; none by default.</summary>
        protected virtual int[]? AzimuthDirection => null;

        /// <summary>
        /// cos(phi) between the reflection normal and the model direction, or NaN when the direction or
        /// the cell data are unavailable.
        /// </summary>
        protected double CosPhiOf(AllCarriers.CarrierPhase carrierPha, CarrierReflection? carrierRef)
        {
            int[]? direction = Direction;
            if (direction is null || direction.Length != 3 || carrierRef?.HKL is null || carrierPha?.G is null || carrierPha.GS is null)
                return Double.NaN;
            return Math.CrystallographyMethods.CosPhiDirection(direction, carrierRef.HKL, carrierPha.G, carrierPha.GS);
        }

        /// <summary>
        /// Evaluate the Jarvinen spherical-harmonic value for one reflection, with the first coefficient
        /// set to the shape's base value. Returns NaN when the SH machinery or its inputs are unavailable.
        /// </summary>
        protected double CalculeSHValue(CarrierToCalcule carrierCalc, AllCarriers.CarrierPhase carrierPha, CarrierReflection? carrierRef, double baseValue)
        {
            if (sh is null || shPar is null || carrierRef?.HKL is null || carrierPha?.G is null || carrierPha.GS is null)
                return Double.NaN;
            // Element 0 is overwritten with baseValue; only the remaining coefficients come from
            // SHParameters.
            double[] parameters = shPar.GetdParameters(carrierCalc, carrierRef);
            if (parameters is null || parameters.Length == 0)
                return Double.NaN;
            parameters[0] = baseValue;
            return sh.CalculeSH(carrierRef.HKL, parameters, 0.0, carrierRef.d, carrierPha.G, carrierPha.GS, carrierPha.AxisChoice);
        }

        public void SetLatticeAndLaue(byte lattice, byte laue, byte axisChoice)
        {
            Lattice = lattice;
            Laue = laue;
            AxisChoice = axisChoice;
        }

        /// <summary>
        /// Apply the crystal-lattice / Laue / axis choice to the spherical harmonic, then check its
        /// parameters. No-op for shapes that use no spherical harmonic (sh is null).
        /// </summary>
        public void PreCalculeWithCellInfo(CarrierToCalcule? carrierCalc, CarrierReflection? carrierRef)
        {
            if (sh is null)
                return;
            // Symmetry must be set before ProcessSHParameters, because the index is built from the
            // Laue group.
            sh.SetSymmetry(this.Laue, this.Lattice, this.AxisChoice);
            ProcessSHParameters();
        }

        /// <summary>
        /// Build the spherical-harmonic index from the Laue group and report an error when the number of
        /// SHParameters does not match it.
        /// </summary>
        private void ProcessSHParameters()
        {
            if (sh is null || shPar is null)
                return;
            BaseLibrary.GOSResult resultIndex = sh.ProcessIndexFromLaue(shPar.CountParameters);
            if (!resultIndex.Success)
            {
                int countAllow = 0, countExist = 0;
                if (resultIndex.Object is not null)
                    (countAllow, countExist) = ((int, int))resultIndex.Object;
                // The message asks for countAllow - 1 parameters; for example, 5 allowed gives
                // "must have 4".
                string message = $"Spherical harmonic for Laue group \"{Math.DiffractionMethods.GetLaueString(this.Laue)}\" of order {countExist} must have {countAllow - 1} parameters";
                ((Math.Nodes.IErrorSink)pools).ErrorsWrite(Line, 1132, ObjectClass, message);
            }
        }
    }
}
