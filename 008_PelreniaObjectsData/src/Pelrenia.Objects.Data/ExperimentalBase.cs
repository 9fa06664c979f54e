/*
 * Models one experimental powder pattern. It reads instrument children (capillary, shift and
 * absorption corrections, filter) and lists of profiles, phases, radiations, user scattering
 * factors and white radiations, checks that the chosen geometry is consistent, and pushes every
 * setting into the shared carrierExp object. PreCalculate runs the per-pass pipeline in a fixed
 * order: sync the radiation carriers, build the convolution grid in SetXSL, load atomic scattering
 * data, precalculate the phases in parallel, then derive the sample μ·Teo from the phases.
 * CalculateYc sums background and phase intensities into yc and the residual. For derivatives,
 * PrepareSparseDerivative snapshots background and per-phase intensities so a derivative pass
 * recomputes only the phases a variable reaches, and single-owner scale and composition keys get
 * closed-form derivatives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using BaseLibrary.DependencyInjection;
using BaseLibrary.Math;
using BaseLibrary.Text;
using Pelrenia;
using Pelrenia.Basic;
using Pelrenia.Crystallography;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.Atoms;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.Profiles;
using Pelrenia.Objects.Diffraction;
using Pelrenia.Objects.Functions;
using Pelrenia.Objects.Crystallography;

namespace Pelrenia.Objects.Data
{
    /// <summary>
    /// Children slots 1 to 6 hold the single instrument objects and list slots 2 to 6 hold the
    /// repeated ones. The property arrays below are parallel, so an index into Properties names the
    /// same entry in _propertyNames and _propertiesType: for example 7 is IncidentAngle, 8
    /// SpecimenThickness and 15 SpecimenThicknessMuAbs.
    /// </summary>
    public class ExperimentalBase : DataXYE
    {
        #region Properties
        /// <summary>
        /// Nine static flags shared by every instance; the base class reads them through the
        /// Dependences override.
        /// </summary>
        private static readonly bool[] _dependences = new bool[] 
        { 
            false, false, false, false, false, false, true, true, true
        };

        protected override bool[] Dependences => _dependences;

        /// <summary>
        /// One type per entry of _propertyNames, in the same order. Inserting into one array
        /// without the other shifts every later property to the wrong type.
        /// </summary>
        protected static Pelrenia.Enumerators.PropertyType[] _propertiesType = new PropertyType[] 
        {
            PropertyType.Enumerator, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal,
            PropertyType.Decimal, PropertyType.Boolean, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal,
            PropertyType.Boolean, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Integer,
            PropertyType.Decimal, PropertyType.Decimal
        };

        protected override Pelrenia.Enumerators.PropertyType[] PropertiesType => _propertiesType;

        /// <summary>
        /// The position in this array is the index used throughout the class, e.g. Properties[14]
        /// is FFTResolution and Properties[16] is Monochromator.
        /// </summary>
        protected static string[] _propertyNames = new string[]
        {
            "WeightPoint", "Zero", "Displacement", "MonochromatorTwoTheta", "Polarization",
            "Cutoff", "VariableSlit", "IncidentAngle", "SpecimenThickness", "AbsorptionFunction",
            "UseAnomalousScattering", "ProfileXMax", "ConvolutionXMax", "ConvolutionSMax", "FFTResolution",
            "SpecimenThicknessMuAbs", "Monochromator"
        };

        protected override string[] PropertyNames => _propertyNames;

        /// <summary>
        /// Lower limits as (property index, limit, flag): FFTResolution at least 1, Polarization
        /// and Cutoff at least 0.
        /// </summary>
        private static ValueTuple<int, object, bool>[] _propertyMin = new ValueTuple<int, object, bool>[] 
        {
            new(14, 1, true), new(4, 0, true), new(5, 0, true)
        };

        protected override ValueTuple<int, object, bool>[] PropertyMin => _propertyMin;

        /// <summary>
        /// Polarization (index 4) is capped at 1, so together with its lower limit it stays within
        /// 0 to 1.
        /// </summary>
        private static ValueTuple<int, object, bool>[] _propertyMax = new ValueTuple<int, object, bool>[] { new(4, 1, true) };

        protected override ValueTuple<int, object, bool>[] PropertyMax => _propertyMax;

        /// <summary>
        /// WeightPoint (index 0) may only take the values listed in WeightPointList.
        /// </summary>
        private static ValueTuple<int, object>[] _propertyPossibilities = new ValueTuple<int, object>[] 
        {
            new(0, WeightPointList)
        };

        protected override ValueTuple<int, object>[] PropertyPossibilities => _propertyPossibilities;

        /// <summary>
        /// Defaults: Polarization 0.0, and FFTResolution ConvResoStandard (5), which
        /// PreCalculateNode copies into ConvResolution.
        /// </summary>
        private static ValueTuple<int, object>[] _propertyDefault = new ValueTuple<int, object>[] { new(4, 0.0), new(14, ConvResoStandard) };

        protected override ValueTuple<int, object>[] PropertyDefault => _propertyDefault;

        /// <summary>
        /// UseAnomalousScattering flag; AllwaysAfterProcess copies it into carrierExp.IsASF.
        /// </summary>
        private bool isASF { get { return Properties[10].ValueBoolean; } }

        /// <summary>
        /// Window nodes read by SetXSL, where a null node counts as not given and changes which
        /// window source is chosen.
        /// </summary>
        private Node nProfileXMax { get { return Properties[11].ValueDecimal; } }
        private Node nConvolutionXMax { get { return Properties[12].ValueDecimal; } }
        private Node nConvolutionSMax { get { return Properties[13].ValueDecimal; } }
        /// <summary>
        /// Copied into ConvResolution by PreCalculateNode on each node pass.
        /// </summary>
        private int nFFTResolution { get { return Properties[14].ValueInteger; } }

        /// <summary>
        /// The typed accessors below use slots 1 to 6, and ProcessChildren fills each of them at
        /// most once per pass.
        /// </summary>
        protected override int TotalChildren => 7;

        /// <summary>
        /// Each setter writes straight into Children, so assigning null (as Reset does) empties the
        /// slot.
        /// </summary>
        protected Capillary capillary { get { return Children[1] as Capillary; } set { Children[1] = value; } }
        protected ShiftPolynomialTan shiftPolynomialTan { get { return Children[2] as ShiftPolynomialTan; } set { Children[2] = value; } }
        protected SurfaceRoughness surfaceRoughness { get { return Children[3] as SurfaceRoughness; } set { Children[3] = value; } }
        protected SpillOver spillOver { get { return Children[4] as SpillOver; } set { Children[4] = value; } }
        protected ShiftFlatSpecimen shiftFlatSpecimen { get { return Children[5] as ShiftFlatSpecimen; } set { Children[5] = value; } }
        protected Filter filter { get { return Children[6] as Filter; } set { Children[6] = value; } }

        /// <summary>
        /// Returns the instrument geometry values: the capillary radius, the incident
        /// angle and the specimen thickness. Components without a value are null.
        /// </summary>
        public (double? CapillaryDiameter, double? IncidentAngle, double? SpecimenThickness) GetInstrumentGeometry()
        {
            // The first element holds the capillary's Radius value as it stands. It is NaN when
            // the capillary exists without a Radius node, and null only when there is no
            // capillary.
            double? CapillaryDiameter = capillary != null
                ? capillary.Radius?.GetValue() ?? double.NaN
                : null;
            // A null property yields null here rather than a default value, so callers can tell
            // "not written" from zero.
            double? IncidentAngle = !Properties[7].IsNull
                ? Properties[7].ValueDecimal.GetValue()
                : null;
            double? SpecimenThickness = !Properties[8].IsNull
                ? Properties[8].ValueDecimal.GetValue()
                : null;

            return (CapillaryDiameter, IncidentAngle, SpecimenThickness);
        }

        /// <summary>
        /// List slots 2 to 6 are profiles, phases, radiations, scattering factors and white
        /// radiations; AssignChildrenList fills them.
        /// </summary>
        protected override int TotalChildrenList => 7;

        /// <summary>
        /// Never null for callers: returns an empty array while no PHASE has been parsed.
        /// </summary>
        public IReadOnlyList<Phase> Phases => phases ?? (IReadOnlyList<Phase>)Array.Empty<Phase>();

        /// <summary>
        /// These lists survive re-parsing. ProcessChildren updates entries in place by position,
        /// and AssignChildrenList trims entries the new pass no longer has.
        /// </summary>
        protected List<ProfileBase> profiles;
        protected List<Phase> phases;
        protected List<Radiation> radiations;
        protected List<ScatteringFactor> ASFUser;
        protected List<WhiteRadiation> whiteRadiations;
        #endregion

        #region Variables
        /// <summary>
        /// Weighted sample μ·Teo from CalculeSampleMuTeo. ToComputerCurrent pushes it into
        /// carrierExp, and Reset sets it back to 0.
        /// </summary>
        private double muTeoSample;
        /// <summary>
        /// Recomputed at the start of each PreCalculate from the profiles and phases.
        /// </summary>
        private bool needSampleMuTeoTransparency;
        /// <summary>
        /// Derivative dependency map and its two lookups. AllwaysAfterProcess nulls all three so
        /// that BuildComponentMapIfNeeded rebuilds them after every parse.
        /// </summary>
        private DerivativeComponentMap componentMap;
        private Dictionary<int, int> scaleVarToPhase;
        private Dictionary<int, int> compositionVarToPhase;
        /// <summary>
        /// Snapshots at the base point for sparse derivatives: ybBase is indexed
        /// [experiment][point], ycPhaseBase is indexed [phase][experiment][point].
        /// </summary>
        private double[][] ybBase;
        private double[][][] ycPhaseBase;
        /// <summary>
        /// sparseSnapshotReady is set only at the end of a complete PrepareSparseDerivative.
        /// sparseActive and the two fields after it are set per variable by
        /// SetSparseDerivativeContext.
        /// </summary>
        private bool sparseSnapshotReady;
        private bool sparseActive;
        private bool[] sparseAffectedPhases;
        private bool sparseAffectsBackground;
        /// <summary>
        /// Global Uiso/Uanis transform requests and the input lines that made them. They are
        /// cleared at each pass start and forwarded to every phase in PosProcess.
        /// </summary>
        private bool _transformAllUisoToUanisRequested;
        private int _transformAllUisoToUanisLine;
        private bool _transformAllUanisToUisoRequested;
        private int _transformAllUanisToUisoLine;
        // Backing constructor dependencies: atom-level services.
        private readonly IAtomServices atomServices;
        // Filter transmission model, created when a filter is present.
        private IFilterTransmission filterTransmission;

        /// <summary>
        /// Public backing field of ConvResolution. Writing it directly skips the change tracking in
        /// the setter, so convResolutionLast is not updated.
        /// </summary>
        public int _convResolution;
        private int convResolutionLast;

        protected bool isExperimentalCurrent;

        /// <summary>
        /// Default for FFTResolution, used through _propertyDefault.
        /// </summary>
        protected const int ConvResoStandard = 5;

        /// <summary>
        /// Multiplier on the FFT point count in SetXSL; a larger value gives as many or more FT
        /// points.
        /// </summary>
        public int ConvResolution
        {
            get
            {
                // Simulations always use 30 and ignore FFTResolution.
                if (pools.IsSimulation)
                    return 30;

                return _convResolution;
            }

            set
            {
                // Setting an equal value does nothing, so convResolutionLast keeps the value from
                // before the last real change.
                if (_convResolution == value)
                    return;

                convResolutionLast = _convResolution;
                _convResolution = value;
            }
        }

        /// <summary>
        /// Compares the value from before the last real change with the current one. For example,
        /// setting 5 and then 7 makes this true.
        /// </summary>
        public bool IsXSLRecalcule
        {
            get
            {
                return !(convResolutionLast == _convResolution);
            }
        }

        /// <summary>
        /// The grid must be rebuilt when the resolution changed or the data grid changed
        /// (XYEChanged). The setter discards writes, so the value is always derived from those two.
        /// </summary>
        protected override bool recalculeXSL
        {
            get
            {
                return IsXSLRecalcule || XYEChanged;
            }
            set
            {
            }
        }
        #endregion
        #region Process object
        /// <summary>
        /// Window values of the last grid SetXSL built. NaN forces the next build, and SetXSL
        /// resets dConvolutionXMaxLast to NaN when it rejects a window.
        /// </summary>
        private double dConvolutionXMaxLast = double.NaN;
        private double dConvolutionSMaxLast = double.NaN;

        /// <summary>
        /// The atom services come from the argument, else from the container; with neither, the
        /// constructor throws. On a cancelled parse it returns after the bond-valence table is set,
        /// so the folder and the profile reference stay unset.
        /// </summary>
        protected ExperimentalBase(ObjectFields fields, IAtomServices atomServices = null) : base(fields)
        {
            this.atomServices = atomServices
                ?? Locator.ConstantContainer.Resolve<IAtomServices>()
                ?? throw new ArgumentNullException(nameof(atomServices));

            carrierExp.SetPools(pools);
            // The bond-valence table is read from the configured file when a path exists;
            // otherwise the user table is used.
            carrierExp.AtomData.SetBondValence(pools.BondValenceTablePath != null
                ? BondValenceTable.FromFile(pools.BondValenceTablePath)
                : BondValenceTable.ForUser());

            if (fields.pools.IsCancel)
                return;

            this.atomServices.SetPelreniaFolder(pools.PelreniaFolder);

            carrierExp.SetProfilesRef(profiles);
        }

        /// <summary>
        /// Returns true when the field was consumed. Each single child counts its occurrences: the
        /// first one creates or updates the object in its slot, so objects are reused across
        /// parses, and repeats are reported but still consumed. List children match by position:
        /// the second PHASE of a pass updates phases[1] if it exists, otherwise it is appended.
        /// </summary>
        protected override bool ProcessChildren(ObjectFields field)
        {
            // Names the base class handles take priority over the ones below.
            if (base.ProcessChildren(field))
                return true;

            // Class names are compared case-insensitively by upper-casing them.
            switch (field.ObjectClass.ToUpperInvariant())
            {
                case "CAPILLARY":
                    CountChildren[1]++;
                    if (CountChildren[1] == 1)
                    {
                        if (capillary == null)
                            capillary = new Capillary(field);
                        else
                            capillary.Update(field);
                    }
                    else
                        pools.ErrorsWrite(field.Line, 1160, field.ObjectClass, "");
                    return true;
                case "SHIFTPOLYNOMIALTAN":
                    CountChildren[2]++;
                    if (CountChildren[2] == 1)
                    {
                        if (shiftPolynomialTan == null)
                            shiftPolynomialTan = new ShiftPolynomialTan(field);
                        else
                            shiftPolynomialTan.Update(field);
                    }
                    else
                        pools.ErrorsWrite(field.Line, 1160, field.ObjectClass, "");
                    return true;
                case "SURFACEROUGHNESS":
                    CountChildren[3]++;
                    if (CountChildren[3] == 1)
                    {
                        if (surfaceRoughness == null)
                            surfaceRoughness = new SurfaceRoughness(field);
                        else
                            surfaceRoughness.Update(field);
                    }
                    else
                        pools.ErrorsWrite(field.Line, 1160, field.ObjectClass, "");
                    return true;
                case "SPILLOVER":
                    CountChildren[4]++;
                    if (CountChildren[4] == 1)
                    {
                        if (spillOver == null)
                            spillOver = new SpillOver(field);
                        else
                            spillOver.Update(field);
                    }
                    else
                        pools.ErrorsWrite(field.Line, 1160, field.ObjectClass, "");
                    return true;
                case "SHIFTFLATSPECIMEN":
                    CountChildren[5]++;
                    if (CountChildren[5] == 1)
                    {
                        if (shiftFlatSpecimen == null)
                            shiftFlatSpecimen = new ShiftFlatSpecimen(field);
                        else
                            shiftFlatSpecimen.Update(field);
                    }
                    else
                        pools.ErrorsWrite(field.Line, 1160, field.ObjectClass, "");
                    return true;
                case "FILTER":
                    CountChildren[6]++;
                    if (CountChildren[6] == 1)
                    {
                        if (filter == null)
                            filter = new Filter(field);
                        else
                            filter.Update(field);
                    }
                    else
                        pools.ErrorsWrite(field.Line, 1160, field.ObjectClass, "");
                    return true;
                case "PHASE":
                    // CountChildrenList[3] is the 1-based ordinal of this PHASE in the pass, so
                    // phases[ordinal - 1] is its slot.
                    CountChildrenList[3]++;
                    phases ??= new List<Phase>();
                    if (phases.Count < CountChildrenList[3])
                        phases.Add(new Phase(field));
                    else
                        phases[CountChildrenList[3] - 1].Update(field);
                    return true;
                case "RADIATION":
                    CountChildrenList[4]++;
                    radiations ??= new List<Radiation>();
                    if (radiations.Count < CountChildrenList[4])
                        radiations.Add(new Radiation(field));
                    else
                        radiations[CountChildrenList[4] - 1].Update(field);
                    return true;
                case "SCATTERINGFACTOR":
                    CountChildrenList[5]++;
                    ASFUser ??= new List<ScatteringFactor>();
                    if (ASFUser.Count < CountChildrenList[5])
                        ASFUser.Add(new ScatteringFactor(field));
                    else
                        ASFUser[CountChildrenList[5] - 1].Update(field);
                    return true;
                case "WHITERADIATION":
                    CountChildrenList[6]++;
                    whiteRadiations ??= new List<WhiteRadiation>();
                    if (whiteRadiations.Count < CountChildrenList[6])
                        whiteRadiations.Add(new WhiteRadiation(field));
                    else
                        whiteRadiations[CountChildrenList[6] - 1].Update(field);
                    return true;
                case "TRANSFORMUISOTOUANIS":
                    // Only records the request and its line. PosProcess applies it once all phases
                    // are parsed, and ResetCountChildren clears it at the next pass.
                    _transformAllUisoToUanisRequested = true;
                    _transformAllUisoToUanisLine = field.Line;
                    return true;
                case "TRANSFORMUANISTOUISO":
                    _transformAllUanisToUisoRequested = true;
                    _transformAllUanisToUisoLine = field.Line;
                    return true;
                default:
                    // Anything else goes to the profile parser, which may grow profiles and
                    // CountChildrenList[2]. Returning false leaves the field to the caller.
                    ProfileLevel level = default;
                    if (ProcessProfileMethods.ProfileConstruct(field, ref profiles, ref CountChildrenList[2], ref level))
                        return true;
                    return false;
            }
        }

        /// <summary>
        /// Runs after parsing. Entries beyond this pass's counts belong to objects no longer in the
        /// input and are removed; for example, 3 phases before and 2 now drops phases[2]. The lists
        /// are then copied as ObjectBase lists for the base class, and a null list stays null.
        /// </summary>
        protected override void AssignChildrenList()
        {
            base.AssignChildrenList();

            if (profiles?.Count > CountChildrenList[2])
                profiles?.RemoveRange(CountChildrenList[2], profiles.Count - CountChildrenList[2]);
            if (phases?.Count > CountChildrenList[3])
                phases?.RemoveRange(CountChildrenList[3], phases.Count - CountChildrenList[3]);
            if (radiations?.Count > CountChildrenList[4])
                radiations?.RemoveRange(CountChildrenList[4], radiations.Count - CountChildrenList[4]);
            if (ASFUser?.Count > CountChildrenList[5])
                ASFUser?.RemoveRange(CountChildrenList[5], ASFUser.Count - CountChildrenList[5]);
            if (whiteRadiations?.Count > CountChildrenList[6])
                whiteRadiations?.RemoveRange(CountChildrenList[6], whiteRadiations.Count - CountChildrenList[6]);

            ChildrensList[2] = profiles?.Cast<ObjectBase>().ToList();
            ChildrensList[3] = phases?.Cast<ObjectBase>().ToList();
            ChildrensList[4] = radiations?.Cast<ObjectBase>().ToList();
            ChildrensList[5] = ASFUser?.Cast<ObjectBase>().ToList();
            ChildrensList[6] = whiteRadiations?.Cast<ObjectBase>().ToList();
        }

        protected override void ResetCountChildren()
        {
            // Each pass starts with no transform request, so a request is active only if its
            // object appears again in this pass.
            base.ResetCountChildren();

            // Pass-scoped Transform state: begin false so a Phase no longer present clears.
            if (_transformAllUisoToUanisRequested)
                _transformAllUisoToUanisRequested = false;
            if (_transformAllUanisToUisoRequested)
                _transformAllUanisToUisoRequested = false;
        }

        protected override void RelocateOwnLines(IReadOnlyDictionary<int, ObjectFields> map)
        {
            // Maps both stored request lines through the relocation map under their object names.
            _transformAllUisoToUanisLine = ObjectBase.RelocatedLine(map, _transformAllUisoToUanisLine, "TransformUisoToUanis");
            _transformAllUanisToUisoLine = ObjectBase.RelocatedLine(map, _transformAllUanisToUisoLine, "TransformUanisToUiso");
        }

        protected override void PosProcess()
        {
            // Runs after base post-processing, when every phase of the pass exists. Each phase
            // receives the request together with the line where it was written, and both requests
            // are forwarded if both were written.
            base.PosProcess();

            // Propagate global Transform requests to all children Phases after processing.
            if (_transformAllUisoToUanisRequested)
                for (int i = 0; i < phases?.Count; i++)
                    phases[i].RequestTransformAllUisoToUanis(_transformAllUisoToUanisLine);
            if (_transformAllUanisToUisoRequested)
                for (int i = 0; i < phases?.Count; i++)
                    phases[i].RequestTransformAllUanisToUiso(_transformAllUanisToUisoLine);
        }

        /// <summary>
        /// Collects clamp rewrites from every child Phase for anisotropic displacement
        /// values that lie outside the given bounds.
        /// </summary>
        public void CollectUanisPhysicalClampRewrites(List<ValueTuple<int, string>> edits, UanisIdentifierRegistry identifierRegistry = null, double lowerBound = 0.0005, double upperBound = 0.075)
        {
            // Each phase appends to the shared edits list in phase order, using the given registry
            // and bounds.
            for (int i = 0; i < phases?.Count; i++)
                phases[i].CollectUanisPhysicalClampRewrites(edits, identifierRegistry, lowerBound, upperBound);
        }

        /// <summary>
        /// Collects the rigid member rewrites of every child Phase.
        /// </summary>
        public void CollectRigidMemberRewrites(List<RigidMemberRewrite> rewrites, Func<int, int, double?> editedNumber = null)
        {
            // Phases append to the same list in order, and editedNumber is passed through to each
            // of them.
            for (int i = 0; i < phases?.Count; i++)
                phases[i].CollectRigidMemberRewrites(rewrites, editedNumber);
        }

        protected override void VerifyCountChildren()
        {
            // Each check writes an error and continues, so one pass can report several conflicts.
            // Properties checked: 2 Displacement, 3 MonochromatorTwoTheta, 6 VariableSlit, 7
            // IncidentAngle, 8 SpecimenThickness, 12 ConvolutionXMax, 13 ConvolutionSMax, 15
            // SpecimenThicknessMuAbs, 16 Monochromator.
            base.VerifyCountChildren();

            // A capillary conflicts with the reflection-geometry values. Displacement counts as
            // written whenever it is not at its default.
            if (CountChildren[1] > 0)
            {
                if (!Properties[7].IsNull || !Properties[8].IsNull || !Properties[15].IsNull)
                    pools.ErrorsWrite(Line, 1142, ObjectClass, $"Capillary object can't be written simultaneously with IncidentAngle, SpecimenThickness or SpecimenThicknessMuAbs. They are diffractometer with different geometries");
                if (!Properties[2].IsDefault)
                    pools.ErrorsWrite(Line, 1142, ObjectClass, $"Capillary object can't be written simultaneously with displacement. They are diffractometer with different geometries");
            }

            // surfaceRoughness only applies to symmetric reflection geometry.
            if (CountChildren[3] > 0 && (CountChildren[1] > 0 || !Properties[7].IsNull))
                pools.ErrorsWrite(Line, 1142, ObjectClass,
                    "SurfaceRoughness object can only be used in symmetric reflection geometry: it can't be written "
                    + "simultaneously with Capillary (transmission) or IncidentAngle (asymmetric reflection)");

            // spillOver only applies to symmetric reflection geometry with a fixed divergence slit.
            if (CountChildren[4] > 0)
            {
                if (CountChildren[1] > 0)
                    pools.ErrorsWrite(Line, 1142, ObjectClass,
                        "SpillOver object can only be used in symmetric reflection geometry: it can't be written "
                        + "simultaneously with Capillary (transmission)");
                if (!Properties[7].IsNull)
                    pools.ErrorsWrite(Line, 1142, ObjectClass,
                        "SpillOver object can't be written simultaneously with IncidentAngle: with a fixed "
                        + "incidence angle the illuminated length does not depend on 2θ, and the correction "
                        + "would be a constant that the scale already absorbs");
                // VariableSlit fixes the illuminated length instead of letting the beam overflow.
                if (Properties[6].ValueBoolean)
                    pools.ErrorsWrite(Line, 1142, ObjectClass,
                        "SpillOver object can't be written simultaneously with VariableSlit True: an automatic "
                        + "divergence slit keeps the illuminated length constant, so there is no angle-dependent "
                        + "beam overflow");

                // Only the trapezoidal model has the edge parameter.
                if (spillOver is { HasEdge: true, Model: not EnumeratorProperty.Trapezoidal })
                    pools.ErrorsWrite(Line, 1142, ObjectClass,
                        "SpillOver with the edge parameter (3 parameters) can only be written with "
                        + "SpillOverType Trapezoidal");
            }

            // shiftFlatSpecimen belongs to symmetric reflection geometry with a fixed divergence slit.
            if (CountChildren[5] > 0)
            {
                if (CountChildren[1] > 0)
                    pools.ErrorsWrite(Line, 1142, ObjectClass,
                        "ShiftFlatSpecimen object can only be used in symmetric reflection geometry: it can't be written "
                        + "simultaneously with Capillary (transmission)");
                if (!Properties[7].IsNull)
                    pools.ErrorsWrite(Line, 1142, ObjectClass,
                        "ShiftFlatSpecimen object can't be written simultaneously with IncidentAngle: the flat "
                        + "specimen shift is the one of the symmetric reflection geometry");
                if (Properties[6].ValueBoolean)
                    pools.ErrorsWrite(Line, 1142, ObjectClass,
                        "ShiftFlatSpecimen object can't be written simultaneously with VariableSlit True: the shift "
                        + "is the one of a fixed divergence slit");
                // Profiles that already shift the peak by their shape would count the shift twice.
                if (FirstPositionShiftingProfile() is string profileName)
                    pools.ErrorsWrite(Line, 1142, ObjectClass,
                        $"ShiftFlatSpecimen object can't be written simultaneously with the {profileName} profile "
                        + "in the same Experimental: the profile already shifts the peak by its shape, and the "
                        + "shift would be counted twice");
            }

            // Thickness is given either as an effective thickness or as the μ·T product, never
            // both. When SpecimenThickness is present, AllwaysAfterProcess uses it.
            if (!Properties[8].IsNull && !Properties[15].IsNull)
                pools.ErrorsWrite(Line, 1142, ObjectClass, $"SpecimenThickness and SpecimenThicknessMuAbs can not be written simultaneously. " +
                    $"SpecimenThickness is the effective thickness (μ·T = MuTeo·Teff); SpecimenThicknessMuAbs is the μ·T product directly");

            if (!Properties[3].IsNull && !Properties[16].IsNull)
                pools.ErrorsWrite(Line, 1142, ObjectClass, $"Monochromator and MonochromatorTwoTheta can not be written simultaneously. Monochromator is the cosine of the monochromator 2θ angle; MonochromatorTwoTheta is the 2θ angle itself (in degrees)");

            // ConvolutionXMax counts as written when it is not at its default, and ConvolutionSMax
            // when it is not null. If both reach SetXSL, ConvolutionSMax takes precedence.
            if (!Properties[12].IsDefault && !Properties[13].IsNull)
                pools.ErrorsWrite(Line, 1142, ObjectClass, $"ConvolutionXMax and ConvolutionSMax can not be written simultaneously");

            // Pairwise scan of user scattering factors: each entry is compared with every later
            // one, and the later entry of each matching pair is queued. The first entry for an
            // atomic number is never reported. With three entries for the same number, the third
            // is queued twice and so reported twice.
            Queue<ScatteringFactor> ASFClassUser = null;
            for (int si = 0; si < ASFUser?.Count; si++)
            {
                for (int sj = si + 1; sj < ASFUser.Count; sj++)
                {
                    if (ASFUser[si].AtomicNumber == ASFUser[sj].AtomicNumber)
                    {
                        ASFClassUser ??= new Queue<ScatteringFactor>();

                        ASFClassUser.Enqueue(ASFUser[sj]);
                    }
                }
            }

            // Each message points at the duplicate's own line, not at this object's line.
            while (ASFClassUser?.Count > 0)
            {
                ScatteringFactor asf = ASFClassUser.Dequeue();
                pools.ErrorsWrite(asf.Line, 1160, asf.ObjectClass, $"AnomalousScattering object for a specific atom must only be written once");
            }
        }

        private string FirstPositionShiftingProfile()
        {
            // Searches the experimental profiles first, then each radiation's profiles in order,
            // and returns the first matching class name or null.
            if (ProfileNameShiftingTheOverallPosition(profiles) is string inExperimental)
                return inExperimental;

            for (int ir = 0; ir < radiations?.Count; ir++)
                if (ProfileNameShiftingTheOverallPosition(radiations[ir].Profiles) is string inRadiation)
                    return inRadiation;

            return null;
        }

        protected override void AllwaysAfterProcess()
        {
            // Called after every parse. It clears the derivative maps because the tree may have
            // changed, then pushes each property and instrument child into carrierExp. The base
            // call comes last, and a cancellation at either check skips it.
            if (pools.IsCancel)
                return;

            componentMap = null;
            scaleVarToPhase = null;
            compositionVarToPhase = null;

            // Simulations get their own defaults for Cutoff (0) and ProfileXMax (20).
            if (this is Simulation) { Properties[5].SetDefault(0); Properties[11].SetDefault(20); }

            carrierExp.SetZero(Properties[1].ValueDecimal);
            carrierExp.SetShiftTanCoef(shiftPolynomialTan?.GetCoefficents());
            carrierExp.SetDisplacement(Properties[2].ValueDecimal);
            carrierExp.SetTwoThetaMono(Properties[3].ValueDecimal);
            carrierExp.SetMonochromator(Properties[16].ValueDecimal);
            carrierExp.SetPK(Properties[4].ValueDecimal);
            carrierExp.SetCutOff(Properties[5].ValueDecimal);
            carrierExp.SetProfileXMax(Properties[11].ValueDecimal);
            carrierExp.SetVDS(Properties[6].ValueBoolean);
            carrierExp.SetProfilesRef(profiles);
            carrierExp.SetAlpha(Properties[7].ValueDecimal);

            // SpecimenThickness takes precedence: it is sent as MuT with the effective flag set,
            // which makes PreCalculate compute the sample μ·Teo. Otherwise SpecimenThicknessMuAbs,
            // possibly null, is sent as MuT with the flag cleared.
            if(!Properties[8].IsNull)
            { 
                carrierExp.SetMuT(Properties[8].ValueDecimal);
                carrierExp.SetSpecimenThicknessEffective(true);
            }
            else
            { 
                carrierExp.SetMuT(Properties[15].ValueDecimal);
                carrierExp.SetSpecimenThicknessEffective(false);
            }
            
            carrierExp.SetAbsFunction(Properties[9].ValueDecimal);

            if (carrierExp.IsASF != this.isASF)
                carrierExp.IsASF = this.isASF;

            // Capillary settings are pushed only when a capillary exists; Reset is what clears
            // them.
            if (capillary != null)
            {
                carrierExp.SetMuR(capillary.Mu);
                carrierExp.SetIsCapillaryIntensity(capillary.IsIntensityCorrect);
                carrierExp.SetIsCapillaryShift(capillary.IsShiftCorrect);
                carrierExp.SetDispL(capillary.DispL);
                carrierExp.SetDispV(capillary.DispV);
            }

            // Surface-roughness specimen absorption correction (symmetric reflection only).
            carrierExp.SetSurfaceRoughness(surfaceRoughness?.P, surfaceRoughness?.Q, surfaceRoughness?.Model ?? EnumeratorProperty.Lefebvre);

            // SpillOver geometric (sample-size) correction (symmetric reflection only).
            carrierExp.SetSpillOver(spillOver?.LSample, spillOver?.Divergence, spillOver?.Edge, spillOver?.Model ?? EnumeratorProperty.Gaussian);

            // Flat-specimen goniometer shift.
            carrierExp.SetFlatSpecimen(shiftFlatSpecimen?.AlphaDiv, shiftFlatSpecimen?.LSample);

            if (pools.IsCancel)
                return;

            base.AllwaysAfterProcess();
        }

        protected override void Reset()
        {
            // Drops every child and returns the carrierExp values to empty, so the next parse
            // starts from nothing. The list objects are cleared, not replaced.
            base.Reset();

            capillary = null;
            surfaceRoughness = null;
            carrierExp.SetSurfaceRoughness(null, null,EnumeratorProperty.Lefebvre);
            spillOver = null;
            carrierExp.SetSpillOver(null, null, null, EnumeratorProperty.Gaussian);
            shiftFlatSpecimen = null;
            carrierExp.SetFlatSpecimen(null, null);
            filter = null;
            profiles?.Clear();
            phases?.Clear();
            radiations?.Clear();
            ASFUser?.Clear();
            whiteRadiations?.Clear();

            // The casts select the Node overloads of these setters.
            carrierExp.SetZero((Node)null);
            carrierExp.SetDisplacement((Node)null);
            carrierExp.SetCutOff((Node)null);
            carrierExp.SetProfileXMax((Node)null);
            carrierExp.SetConvolutionSMax(double.NaN);
            carrierExp.SetAlpha((Node)null);

            carrierExp.SetMuT((Node)null);
            carrierExp.SetSpecimenThicknessEffective(false);
            carrierExp.SetMuR(null);
            carrierExp.SetCapillaryRadius(null);
            carrierExp.SetCapillaryRelativeMu(false);
            carrierExp.SetAbsortionCoefficientSample(0.0);
            carrierExp.SetAbsortionCoefficientSampleEsd(0.0);
            carrierExp.SetDispL(null);
            carrierExp.SetDispV(null);

            muTeoSample = 0.0;
            needSampleMuTeoTransparency = false;
        }


        /// <summary>
        /// Fills carrierExp.AtomData.Elements with every atom of every phase, then sets each
        /// element's anomalous scattering factors. They come from the user ScatteringFactor when
        /// one exists for that atomic number, otherwise from atomServices at the radiation energy.
        /// It needs at least one radiation carrier, which ToComputerCurrent has set up earlier in
        /// PreCalculate.
        /// </summary>
        private void CalculeAtomicInfos()
        {
            Dictionary<int, AtomInfo> atomics = carrierExp.AtomData.Elements;

            if (this.carrierExp.carrierRad == null || this.carrierExp.carrierRad.Count == 0)
            {
                pools.ErrorsWrite(Line, 1143, ObjectClass, "A radiation object must be assigned to utilize diffraction by atoms");
                return;
            }

            // (label, atomic number) pairs gathered from all phases; the labels are cleaned below.
            Queue<ValueTuple<string, short>> chemistry = new();

            if (phases != null)
                foreach (Phase phase in phases)
                {
                    Queue<ValueTuple<string, short>> formLists = phase.GetAtoms();

                    if (formLists == null)
                        continue;

                    while (formLists.Count > 0)
                    {
                        ValueTuple<string, short> auxForm = formLists.Dequeue();

                        string form = auxForm.Item1;
                        short dec = auxForm.Item2;

                        if (form == null || form.Length == 0)
                            continue;

                        // Entries with atomic number 0 are skipped.
                        if (dec == 0)
                            continue;

                        // Strips trailing digits and signs: "Fe3+" becomes "Fe" and "O2-" becomes
                        // "O". A label made only of such characters ends up empty and is skipped
                        // below.
                        while (form.Length > 0 && (char.IsDigit(form.Last()) || form.Last() == '+' || form.Last() == '-'))
                            form = form.Remove(form.Length - 1);

                        // Removes every occurrence of "ISO" in the label, not only a trailing one.
                        if (form.Contains("ISO"))
                            form = form.Replace("ISO", string.Empty);
                        if (form.Length == 0)
                            continue;

                        chemistry.Enqueue(new ValueTuple<string, short>(form, dec));
                    }
                }

            if (chemistry.Count == 0)
                return;

            while (chemistry.Count > 0)
            {
                ValueTuple<string, short> auxChem = chemistry.Dequeue();

                string form = auxChem.Item1;
                short number = auxChem.Item2;

                // TryAdd keeps the first label seen for an atomic number and leaves elements from
                // earlier passes untouched.
                atomics.TryAdd(number, new AtomInfo((int)number, form));
            }

            // Energy in eV (the unit the message below reports), derived from Radiation[0] of the
            // first radiation carrier only; every atom uses this same energy.
            double energy = 12398.419840550368 / carrierExp.carrierRad[0].Radiation[0];

            // Only energies above 30000 produce a message. Zero and infinite energies pass
            // silently, and all three cases skip every atom in the loop below.
            if (energy == 0 || double.IsPositiveInfinity(energy) || energy > 30000.0)
                if (energy > 30000.0)
                    pools.TerminalWrite(TerminalLevel + 1, $"There Energy of radiation ({energy.ToString("F0", CultureInfo.InvariantCulture)}eV) is lagger than maximum data in database (30000eV).");

            foreach (KeyValuePair<int, AtomInfo> pair in atomics)
            {
                if (energy == 0 || double.IsPositiveInfinity(energy) || energy > 30000.0)
                    continue;

                List<ASFExpInfo> expData = pair.Value.ASFExpData;

                // Atoms without an ASFExpData list are left unchanged.
                if (expData != null)
                {
                    // Search Atom in user list of ASF
                    int index = 0;
                    // Linear search for a user ScatteringFactor with this atomic number. The index
                    // ends at the count when there is none, and with a null ASFUser the comparison
                    // is false, so the database branch runs.
                    while (index < ASFUser?.Count)
                    {
                        if (pair.Key == ASFUser[index].AtomicNumber)
                            break;
                        index++;
                    }

                    if (index < ASFUser?.Count)   // Atom in user list of ASF
                    {
                        // User values override the database: nF1 and nF2 become the element's Fns
                        // nodes and are evaluated now. The previous evaluated pair is saved in
                        // FnsOld before being overwritten.
                        if (atomics[(int)ASFUser[index].AtomicNumber].Fns.X != ASFUser[index].nF1)
                            atomics[(int)ASFUser[index].AtomicNumber].Fns.X = ASFUser[index].nF1;
                        if (atomics[(int)ASFUser[index].AtomicNumber].Fns.Y != ASFUser[index].nF2)
                            atomics[(int)ASFUser[index].AtomicNumber].Fns.Y = ASFUser[index].nF2;

                        PointNode FnI = atomics[(int)ASFUser[index].AtomicNumber].Fns;

                        if (FnI.xy == null)
                            FnI.xy = new Point();

                        if (FnI.X != null)
                        {
                            double ExF1 = pools.EvaluateNode(FnI.X, carrierExp.carrierCalc);

                            if (atomics[(int)ASFUser[index].AtomicNumber].FnsOld.X != FnI.xy.X)
                                atomics[(int)ASFUser[index].AtomicNumber].FnsOld.X = FnI.xy.X;
                            if (ExF1 != FnI.xy.X)
                                FnI.xy.X = ExF1;
                        }

                        if (FnI.Y != null)
                        {
                            double ExF2 = pools.EvaluateNode(FnI.Y, carrierExp.carrierCalc);

                            if (atomics[(int)ASFUser[index].AtomicNumber].FnsOld.Y != FnI.xy.Y)
                                atomics[(int)ASFUser[index].AtomicNumber].FnsOld.Y = FnI.xy.Y;
                            if (ExF2 != FnI.xy.Y)
                                FnI.xy.Y = ExF2;
                        }
                    }
                    else
                    {
                        // Cached data that does not bracket the energy is discarded before the
                        // service is asked again. For example, data spanning 5000 to 20000 eV is
                        // cleared for a 25000 eV radiation.
                        if (expData.Count > 0 && (expData[0].E > energy || expData.Last().E < energy))
                            expData.Clear();

                        // A failure is reported with its message and the next call still runs. A
                        // failed result with an empty message stays silent.
                        BaseLibrary.GOSResult result = atomServices.SetAtomScattering(atomics[pair.Key], energy);

                        if (!result.Success && !string.IsNullOrWhiteSpace(result.Message))
                        {
                            pools.TerminalWrite(TerminalLevel + 1, result.Message);
                            if (pools.IsOnlyCalculeSimulation)
                                Console.Write(" - Don't have ASF in Henkel database");
                        }

                        result = atomServices.SetAbsorption(atomics[pair.Key], energy);

                        if (!result.Success && !string.IsNullOrWhiteSpace(result.Message))
                        {
                            pools.TerminalWrite(TerminalLevel + 1, result.Message);
                            if (pools.IsOnlyCalculeSimulation)
                                Console.Write(" - Don't have ASF in Henkel database");
                        }

                        // The weight comes from the table entry at atomicNumber - 1, so atomic
                        // number 1 reads entry 0.
                        atomics[pair.Key].SetWeight((double)AtomicWeight.AtomicInfos[atomics[pair.Key].AtomicNumber - 1].Weigth);

                    }


                }
            }
        }

        public override void PreCalculateNode()
        {
            base.PreCalculateNode();

            // Copies FFTResolution into ConvResolution after base node evaluation. Through the
            // setter, this marks the grid for rebuild when the value changed.
            ConvResolution = nFFTResolution;
        }

        public override void PreCalculate()
        {
            // Order matters here: radiation carriers must exist (ToComputerCurrent) before the
            // base pass and SetXSL, the grid must exist before the profiles, and atomic data must
            // exist before the phases. Each stage is followed by a cancellation check so a
            // cancelled run leaves early.
            if (pools.IsCancel)
                return;

            carrierExp.SetPools(pools);
            needSampleMuTeoTransparency = NeedSampleMuTeoForTransparency();

            if (!pools.IsOptimize && pools.TerminalDetail)
                ti = PelreniaStatic.SW.Elapsed;

            long beginGlobals = pools.Profiler.Begin();

            // The transmission model is created the first time a filter appears and kept
            // afterwards.
            if (filter != null && filterTransmission == null)
                filterTransmission = new FilterTransmission(atomServices);

            for (int i = 0; i < radiations?.Count; i++)
            {
                // Radiations receive the filter model only when a filter exists; a null filter
                // passes null for both.
                radiations[i].SetFilter(filter, filter == null ? null : filterTransmission);
                radiations[i].PreCalcule(carrierExp.carrierCalc);
            }

            for (int i = 0; i < whiteRadiations?.Count; i++)
                whiteRadiations[i].PreCalcule(carrierExp.carrierCalc);

            if (pools.IsCancel)
                return;

            // First sync of the radiation carriers into carrierExp, so that base.PreCalculate sees
            // the current radiations.
            ToComputerCurrent();

            if (pools.IsCancel)
                return;

            base.PreCalculate();

            if (pools.IsCancel)
                return;

            if (surfaceRoughness != null)
            {
                surfaceRoughness.PreCalcule(carrierExp.carrierCalc);
                if (pools.IsCancel)
                    return;
            }

            capillary?.PreCalcule(carrierExp.carrierCalc, null);

            if (spillOver != null)
            {
                spillOver.PreCalcule(carrierExp.carrierCalc, null);
                if (pools.IsCancel)
                    return;
            }

            if (shiftFlatSpecimen != null)
            {
                shiftFlatSpecimen.PreCalcule(carrierExp.carrierCalc);
                if (pools.IsCancel)
                    return;
            }

            if (filter != null)
            {
                filter.PreCalcule(carrierExp.carrierCalc);
                if (pools.IsCancel)
                    return;

                // stepintensity needs a K edge for the filter element. Without one the error is
                // written and PreCalculate stops here, before the grid and the phases.
                if (filter.StepIntensity != null && !double.IsNaN(filter.Density))
                {
                    AbsorptionEdge? kEdge = atomServices.GetKEdge(filter.Element);
                    if (!kEdge.HasValue)
                    {
                        pools.ErrorsWrite(filter.Line, 2230, filter.ObjectClass, string.Format(CultureInfo.InvariantCulture, "Filter element {0} has no K absorption edge in the absorption table, so it cannot have stepintensity", filter.Element));
                        return;
                    }
                }
            }

            // Rebuilds the convolution grid when needed. If the profile window is narrower than
            // the data step, it sets profileWindowBelowDataStep and nothing after this runs.
            SetXSL();

            if (pools.IsCancel || profileWindowBelowDataStep)
                return;

            if (!pools.IsOptimize && pools.TerminalDetail)
                pools.TerminalWrite(TerminalLevel + 1, $"{GetType().Name}: Calculando radiação [{(PelreniaStatic.SW.Elapsed - ti).TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)}ms]");

            if (pools.IsCancel)
                return;

            // Profiles are precalculated after SetXSL so they see the current grid.
            for (int i = 0; i < profiles?.Count; i++)
                profiles[i].PreCalcule(carrierExp.carrierCalc, null);

            // Syncs carrierExp again after profile precalculation, then checks the radiation
            // intensity flags.
            ToComputerCurrent();
            verifyCondictions();

            if (pools.IsCancel)
                return;

            long beginAtomicInfos = pools.Profiler.Begin();
            CalculeAtomicInfos();
            pools.Profiler.EndAtomicInfos(beginAtomicInfos);
            pools.Profiler.EndPreCalcGlobals(beginGlobals);

            if (!pools.IsOptimize && pools.TerminalDetail)
                ti = PelreniaStatic.SW.Elapsed;

            long beginPhases = pools.Profiler.Begin();
            // Keeps the μ·Teo this pass's phases will use, so the check below can tell whether the
            // phases need a second run.
            double muTeoSampleLast = muTeoSample;
            DecideShapeFold();
            PreCalculePhases();
            pools.Profiler.EndPreCalcPhases(beginPhases);

            if (!pools.IsOptimize && pools.TerminalDetail)
                pools.TerminalWrite(TerminalLevel + 1, $"{GetType().Name}: Cálculo de todas as fases [{(PelreniaStatic.SW.Elapsed - ti).TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)}ms]");

            // The sample μ·Teo is needed for a relative-μ capillary, for an effective specimen
            // thickness, or for a transparency profile or phase.
            if (capillary != null && capillary.IsRelativeMu
                || carrierExp.nMuT != null && carrierExp.IsSpecimenThicknessEffective
                || needSampleMuTeoTransparency)
            {
                // Computed after the phases, so on the first pass they ran with μ·Teo 0. They are
                // rerun only when μ·Teo turns positive for the first time: a previous value of 0
                // and a new value of 12 rerun them, while a later pass with a previous value of 12
                // keeps phases computed with that older value.
                muTeoSample = CalculeSampleMuTeo();

                if (pools.IsCancel)
                    return;

                // Pushes the new μ·Teo into carrierExp; ToComputerCurrent passes muTeoSample under
                // the same three conditions.
                ToComputerCurrent();

                // Transparency needs a positive μ·Teo. Outside optimization, each profile and
                // phase that depends on it reports that none is available.
                if (needSampleMuTeoTransparency && !pools.IsOptimize && (double.IsNaN(muTeoSample) || muTeoSample <= 0.0))
                    RaiseTransparencyMuTeoUnavailableErrors();

                // The phases were calculated without a sample μ·Teo: recalculate them with it.
                if (muTeoSample > 0.0 && muTeoSampleLast <= 0.0)
                    PreCalculePhases();
            }
        }

        private void DecideShapeFold()
        {
            // Decides per pass whether the phases fold their shape data. The inputs are the mode,
            // a run-wide engaged state, whether the instrument is refinable, and the summed
            // per-phase memory estimates. Node-only, limit-collection and corrected-esd passes
            // return here and keep the previous decision.
            if (pools.OnlyCalculeNode || pools.IsCollectingFunctionLimits || pools.IsCorrectedEsdPass)
                return;

            ShapeFoldMode mode = pools.ShapeFoldMode;

            // Never mode clears all per-pass fold state in carrierExp and stops here.
            if (mode == ShapeFoldMode.Never)
            {
                // Off clears the whole per-pass fold state.
                carrierExp.ShapeFoldThisPass = false;
                carrierExp.InstrumentShapeRefinable = false;
                carrierExp.ShapeFoldPhaseLimitBytes = 0L;
                carrierExp.ShapeFoldMachineShare = MachineMemorySnapshot.Empty;
                return;
            }

            // A refinable instrument node makes the retained shape unsafe for the whole fit.
            bool instrumentRefinable = HasRefinableInstrument();
            // Published to the carrier in every pass that is not Never, before the policy decides.
            carrierExp.InstrumentShapeRefinable = instrumentRefinable;

            ShapeFoldRunState state = pools.ShapeFold;
            long limit = pools.ShapeFoldLimitBytes;
            // The byte limit is split evenly across the phases by integer division with a floor of
            // 1: 1000 bytes over 3 phases gives 333 each, and 2 bytes over 3 phases gives 1. No
            // limit or no phases gives 0.
            int phaseCount = phases?.Count ?? 0;

            // The per-phase caps divide the whole limit among the phases.
            carrierExp.ShapeFoldPhaseLimitBytes = limit > 0 && phaseCount > 0
                ? System.Math.Max(1L, limit / phaseCount)
                : 0L;

            long estimate = 0L;
            for (int i = 0; i < phaseCount; i++)
                estimate += phases[i].ShapeEstimateBytes;
            // Machine memory is read only in Auto mode, while folding is not yet engaged and the
            // instrument is fixed; otherwise an empty snapshot is used.
            MachineMemorySnapshot machine = mode == ShapeFoldMode.Auto && !state.Engaged && !instrumentRefinable
                ? pools.MachineMemoryReader.Read()
                : MachineMemorySnapshot.Empty;

            ShapeFoldInputs inputs = new(
                mode,
                state.Engaged,
                instrumentRefinable,
                estimate,
                0L,
                machine);
            ShapeFoldDecision decision = ShapeFoldPolicy.Decide(inputs);

            // Only the FixedLimit and MachineMemory reasons engage the run-wide state that later
            // passes read. Other engaged decisions fold this pass alone.
            if (decision.Engaged && decision.Reason is
                ShapeFoldReason.FixedLimit or ShapeFoldReason.MachineMemory)
                state.Engage(decision.Reason);

            carrierExp.ShapeFoldThisPass = decision.Engaged;
            // A pass that does not fold gives each phase its share of machine memory; a folding
            // pass gives none.
            carrierExp.ShapeFoldMachineShare = decision.Engaged ? MachineMemorySnapshot.Empty : machine.ShareOf(phaseCount);
            state.BeginPass(decision.Engaged, machine, estimate);
        }

        /// <summary>
        /// True when any instrument profile, radiation profile or radiation has a
        /// refinable node.
        /// </summary>
        private bool HasRefinableInstrument()
        {
            // Checks the profiles held by carrierExp, then the profiles of each radiation carrier,
            // then the radiation objects. The first refinable node found ends the search, and null
            // entries count as not refinable.
            for (int i = 0; i < carrierExp.Profiles?.Count; i++)
                if (carrierExp.Profiles[i]?.HasRefinableNode() ?? false)
                    return true;
            for (int i = 0; i < carrierExp.carrierRad?.Count; i++)
                for (int j = 0; j < carrierExp.carrierRad[i].Profiles?.Count; j++)
                    if (carrierExp.carrierRad[i].Profiles[j]?.HasRefinableNode() ?? false)
                        return true;
            for (int i = 0; i < radiations?.Count; i++)
                if (radiations[i]?.HasRefinableNode() ?? false)
                    return true;
            return false;
        }

        private void PreCalculePhases()
        {
            if (phases == null || phases.Count == 0)
                return;

            // Runs each phase's PreCalcule in parallel with the engine's options. Each item enters
            // a stage barrier scope for its index, and finally always ends the loop, even after
            // cancellation.
            StageLoop loop = pools.BeginStageLoop(CalculationStage.Phase);

            try
            {
                // Outside a sparse pass every phase runs. In a sparse pass the unaffected phases
                // are skipped here, and CalculateYc adds their snapshot instead.
                Parallel.For(0, phases.Count, EngineParallel.Options(pools), (i, state) =>
                {
                    using StageBarrier.ItemScope item = StageBarrier.Enter(loop, i);

                    // In a sparse derivative pass only the affected phases are recalculated.
                    if (!sparseActive || sparseAffectedPhases == null || sparseAffectedPhases[i])
                        phases[i].PreCalcule(carrierExp);

                    // Stops new iterations when optimisation is cancelled, or when a global cancel
                    // is set while CancelParallel has not been signalled.
                    if (pools.isCancelOptimiation || (pools.IsCancelGlobal && !pools.CancelParallel.IsCancellationRequested))
                        state.Stop();
                });
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the phase pass quietly; the finally block still ends the stage
                // loop.
                return;
            }
            finally
            {
                pools.EndStageLoop(loop);
            }
        }
        
        /// <summary>
        /// True when any profile or phase needs the sample μ·Teo; null entries are skipped.
        /// </summary>
        private bool NeedSampleMuTeoForTransparency()
        {
            for (int i = 0; i < profiles?.Count; i++)
                if (profiles[i] != null && profiles[i].NeedSampleMuTeo)
                    return true;

            for (int i = 0; i < phases?.Count; i++)
                if (phases[i] != null && phases[i].NeedSampleMuTeo())
                    return true;

            return false;
        }

        /// <summary>
        /// Called only outside optimization, when μ·Teo is NaN or not positive. Each profile and
        /// phase that asked for it reports its own error.
        /// </summary>
        private void RaiseTransparencyMuTeoUnavailableErrors()
        {
            for (int i = 0; i < profiles?.Count; i++)
                if (profiles[i] != null && profiles[i].NeedSampleMuTeo)
                    profiles[i].RaiseSampleMuTeoUnavailableError();

            for (int i = 0; i < phases?.Count; i++)
                phases[i]?.RaiseSampleMuTeoUnavailableErrors();
        }

        private double CalculeSampleMuTeo()
        {
            // Weighted mean of phase μ·Teo values, with weights from GetMuTeoWeight; phases with a
            // NaN or non-positive μ·Teo or weight are left out. For example, μ·Teo 10 with weight
            // 1 and 30 with weight 3 give (10 + 90) / 4 = 25. Returns 0 when no phase qualifies or
            // on cancellation.
            if (phases == null || phases.Count == 0)
                return 0.0;

            double weighted = 0.0;
            double sum = 0.0;

            for (int i = 0; i < phases.Count; i++)
            {
                if (pools.IsCancel)
                    return 0.0;

                double muTeo = phases[i].CalculeMuTeo();

                if (double.IsNaN(muTeo) || muTeo <= 0.0)
                    continue;

                double scale = phases[i].GetMuTeoWeight();

                if (double.IsNaN(scale) || scale <= 0.0)
                    continue;

                weighted += scale * muTeo;
                sum += scale;
            }

            if (sum <= 0.0)
                return 0.0;

            return weighted / sum;
        }

        private double CalculeSampleMuTeoEsd()
        {
            // Propagates the phase esds through the same weighted mean with the weights held
            // fixed: σ = sqrt(Σ (wᵢ/Σw)² σᵢ²). Weights 1 and 3 with esds 2 and 4 give
            // sqrt(0.0625·4 + 0.5625·16) = sqrt(9.25) ≈ 3.04. A qualifying phase whose esd is not
            // positive still counts in Σw.
            if (phases == null || phases.Count == 0)
                return 0.0;

            double[] scales = new double[phases.Count];
            double[] esds = new double[phases.Count];
            double sum = 0.0;

            for (int i = 0; i < phases.Count; i++)
            {
                if (pools.IsCancel)
                    return 0.0;

                double muTeo = phases[i].CalculeMuTeo();

                if (double.IsNaN(muTeo) || muTeo <= 0.0)
                    continue;

                double scale = phases[i].GetMuTeoWeight();

                if (double.IsNaN(scale) || scale <= 0.0)
                    continue;

                scales[i] = scale;
                esds[i] = phases[i].CalculeMuTeoEsd(carrierExp);
                sum += scale;
            }

            if (sum <= 0.0)
                return 0.0;

            double variance = 0.0;

            for (int i = 0; i < phases.Count; i++)
            {
                if (scales[i] <= 0.0 || double.IsNaN(esds[i]) || esds[i] <= 0.0)
                    continue;

                double weight = scales[i] / sum;
                variance += weight * weight * esds[i] * esds[i];
            }

            return System.Math.Sqrt(variance);
        }

        protected void UpdateSampleMuTeoForResults()
        {
            // Refreshes the sample μ·Teo for result output. Its esd is computed only for the
            // capillary and effective-thickness cases, and is 0 when only transparency needs the
            // value.
            bool needSampleMuTeoForTables = (capillary != null && capillary.IsRelativeMu)
                || (carrierExp.nMuT != null && carrierExp.IsSpecimenThicknessEffective);

            if (needSampleMuTeoForTables || NeedSampleMuTeoForTransparency())
            {
                muTeoSample = CalculeSampleMuTeo();
                carrierExp.SetAbsortionCoefficientSample(muTeoSample);
                carrierExp.SetAbsortionCoefficientSampleEsd(needSampleMuTeoForTables ? CalculeSampleMuTeoEsd() : 0.0);
            }
            else
                carrierExp.SetAbsortionCoefficientSampleEsd(0.0);
        }

        /// <summary>
        /// Builds the dependency map from the finished tree (once per node life cycle).
        /// Each phase's ingredients are the variables of its own subtree; Cell
        /// children are excluded.
        /// </summary>
        private void BuildComponentMapIfNeeded()
        {
            int phaseCount = phases?.Count ?? 0;
            // The map is reused while the phase count is unchanged. AllwaysAfterProcess nulls it
            // after each parse, which forces a rebuild.
            if (componentMap != null && componentMap.PhaseCount == phaseCount)
                return;

            List<IReadOnlyCollection<int>> ingredients = new(phaseCount);
            HashSet<int> phaseSpecific = new();

            for (int i = 0; i < phaseCount; i++)
            {
                // Variables reachable from each phase, gathered with IsCell as the filter;
                // phaseSpecific is their union.
                List<int> ingredientsOfPhase = phases[i].GetAllVariablesDependent(IsCell);
                ingredients.Add(ingredientsOfPhase);
                foreach (int key in ingredientsOfPhase)
                    phaseSpecific.Add(key);
            }

            HashSet<int> backgroundTouched = new();
            for (int i = 0; i < backgrounds?.Count; i++)
                foreach (int key in backgrounds[i].GetAllVariablesDependent())
                    backgroundTouched.Add(key);

            // Instrument variables are this object's variables not already claimed by a phase or a
            // background.
            HashSet<int> instrumentTouched = new(GetAllVariablesDependent(IsCell));
            instrumentTouched.ExceptWith(phaseSpecific);
            instrumentTouched.ExceptWith(backgroundTouched);

            // Direct phase scale variables not shared with the background.
            HashSet<int> scaleVariable = new();
            // scaleKey is overwritten by each TryGetDirectScaleVar call and read only when that
            // call returns true.
            int scaleKey = 0;
            for (int i = 0; i < phaseCount; i++)
                if (phases[i].TryGetDirectScaleVar(ref scaleKey) && !backgroundTouched.Contains(scaleKey))
                    scaleVariable.Add(scaleKey);

            // When the instrument uses the sample μ·Teo, phase variables reach every phase through
            // it, so they are marked as instrument. With one phase, the mean w·μ/w equals that
            // phase's own μ·Teo whatever the weight, so its direct scale variable is left
            // unmarked. With two or more phases, every phase variable is marked.
            bool muUsesInstrument = (capillary != null && capillary.IsRelativeMu)
                || carrierExp.nMuT != null
                || NeedSampleMuTeoForTransparency();
            if (muUsesInstrument)
            {
                foreach (int key in phaseSpecific)
                    if (phaseCount > 1 || !scaleVariable.Contains(key))
                        instrumentTouched.Add(key);
            }

            componentMap = DerivativeComponentMap.Build(ingredients, backgroundTouched, instrumentTouched);

            // A scale key gets the closed-form path only when neither the background nor the
            // instrument touches it.
            scaleVarToPhase = new Dictionary<int, int>();
            int phaseScaleKey = 0;
            for (int i = 0; i < phaseCount; i++)
                if (phases[i].TryGetDirectScaleVar(ref phaseScaleKey)
                    && !backgroundTouched.Contains(phaseScaleKey)
                    && !instrumentTouched.Contains(phaseScaleKey))
                    scaleVarToPhase[phaseScaleKey] = i;

            // Phase composition keys that are themselves phase-separable. A variable
            // written in several phases stays on the exact generic path.
            compositionVarToPhase = new Dictionary<int, int>();
            HashSet<int> declaredQuantityVariables = null;
            Dictionary<int, int> compositionOwner = new();
            HashSet<int> ambiguousOwners = new();
            for (int i = 0; i < phaseCount; i++)
            {
                // Each phase has up to three composition components; a negative key means that
                // component has no direct variable.
                for (int component = 0; component < 3; component++)
                {
                    int key = phases[i].CompositionDirectVariableKey(component);
                    if (key < 0)
                        continue;

                    // A key already owned by a different phase becomes ambiguous; the same key
                    // appearing twice within one phase does not.
                    if (!compositionOwner.TryAdd(key, i) && compositionOwner[key] != i)
                        ambiguousOwners.Add(key);

                    // Variables under CompositionDistribution objects are collected once, on first
                    // need, and are kept off the composition path.
                    declaredQuantityVariables ??= new HashSet<int>(GetAllVariablesDependent(child =>
                        child is Pelrenia.Objects.Diffraction.CompositionDistribution));
                    if (!backgroundTouched.Contains(key)
                        && !instrumentTouched.Contains(key)
                        && !declaredQuantityVariables.Contains(key))
                        compositionVarToPhase[key] = i;
                }
            }
            // Ambiguous keys are removed after the loop, because the phase that saw a key first
            // may already have mapped it.
            foreach (int key in ambiguousOwners)
                compositionVarToPhase.Remove(key);
        }

        protected override bool TryComputeAnalyticDerivative(int varToDeriv, int indexExperimental, out bool isGoof)
        {
            // Tries the scale closed form, then the composition closed form, then the base
            // derivative; the first one that succeeds supplies isGoof.
            if (TryComputeScaleAnalyticDerivative(varToDeriv, indexExperimental, out isGoof))
                return true;
            if (TryComputeCompositionAnalyticDerivative(varToDeriv, indexExperimental, out isGoof))
                return true;
            return base.TryComputeAnalyticDerivative(varToDeriv, indexExperimental, out isGoof);
        }

        /// <summary>
        /// A phase quantity key is exact only when its own phase owns it and no other
        /// phase or background depends on it.
        /// </summary>
        private bool TryComputeCompositionAnalyticDerivative(int varToDeriv, int indexExperimental, out bool isGoof)
        {
            // isGoof starts true, so every false return leaves it true.
            isGoof = true;
            if (!sparseSnapshotReady || compositionVarToPhase == null
                || componentMap == null || phases == null)
                return false;

            if (!compositionVarToPhase.TryGetValue(varToDeriv, out int phaseIndex) || phaseIndex >= phases.Count)
                return false;
            // A variable that other variables depend on, or that reaches the background, needs the
            // full path.
            if (pools.HasVariablesThatDependOf(varToDeriv) || componentMap.AffectsBackground(varToDeriv))
                return false;

            // The map must mark exactly this phase: for phaseIndex 1 of 3, affected must be
            // [false, true, false].
            bool[] affected = componentMap.GetAffectedPhases(varToDeriv);
            if (affected.Length != phases.Count)
                return false;
            for (int j = 0; j < affected.Length; j++)
                if (affected[j] != (j == phaseIndex))
                    return false;

            // Zero-filled buffer the phase adds its derivative into. isGoof stays true only when
            // every value is zero.
            double[][] result = new double[X.Length][];
            for (int i = 0; i < X.Length; i++)
                result[i] = new double[X[i].Length];
            if (!phases[phaseIndex].TryAddCompositionDerivative(varToDeriv, result))
                return false;

            for (int i = 0; i < result.Length && isGoof; i++)
                foreach (double y in result[i])
                    if (y != 0.0)
                    {
                        isGoof = false;
                        break;
                    }

            // Stored in the variable's DerivY under this experimental object's index.
            pools.VariablesReadNotThreadSafe(varToDeriv).DerivY[indexExperimental] = result;
            return true;
        }

        /// <summary>
        /// Closed-form derivative for a pure phase-weight factor W: yc is linear in W,
        /// so dYc/dW = (the phase's snapshot yc)/W. A zero W cannot divide.
        /// </summary>
        private bool TryComputeScaleAnalyticDerivative(int varToDeriv, int indexExperimental, out bool isGoof)
        {
            isGoof = true;
            // Needs the snapshot from PrepareSparseDerivative, because that phase intensity is
            // what gets divided by the weight.
            if (!sparseSnapshotReady || scaleVarToPhase == null || ycPhaseBase == null)
                return false;
            if (!scaleVarToPhase.TryGetValue(varToDeriv, out int phaseIndex)
                || phaseIndex >= ycPhaseBase.Length)
                return false;

            // The weight is evaluated now and paired with the snapshot from
            // PrepareSparseDerivative. Zero or NaN makes this path give up so the other paths run.
            double wBase = pools.EvaluateNode(pools.VariablesReadNotThreadSafe(varToDeriv));
            if (wBase == 0.0 || double.IsNaN(wBase))
                return false;

            double[][] yBase = ycPhaseBase[phaseIndex];
            double[][] result = new double[X.Length][];
            for (int ie = 0; ie < X.Length; ie++)
            {
                int pointCount = X[ie].Length;
                result[ie] = new double[pointCount];
                double[] source = yBase[ie];
                double[] destination = result[ie];

                for (int ip = 0; ip < pointCount; ip++)
                {
                    // For example, a snapshot value of 10 with W = 2 gives 5 at that point.
                    double dy = source[ip] / wBase;
                    destination[ip] = dy;
                    if (isGoof && dy != 0.0)
                        isGoof = false;
                }
            }

            pools.VariablesReadNotThreadSafe(varToDeriv).DerivY[indexExperimental] = result;
            return true;
        }

        public override void PrepareSparseDerivative(bool dualSide)
        {
            // Called before derivatives, and does its work only for dual-side passes. The flags
            // are cleared first, so any early return leaves the sparse and closed-form paths off.
            // It recalculates the whole model at the current values and stores the background and
            // per-phase intensities as the base. The ready flag is set only after every phase
            // snapshot succeeds.
            sparseSnapshotReady = false;
            sparseActive = false;

            if (!dualSide || phases == null || phases.Count == 0 || pools.IsCancel)
                return;

            long begin = pools.Profiler.Begin();

            // The map is built first, then the full node and model calculation, so the snapshots
            // below match the current base point.
            BuildComponentMapIfNeeded();

            PreCalculateNode();
            if (pools.IsCancel)
                return;
            PreCalculate();
            if (pools.IsCancel)
                return;

            // The snapshot buffers are retained and resized only when the grid changes.
            EnsureSnapshotBuffers();

            // Background snapshot.
            ClearJagged(ybBase);
            // Backgrounds are added into the cleared buffer, exactly as a normal pass adds them
            // into yb.
            for (int i = 0; i < backgrounds?.Count; i++)
                backgrounds[i].CalculeYc(ybBase, carrierExp.carrierCalc, null);

            // Per-phase snapshots, with the composition snapshot of each phase.
            for (int i = 0; i < phases.Count; i++)
            {
                ClearJagged(ycPhaseBase[i]);
                phases[i].CalculeYc(ycPhaseBase[i], carrierExp);
                if (pools.IsCancel)
                    return;
                // Each phase's composition snapshot is taken right after its own yc, with the same
                // carrier state.
                phases[i].CaptureCompositionSnapshot(carrierExp);
            }

            pools.Profiler.EndSnapshot(begin);
            sparseSnapshotReady = true;
        }

        protected override void SetSparseDerivativeContext(int varToDeriv, bool isDualSide)
        {
            // Per variable. Skipping is enabled only when the snapshot is ready and the
            // affected-phase array matches both the phase count and the snapshot count; otherwise
            // every phase and the background are recomputed.
            sparseActive = false;
            if (!isDualSide || !sparseSnapshotReady || componentMap == null
                || phases == null || phases.Count == 0)
                return;

            bool[] affected = componentMap.GetAffectedPhases(varToDeriv);
            if (affected.Length != phases.Count
                || ycPhaseBase == null || ycPhaseBase.Length != phases.Count)
                return;

            sparseAffectedPhases = affected;
            sparseAffectsBackground = componentMap.AffectsBackground(varToDeriv);
            sparseActive = true;
        }

        protected override void ClearSparseDerivativeContext()
        {
            // Turns sparse mode off after a variable so the next calculation runs every phase.
            sparseActive = false;
        }

        private void EnsureSnapshotBuffers()
        {
            // Sizes ybBase and ycPhaseBase to the current experiment and point counts,
            // reallocating only where a length differs. Reused arrays keep their old values, which
            // is why callers clear them first.
            int experimentCount = X.Length;
            int phaseCount = phases.Count;

            if (ybBase == null || ybBase.Length != experimentCount)
                ybBase = new double[experimentCount][];
            if (ycPhaseBase == null || ycPhaseBase.Length != phaseCount)
                ycPhaseBase = new double[phaseCount][][];

            for (int p = 0; p < phaseCount; p++)
                if (ycPhaseBase[p] == null || ycPhaseBase[p].Length != experimentCount)
                    ycPhaseBase[p] = new double[experimentCount][];

            for (int ie = 0; ie < experimentCount; ie++)
            {
                int pointCount = X[ie].Length;

                if (ybBase[ie] == null || ybBase[ie].Length != pointCount)
                    ybBase[ie] = new double[pointCount];

                for (int p = 0; p < phaseCount; p++)
                    if (ycPhaseBase[p][ie] == null || ycPhaseBase[p][ie].Length != pointCount)
                        ycPhaseBase[p][ie] = new double[pointCount];
            }
        }

        private static void ClearJagged(double[][] a)
        {
            // Zeroes each inner array in place; null rows are skipped.
            for (int i = 0; i < a.Length; i++)
                if (a[i] != null)
                    Array.Clear(a[i]);
        }

        private static void AddInto(double[][] dst, double[][] src)
        {
            // Adds src into dst point by point; both must have the same shape.
            for (int ie = 0; ie < dst.Length; ie++)
            {
                double[] destination = dst[ie];
                double[] source = src[ie];

                for (int ip = 0; ip < destination.Length; ip++)
                    destination[ip] += source[ip];
            }
        }

        public override void CalculateYc(bool isDerivate=false)
        {
            // Normal pass: backgrounds go into yb and phases into yc, then yb is added to yc and
            // re = Y - yc when observed data exists. Derivative pass: everything goes into yDeriv,
            // and in sparse mode each unaffected component adds its snapshot instead of being
            // recalculated.
            if (pools.IsCancel)
                return;

            if (!pools.IsOptimize && pools.TerminalDetail)
                ti = PelreniaStatic.SW.Elapsed;

            if (!isDerivate)
            {
                if (!pools.IsOptimize && pools.TerminalDetail)
                    ti = PelreniaStatic.SW.Elapsed;

                for (int i = 0; i < backgrounds?.Count; i++)
                    backgrounds[i].CalculeYc(yb, carrierExp.carrierCalc, null);
                if (!pools.IsOptimize && pools.TerminalDetail)
                    pools.TerminalWrite(TerminalLevel + 1, $"{GetType().Name}: Cálculando Background [{(PelreniaStatic.SW.Elapsed - ti).TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)}ms]");

                if (pools.IsCancel)
                    return;
                
                if (!pools.IsOptimize && pools.TerminalDetail)
                    ti = PelreniaStatic.SW.Elapsed;

                for (int i = 0; i < phases?.Count; i++)
                {
                    phases[i].CalculeYc(yc, carrierExp);
                    if (pools.IsCancel)
                        return;
                }
                if (!pools.IsOptimize && pools.TerminalDetail)
                    pools.TerminalWrite(TerminalLevel + 1, $"{GetType().Name}: Cálculando phases [{(PelreniaStatic.SW.Elapsed - ti).TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)}ms]");


                if (!pools.IsOptimize && pools.TerminalDetail)
                    ti = PelreniaStatic.SW.Elapsed;

                for (int ie = 0; ie < X.Length; ie++)
                    for (int ip = 0; ip < X[ie].Length; ip++)
                    {
                        // yc holds the total including background after this step, and the
                        // residual is taken from that total.
                        yc[ie][ip] += yb[ie][ip];
                        if (Y != null)
                            re[ie][ip] = Y[ie][ip] - yc[ie][ip];
                    }

                if (!pools.IsOptimize && pools.TerminalDetail)
                    pools.TerminalWrite(TerminalLevel + 1, $"{GetType().Name}: Juntando background e phases [{(PelreniaStatic.SW.Elapsed - ti).TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)}ms]");
                
            }
            else
            {
                // Backgrounds are recomputed unless a sparse variable leaves them untouched, in
                // which case the background snapshot is added.
                if (!sparseActive || sparseAffectsBackground)
                {
                    for (int i = 0; i < backgrounds?.Count; i++)
                        backgrounds[i].CalculeYc(yDeriv, carrierExp.carrierCalc, null);
                }
                else
                {
                    AddInto(yDeriv, ybBase);
                }

                for (int i = 0; i < phases?.Count; i++)
                    if (!sparseActive || sparseAffectedPhases == null || sparseAffectedPhases[i])
                        phases[i].CalculeYc(yDeriv, carrierExp);
                    else
                        AddInto(yDeriv, ycPhaseBase[i]);
            }
        }

        private static bool HasWhiteFilterEdge(List<WhiteSpectrum> spectra)
        {
            // True when any white spectrum has a positive edge; a null list gives false.
            for (int i = 0; i < spectra?.Count; i++)
                if (spectra[i].Edge > 0.0)
                    return true;

            return false;
        }

        protected override void ToComputerCurrent()
        {
            // Syncs carrierExp with this object's children, then recalculates it. Radiation
            // carriers are matched by reference and white spectra are re-registered; the filter
            // step, symmetry, sample geometry, capillary and absorption settings are set before
            // carrierExp.Calcule runs.
            base.ToComputerCurrent();

            // Stale carriers are removed first, then missing ones are added, then ReorderRadiation
            // fixes the final order.
            if (radiations?.Count > 0)
            {
                // Remove carriers that no longer exist
                for (int i = 0; i < carrierExp.carrierRad.Count; i++)
                {
                    bool exists = false;
                    for (int j = 0; j < radiations.Count; j++)
                    {
                        if (ReferenceEquals(carrierExp.carrierRad[i], radiations[j].carrierRad))
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (!exists)
                    {
                        carrierExp.carrierRad.RemoveAt(i);
                        // Steps back so that the element shifted into index i is checked too.
                        i--;
                    }
                }

                // Add missing carriers
                for (int i = 0; i < radiations.Count; i++)
                {
                    bool exists = false;
                    for (int j = 0; j < carrierExp.carrierRad.Count; j++)
                    {
                        if (ReferenceEquals(radiations[i].carrierRad, carrierExp.carrierRad[j]))
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (!exists)
                    {
                        // A new carrier is node-evaluated and precalculated before it is added.
                        radiations[i].PreCalculateNode();
                        radiations[i].PreCalcule(carrierExp.carrierCalc);
                        carrierExp.carrierRad.Add(radiations[i].carrierRad);
                    }
                }

                carrierExp.ReorderRadiation();
            }
            else
            {
                if (carrierExp.carrierRad.Count != 0)
                    carrierExp.carrierRad.Clear();
            }

            // Spectra are cleared and registered again on each call, so removed white radiations
            // drop out.
            carrierExp.WhiteSpectra?.Clear();

            for (int i = 0; i < whiteRadiations?.Count; i++)
                whiteRadiations[i].RegisterSpectrum(carrierExp);

            // The filter step is evaluated only when there is a filter, a transmission model and
            // no white spectrum with an edge; otherwise FilterStep is null. The model exists only
            // after PreCalculate has seen the filter.
            carrierExp.FilterStep = filter != null && filterTransmission != null && !HasWhiteFilterEdge(carrierExp.WhiteSpectra)
                ? filter.EvaluateStep(carrierExp.carrierCalc, filterTransmission)
                : null;
            carrierExp.SetSteps(steps);
            
            // Symmetric is set when either monochromator value exists; otherwise the symmetry is
            // not touched here.
            if (carrierExp.nTwoThetaMono != null || carrierExp.nMonochromator != null)
                carrierExp.SetSymmetry(DiffractometerSymmetry.Symmetric);

            carrierExp.SetSample(SampleGeomety.StripPowder);

            var relMu = capillary != null && capillary.IsRelativeMu;

            carrierExp.SetCapillaryRelativeMu(relMu);
            carrierExp.SetCapillaryRadius(relMu ? capillary.Radius : null);
            // The absorption coefficient gets muTeoSample under the same conditions as in
            // PreCalculate, else 0. Its esd is zeroed here and filled in by
            // UpdateSampleMuTeoForResults.
            carrierExp.SetAbsortionCoefficientSample(relMu || carrierExp.nMuT != null && carrierExp.IsSpecimenThicknessEffective || needSampleMuTeoTransparency ? muTeoSample : 0.0);
            carrierExp.SetAbsortionCoefficientSampleEsd(0.0);

            carrierExp.Calcule(null);
        }

        protected override void SetXSL()
        {
            if (pools.IsCancel)
                return;

            // The structures are reused until resolution, step or profile window changes;
            // a simulation always recalculates them.
            if (!recalculeXSL && !(this is Simulation) && !profileWindowBelowDataStep)
                return;

            // Accumulators over all experiments: auxTotal counts steps, auxXs sums the spans in X,
            // and totalXS sums the spans in the converted unit.
            double auxTotal = 0.0;
            double auxXs = 0.0;
            double totalXS = 0.0;
            double StartAngleMax = 0.0;
            // Starting at -2^31 makes the first radiation always win. The radiation with the
            // largest Radiation[1] supplies StartAngleMax from its Radiation[0].
            double auxRefAngle = -1 * System.Math.Pow(2, 31);
            for (int i = 0; i < radiations?.Count; i++)
                if (radiations[i].carrierRad.Radiation[1] > auxRefAngle)
                {
                    StartAngleMax = radiations[i].carrierRad.Radiation[0];
                    auxRefAngle = radiations[i].carrierRad.Radiation[1];
                }

            for (int i = 0; i < X.Length; i++)
            {
                auxTotal += X[i].Length - 1;
                auxXs += X[i].Last() - X[i][0];
                totalXS += ProfileMethods.ConvertDeltaX2XS(X[i].Last() - X[i][0], ref StartAngleMax);
            }
            // Points per unit of X: one range 10 wide with 1001 points gives 1000 / 10 = 100.
            double dMedStep = auxTotal / auxXs;
            double dMedSstep = auxTotal / totalXS;

            double dConvolutionXMax = double.NaN;
            double dConvolutionSMax = double.NaN;

            // Window choice: with neither convolution property, ProfileXMax is used when positive,
            // otherwise 4. ConvolutionXMax alone is evaluated directly. ConvolutionSMax wins
            // whenever it is set.
            if (nConvolutionSMax == null && nConvolutionXMax == null)
            {
                double aux = 0.0;

                if (nProfileXMax != null)
                {
                    aux = pools.EvaluateNode(nProfileXMax, carrierExp.carrierCalc);

                    if (!double.IsNaN(aux) && aux > 0)
                        dConvolutionXMax = aux;
                }

                if (double.IsNaN(aux) || aux <= 0)
                    dConvolutionXMax = 4D;
            }
            else if (nConvolutionSMax == null && nConvolutionXMax != null)
                dConvolutionXMax = pools.EvaluateNode(nConvolutionXMax, carrierExp.carrierCalc);
            else if (nConvolutionSMax != null)
                dConvolutionSMax = pools.EvaluateNode(nConvolutionSMax, carrierExp.carrierCalc);

            // The missing half of the pair is derived. SMax = radians(XMax) / StartAngleMax, but
            // only when StartAngleMax is positive; otherwise SMax stays NaN. XMax is converted
            // from SMax when only SMax is usable. When both are unusable, XMax falls back to 4 and
            // SMax is converted from it.
            if (!double.IsNaN(dConvolutionXMax) && dConvolutionXMax != 0)
            {
                if (StartAngleMax > 0)
                    dConvolutionSMax = (dConvolutionXMax.Radians() / StartAngleMax);
            }
            else if (!double.IsNaN(dConvolutionSMax) && dConvolutionSMax != 0)
                dConvolutionXMax = ProfileMethods.ConvertDeltaXS2X(dConvolutionSMax, ref StartAngleMax);
            else
            {
                if (dConvolutionXMax != 4)
                    dConvolutionXMax = 4;

                dConvolutionSMax = ProfileMethods.ConvertDeltaX2XS(dConvolutionXMax, ref StartAngleMax);
                carrierExp.SetConvolutionSMax(dConvolutionSMax);
            }

            // The window must cover at least 2 data points: 50 points per unit with XMax 0.01
            // gives (int)1 and fails, while XMax 4 gives 400. The error names the property that
            // set the window and uses that property's line when it is known.
            if ((int)(dMedStep * 2 * dConvolutionXMax) < 2)
            {
                int number = nConvolutionSMax != null ? 13 : nConvolutionXMax != null ? 12 : 11;
                string strName = number switch { 12 => "ConvolutionXMax", 13 => "ConvolutionSMax", _ => "ProfileXMax" };
                pools.ErrorsWrite(Properties[number].Line != 0 ? Properties[number].Line : this.Line, 2220, ObjectClass, FormattableString.Invariant($"The profile window set by {strName} ({dConvolutionXMax:G6} degrees) is narrower than the data step ({auxXs / auxTotal:G6} degrees). It must be larger than the data step."));
                // This flag stops PreCalculate right after SetXSL, and the NaN forces a rebuild
                // once the window becomes valid.
                profileWindowBelowDataStep = true;
                dConvolutionXMaxLast = double.NaN;
                return;
            }

            profileWindowBelowDataStep = false;

            // An unchanged window with no rebuild request keeps the previous grid.
            if (dConvolutionXMaxLast == dConvolutionXMax && dConvolutionSMaxLast == dConvolutionSMax && !recalculeXSL && !(this is Simulation))
                return;

            carrierExp.SetConvolutionSMax(dConvolutionSMax);
            carrierExp.SetConvolutionSMax(dConvolutionSMax);

            dConvolutionXMaxLast = dConvolutionXMax;
            dConvolutionSMaxLast = dConvolutionSMax;


            // Full span in the converted unit, twice the half-window.
            double dLimitLMax = 2 * dConvolutionSMax;

            // The smallest power of two above L × points per unit × ConvResolution, for products
            // of 1 or more. For example, a product of 300 gives log2 ≈ 8.2, truncated to 8, so
            // FTPoints is 2^9 = 512.
            carrierExp.FTPoints = (int)System.Math.Pow(2, (int)System.Math.Log(dLimitLMax * dMedSstep * ConvResolution, 2) + 1);

            double dSmax = (carrierExp.FTPoints - 1) / dLimitLMax;

            // Mean step in X over all experiments, rounded to 14 decimals.
            double dStep = System.Math.Round(auxXs / auxTotal, 14);

            carrierExp.SetStepCN(dStep);

            // Odd count of kernel points centred on zero. With 100 points per unit and XMax 4 the
            // count is 800, made 801: index 400 holds 0 and the points either side hold ±i·dStep,
            // each rounded to 12 decimals.
            int nIterTard = (int)(dMedStep * 2 * dConvolutionXMax);
            if (nIterTard % 2 == 0)
                nIterTard++;

            carrierExp.XNC = new double[nIterTard];
            for (int i = 1; i <= (nIterTard - 1) / 2; i++)
            {
                carrierExp.XNC[(nIterTard - 1) / 2 + i] = System.Math.Round(i * dStep, 12);
                carrierExp.XNC[(nIterTard - 1) / 2 - i] = System.Math.Round(-i * dStep, 12);
            }

            // Without radiations only the step grid is built; SC and LC keep their previous
            // contents.
            if (radiations == null || radiations.Count == 0)
            {
                carrierExp.UpdateGridIdentity(dConvolutionSMax, dConvolutionXMax, carrierExp.FTPoints, dStep, nIterTard);
                return;
            }

            // Every radiation is precalculated again against the current carrier before the
            // Fourier axes are filled.
            for (int i = 0; i < radiations.Count; i++)
                radiations[i].PreCalcule(carrierExp.carrierCalc);

            auxTotal = 0;
            auxXs = 0;
            // FFT ordering: the first half holds the non-negative offsets and the second half the
            // negative ones. With 8 points, slots 0 to 3 hold k = 0 to 3 and slots 4 to 7 hold k =
            // -4 to -1, scaled by dSmax/8 for LC and by dLimitLMax/8 for SC.
            carrierExp.SC = new double[carrierExp.FTPoints];
            carrierExp.LC = new double[carrierExp.FTPoints];
            for (int i = carrierExp.FTPoints / 2; i < carrierExp.FTPoints; i++)
            {
                carrierExp.LC[i - carrierExp.FTPoints / 2] = dSmax * (i - carrierExp.FTPoints / 2) / carrierExp.FTPoints;
                carrierExp.SC[i - carrierExp.FTPoints / 2] = dLimitLMax * (i - carrierExp.FTPoints / 2) / carrierExp.FTPoints;
            }
            for (int i = 0; i < carrierExp.FTPoints / 2; i++)
            {
                carrierExp.LC[i + carrierExp.FTPoints / 2] = dSmax * (i - carrierExp.FTPoints / 2) / carrierExp.FTPoints;
                carrierExp.SC[i + carrierExp.FTPoints / 2] = dLimitLMax * (i - carrierExp.FTPoints / 2) / carrierExp.FTPoints;
            }

            // The grid parameters are recorded in carrierExp on both the radiation and the
            // no-radiation paths.
            carrierExp.UpdateGridIdentity(dConvolutionSMax, dConvolutionXMax, carrierExp.FTPoints, dStep, nIterTard);

            recalculeXSL = false;
        }

        protected virtual void verifyCondictions()
        {
            // Raises an error only when every radiation has IsIFit set; with a single radiation,
            // IsIFit on that one alone raises it.
            if (radiations?.Count > 0)
            {
                bool FitIntensity = radiations[0].IsIFit;
                for (int i = 1; i < radiations.Count; i++)
                    if (FitIntensity && !radiations[i].IsIFit)
                    {
                        FitIntensity = false;
                        break;
                    }
                if (FitIntensity)
                    pools.ErrorsWrite(Line, 2100, ObjectClass, $"At least one radiation can't be intensity refine");
            }
        }

        static internal string ProfileNameShiftingTheOverallPosition(List<ProfileBase> list)
        {
            // Returns the first profile whose class is EquatorialDivergence or LPSDContinuousScan,
            // ignoring case. Null entries and a null list give null.
            for (int i = 0; i < list?.Count; i++)
            {
                string objectClass = list[i]?.ObjectClass;

                if (objectClass != null
                    && (objectClass.Equals("EquatorialDivergence", StringComparison.OrdinalIgnoreCase)
                        || objectClass.Equals("LPSDContinuousScan", StringComparison.OrdinalIgnoreCase)))
                    return objectClass;
            }

            return null;
        }

        internal static bool IsCell(ObjectBase child)
        {
            // Filter passed to GetAllVariablesDependent when BuildComponentMapIfNeeded collects
            // each phase's variables and the instrument's variables.
            return child is Pelrenia.Objects.Crystallography.Cell;
        }

        #endregion
    }
}
