using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibrary.Numbers;

namespace Pelrenia.Results
{
    #nullable disable
    /// <summary>
    /// This class represents the results of a phase at one dataset (experimental)
    /// </summary>
    public class ResultsPhase : ResultsObjectsGeneral, IResults
    {
        #region Fields

        private string _label;

        private string _composition;

        private NumberESD scale, _percentage;

        private int _z;

        #endregion

        #region PublicProperties

        public string Label { get => _label; set => _label = value; }

        public NumberESD Percentage { get => _percentage; set => _percentage = value; }

        public int Z { get => _z; set => _z = value; }

        public NumberESD Scale { get => scale; set => scale = value; }

        public string Composition {  get => _composition; set => _composition = value; }

        /// <summary>
        /// These lists start empty so callers can add at once, unlike the lists of the base class,
        /// which start null.
        /// </summary>
        public List<ResultsObjectsGeneral> ProfilesObjects { get; set; } = new List<ResultsObjectsGeneral>();

        /// <summary>
        /// Wraps the field declared further down. Field initializers run before the constructor, so
        /// the list exists whatever the order of declaration.
        /// </summary>
        public List<ResultsReflection> Reflections { get => reflections; set => reflections = value; }

        /// <summary>
        /// Starts as a new NumberESD rather than unset, unlike Scale, Percentage and PeaksArea.
        /// </summary>
        public NumberESD MassAttenuationCoefficient { get; set; } = new NumberESD();

        public ResultsCell Cell { get; set; }

        public ResultsCompositionDistribution CompositionDistribution { get; set; }

        public NumberESD PeaksArea { get; set; }

        public List<ResultsObjectsGeneral> POrientation { get; set; } = new List<ResultsObjectsGeneral>();

        public List<Results3DData> Data3D { get; set; } = new List<Results3DData>();

        public List<ResultsChartData> DataChart { get; set; } = new List<ResultsChartData>();

        /// <summary>
        /// RBragg and RF start as NaN to mark values not computed, while ReflectionsInRBragg starts
        /// at 0.
        /// </summary>
        public double RBragg { get; set; } = System.Double.NaN;

        public double RF { get; set; } = System.Double.NaN;

        /// <summary>
        /// Number of refined weighted reflections entering the model RBragg denominator
        /// </summary>
        public int ReflectionsInRBragg { get; set; }

        /// <summary>
        /// Free-text notes describing cases in which the model RBragg uses a different
        /// denominator or the refined weighted reflections should be present in the report
        /// </summary>
        public string RBraggNote { get; set; }

        /// <summary>
        /// Free-text notes describing phase site contributions used in the mass attenuation
        /// coefficient calculation
        /// </summary>
        public string SiteContributionsNote { get; set; }

        /// <summary>
        /// Weight fraction of the phase relative to the phases treated as ordinary
        /// components of the 100-sum constrained model
        /// </summary>
        public NumberESD RietveldRelativeAmount { get; set; }

        /// <summary>
        /// True if this phase is marked with the overall intensity scale option 'is'
        /// </summary>
        public bool IsInternalStandard { get; set; }

        /// <summary>
        /// Absolute phase weight percent derived from the overall intensity scale
        /// </summary>
        public double InternalStandardWeightPercent { get; set; } = System.Double.NaN;

        /// <summary>
        /// Crystalline weight percent of the phase in the model using the overall intensity scale
        /// </summary>
        public double InternalStandardCrystallinity { get; set; } = System.Double.NaN;

        private List<ResultsReflection> reflections = new List<ResultsReflection>();

        /// <summary>
        /// Public field with two elements; ResultsExperimental declares one with a single element.
        /// </summary>
        public short[] index = new short[2];

        #endregion

        #region Constructors

        public ResultsPhase() : base()
        {
        }

        /// <summary>
        /// Returns Label, which can be null. Name from the base class is separate and falls back to
        /// ObjectClass.
        /// </summary>
        public override string ToString() => Label;

        #endregion
    }
}
