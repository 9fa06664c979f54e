using BaseLibrary;
using BaseLibrary.Math;
using Pelrenia;
using Pelrenia.Enumerators;
using Pelrenia.Objects;
using Pelrenia.Results;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Basic = Pelrenia.Basic;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Math.Nodes;
using Node = Pelrenia.Math.Nodes.Node;



namespace Pelrenia.Objects.Profiles
{
    using Math = System.Math;

    /// <summary>
    /// Computes the split asymmetry of a peak from one to four parameters. With three or four, the
    /// AngularDependency property selects the angular formula.
    /// </summary>
    public class Split : ObjectBase
    {
        private static readonly bool[] _dependences;
        private static string[][] _parameterIdentifier;
        private static (int, object, bool)[][] _parameterMin;
        private static (int, object, bool)[][] _parameterMax;
        private static (int, bool[])[][] _parameterSpecificDependences;
        private static PropertyType[] _propertyTypes = [PropertyType.Enumerator];

        /// <summary>
        /// This is the level passed with range errors in VerifyInfo.
        /// </summary>
        protected override int TerminalLevel => 4;
        protected override bool[] Dependences { get => _dependences; }
        protected override PropertyType[][] ParametersType { get => _parametersType; }
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        protected override (int, object, bool)[][] ParameterMin { get => _parameterMin; }
        protected override (int, object, bool)[][] ParameterMax { get => _parameterMax; }
        protected override (int, bool[])[][] ParameterDependences { get => _parameterSpecificDependences; }
        protected override PropertyType[] PropertiesType { get => _propertyTypes; }
        protected override string[] PropertyNames { get => _propertyNames; }

        /// <summary>
        /// Default PropertyNames
        /// </summary>
        private static string[] _propertyNames = ["AngularDependency"];

        /// <summary>
        /// Default values
        /// </summary>
        protected override (int, object)[] PropertyDefault { get => _propertyDefault; }
        private static (int, object)[] _propertyDefault = [(0, EnumeratorProperty.SinLike)];

        /// <summary>
        /// Default value dependent of the Angle axis.
        /// </summary>
        private static EnumeratorProperty[] enumAngularDep = [EnumeratorProperty.SinLike, EnumeratorProperty.QuadraticLike, EnumeratorProperty.FPALike];

        /// <summary>
        /// Default possibilities value. Default values are automatically
        /// possibilities values too
        /// </summary>
        protected override (int, object)[] PropertyPossibilities { get => _propertyPossibilities; }
        private static (int, object)[] _propertyPossibilities = [(0, enumAngularDep)];

        /// <summary>
        /// True if 'split' is zero for all XPeak angles. Is usually set
        /// in PreCalcule
        /// </summary>
        public bool IsZero
        {
            get
            {
                // No parameters means no split at all.
                if (Parameters == null || Parameters.Count == 0)
                    return true;

                // Once values are evaluated, the split is zero only if every value is exactly 0.
                if (dParameters != null)
                {
                    for (int i = 0; i < dParameters.Length; i++)
                        if (dParameters[i] != 0) return false;
                    return true;
                }
                // Values not yet evaluated are reported as non-zero, because zero cannot be
                // confirmed.
                return false;
            }
        }
        /// <summary>
        /// True, if the parameters of the split asymmetry of this instance are related to the
        /// xPeak
        /// </summary>
        public bool IsXPeakDependent { get; protected set; }
        /// <summary>
        /// True if the parameters of the split asymmetry depend on h, k and l. Equivalent to <code>IsDependentOfExpPeak</code> for profiles, not so for objects with other hierarchy level
        /// </summary>
        public virtual bool IsHKLDependent { get; protected set; }
        /// <summary>
        /// True, if all parameters values are fixed whatever is in the current peak, if that is the case the value should be calculated once before the peak loop to save computation.
        /// <br>
        /// In words if the split asymmetry is specific of the observed Bragg reflection (the experimentel one, not the calculated, also based in <code>ExpCategory</code>) and independent of the xPeak then IsCalculateBefore = true. If we want just dependent of the <code>ExpCategory</code> we can do this calling the <code>ExpCategory</code>, it's faster.
        /// </br>
        /// </summary>
        public virtual bool IsCalculateBefore { get; protected set; }

        /// <summary>
        /// Array with the parameter values after evaluating the nodes
        /// If the <code>Parameter</code> value is <code>null</code>, 
        /// then <code>_dParameters</code> is <code>null</code> too
        /// </summary>
        private double[] dParameters;
        /// <summary>
        /// There is one row per allowed parameter count, from 1 to 4. Each entry is left at the
        /// enum's default value.
        /// </summary>
        protected PropertyType[][] _parametersType = [new PropertyType[1],
                                   new PropertyType[2],
                                   new PropertyType[3],
                                   new PropertyType[4]];

       



        public Split(ObjectFields fields) : base(fields)
        {
        }
             

        /// <summary>
        /// Methods that perform specific coded actions after the DefaultProcess
        /// </summary>
        protected override void AfterProcess()
        {

            
            bool isXPeakDependent = false, isHKLDependent = false;

            // Verify if parameters are XPeak or HKL-dependent

            if( Parameters != null )
            {
                foreach ( var par in Parameters )
                {
                    // Once both flags are set, the remaining parameters cannot change the result.
                    if( isXPeakDependent && isHKLDependent )
                        break;

                    if(par is PropertyDecimal && par.ValueDecimal != null )
                    {
                        if( par.ValueDecimal.IsXPeakDependent)
                            isXPeakDependent = true;

                        if( par.ValueDecimal.IsHKLDependent)
                            isHKLDependent = true;
                    }
                    else if (par is PropertyArrayDecimal && par.ValueArrayFloat != null && par.ValueArrayFloat.IsXPeakDependent ) 
                    {
                        if( par.ValueArrayFloat.IsXPeakDependent)
                            isXPeakDependent = true;

                        if( par.ValueArrayFloat.IsHKLDependent)
                            isHKLDependent = true;
                    }
                }               
            }
            // Verify properties with array enumerator type (angle-dependent, for example)
            // Makes sense only if isXPeakDependent or isHKLDependet = false => IsCalculatedBefore = false.
            if( Properties != null )
            {
                foreach(var prop in Properties)
                { 
                    if(isXPeakDependent && isHKLDependent)
                        break;

                    if(prop is PropertyDecimal && prop.ValueDecimal != null)
                    {
                        if(prop.ValueDecimal.IsHKLDependent)
                        {
                            if(!isXPeakDependent && prop.ValueDecimal.IsXPeakDependent)
                                isXPeakDependent = true;

                            if(!isHKLDependent && prop.ValueDecimal.IsHKLDependent)
                                isHKLDependent = true;
                        }                       
                    }
                    else if (prop is PropertyArrayDecimal && prop.ValueArrayFloat != null )
                    {
                        if (prop.ValueArrayFloat.IsHKLDependent)
                        {
                            if(!isXPeakDependent && prop.ValueArrayFloat.IsXPeakDependent)
                                isXPeakDependent = true;

                            if(!isHKLDependent && prop.ValueArrayFloat.IsHKLDependent)
                                isHKLDependent = true;
                        }
                    }

                    if(isXPeakDependent && isHKLDependent)
                        break;
                }

            }

            IsXPeakDependent = isXPeakDependent;
            IsHKLDependent = isHKLDependent;
            // Values can be evaluated once per reflection only when no parameter depends on xPeak
            // or hkl.
            IsCalculateBefore = !isXPeakDependent && !isHKLDependent;
            // This error is not checked in CheckPropertiesSpecific because specific properties are only available if 3 or 4
            // object parameters are included
            if(CountProperties[0] != 0 && Parameters.Count != 3 && Parameters.Count != 4)
            {
                pools.ErrorsWrite(Line, 1144, ObjectClass, $"The {PropertyNames[0]} property can only be assigned when there are three or four object parameters");
                return;
            }
        }

        /// <summary>
        /// Method that eválautes the parameters that only depend in the experimental category
        /// </summary>
        public override void PreCalcule( CarrierToCalcule carrierCalc, CarrierReflection carrierRef )
        {
            // The base pass runs first so its work is done before the parameters are evaluated.
            base.PreCalcule( carrierCalc, carrierRef );

            // Nothing is cached unless IsCalculateBefore is set. CalculeAsymmetry then evaluates
            // the parameters on every call.
            if( Parameters == null || !IsCalculateBefore ) return;

            // The buffer is reallocated only when the parameter count changes, so repeated calls
            // reuse it.
            if( dParameters == null || dParameters.Length != Parameters.Count )
                dParameters = new double[ Parameters.Count ];

            for( int i = 0; i < dParameters.Length; i++ )
                dParameters[ i ] = pools.EvaluateNode( Parameters[ i ].ValueDecimal, carrierCalc, carrierRef );
        }

        /// <summary>
        /// Pre-pack PQ-keyed values for one <c>pProfile</c> row.
        /// </summary>
        internal int ShapeKeyCount => (Parameters?.Count ?? 0) + 1; // params + AngularDependency

        /// <summary>
        /// Writes ShapeKeyCount entries starting at k and advances k past them, so key needs that
        /// much room from k. It returns true only when the parameter values were precomputed.
        /// </summary>
        internal bool TryWriteShapeKey(Span<double> key, ref int k)
        {
            int np = Parameters?.Count ?? 0;
            // The cached values are written only when they exist for exactly the current parameter
            // count. Otherwise each slot is NaN, so the key cannot match a key built from real
            // values.
            bool pre = IsCalculateBefore && dParameters != null && dParameters.Length == np;
            for (int i = 0; i < np; i++)
                key[k++] = pre ? dParameters[i] : double.NaN;

            // AngularDependency / FPADependency          
            key[k++] = Properties is { Length: > 0 } && Properties[0] is PropertyEnumerator pe ? (int)pe.Value : double.NaN;

         return pre;
        }

        public void CalculeAsymmetry(ProfileInfo info)
        {
            // No parameters means the split is 0, and no range check is needed.
            if( Parameters == null || Parameters.Count == 0 )
            {
                info.Split = 0;
                return;
            }            

            if (IsCalculateBefore)
            {
                // This branch relies on PreCalcule having filled dParameters. If it has not run,
                // dParameters is null and this line throws.
                switch (dParameters.Length)
                {
                    case 1:
                        info.Split = dParameters[0];
                        break;
                    case 2:
                        // With two parameters the second is an angle cutoff. For p = (0.1, 60),
                        // xPeak = 45 gives 0.1 and xPeak = 70 gives 0.
                        if (info.xPeak <= dParameters[1])
                            info.Split = dParameters[0];
                        else
                            info.Split = 0d;
                        break;
                    case 3:
                    case 4:
                        // With four parameters the fourth acts as an upper angle cutoff: above it
                        // the split is zero and the angular formula is skipped. The first three
                        // parameters then feed the same formulas as the three-parameter case.
                        if(dParameters.Length == 4 && info.xPeak > dParameters[3])
                        {
                            info.Split = 0d;
                            break;
                        }
                        switch (Properties[0].ValueEnumerator)
                        {                           
                            case EnumeratorProperty.FPADependency2022:
                                // The angle is taken as half of xPeak in degrees. For example,
                                // xPeak = 60 gives sin(30°) = 0.5, so Split = p0 + 2·p1 + 4·p2. As
                                // xPeak approaches 0 both terms diverge, and VerifyInfo then
                                // reports the result.
                                info.Split = dParameters[0] + dParameters[1] / Math.Sin(MathMethods.Radians(info.xPeak / 2)) + dParameters[2] / MathMethods.IntPow(Math.Sin(MathMethods.Radians(info.xPeak / 2)), 2);
                                break;
                            case EnumeratorProperty.AngularDependencyQuadratic:
                                // The quadratic is centred at 90 + p2. For example, p = (0.01,
                                // 1e-6, 0) at xPeak = 60 gives 0.01 + 1e-6·900 = 0.0109.
                                info.Split = dParameters[0] + dParameters[1] * MathMethods.IntPow(info.xPeak - (90 + dParameters[2]), 2);
                                break;
                            case EnumeratorProperty.FPADependency2024:
                                // This uses the full xPeak for the sin and tan terms and half of
                                // it only inside the square root. Near xPeak = 90, tan(xPeak)
                                // grows without bound, so the result can leave (-1, 1) and
                                // VerifyInfo flags it.
                                info.Split = dParameters[0] / Math.Sin(MathMethods.Radians(info.xPeak)) + dParameters[1] * Math.Sqrt(Math.Tan(MathMethods.Radians(info.xPeak / 2))) + dParameters[2] * Math.Tan(MathMethods.Radians(info.xPeak));
                                break;

                            default:
                                // Any enumerator value other than the three handled above is
                                // rejected when the split is calculated.
                                throw new ArgumentOutOfRangeException("AngularDependency must be SinLike, QuadraticLike or FPALike");
                        }
                        break;

                    default:
                        // Only 1 to 4 parameters are supported. Any other count fails here, at
                        // calculation time.
                        throw new ArgumentOutOfRangeException("Split must have 1, 2, 3 or 4 parameters");

                }
                VerifyInfo(info);
                return;
            }


            // A new array is allocated on each call on this path, and the carrier-free
            // EvaluateNode overload is used.
            double[] sValues = new double[Parameters.Count];
            for (int i = 0; i < sValues.Length; i++)
                sValues[i] = pools.EvaluateNode(Parameters[i].ValueDecimal);


            switch (sValues.Length)
            {
                case 1:
                    info.Split = sValues[0];
                    break;
                case 2:
                    if (info.xPeak <= sValues[1])
                        info.Split = sValues[0];
                    else
                        info.Split = 0d;
                    break;
                case 3:
                case 4:
                    if (sValues.Length == 4 && info.xPeak > sValues[3])
                    {
                        info.Split = 0d;
                        break;
                    }
                    switch (Properties[0].ValueEnumerator)
                    {
                        case EnumeratorProperty.FPADependency2022:
                            info.Split = sValues[0] + sValues[1] / Math.Sin(MathMethods.Radians(info.xPeak / 2)) + sValues[2] / MathMethods.IntPow(Math.Sin(MathMethods.Radians(info.xPeak / 2)), 2);
                            break;
                        case EnumeratorProperty.AngularDependencyQuadratic:
                            info.Split = sValues[0] + sValues[1] * MathMethods.IntPow(info.xPeak - (90 + sValues[2]), 2);
                            break;
                        case EnumeratorProperty.FPADependency2024:
                            info.Split = sValues[0] / Math.Sin(MathMethods.Radians(info.xPeak)) + sValues[1] * Math.Sqrt(Math.Tan(MathMethods.Radians(info.xPeak / 2))) + sValues[2] * Math.Tan(MathMethods.Radians(info.xPeak));
                            break;

                        default:
                            throw new ArgumentOutOfRangeException("AngularDependency must be SinLike, QuadraticLike or FPALike");
                    }
                    break;

                default:
                    throw new ArgumentOutOfRangeException("Split must have 1, 2, 3 or 4 parameters");

            }

            VerifyInfo(info);
        }

        protected void VerifyInfo(ProfileInfo info)
        {
            // NaN and any magnitude of 1 or more are recorded as an error instead of being thrown,
            // so the calculation continues with the out-of-range value.
            if (double.IsNaN(info.Split) || Math.Abs(info.Split) >= 1)
            {
                List<Node> nodes = new List<Node>();
                // Only value-carrying parameters are attached to the error. With one or two
                // parameters that is the first one, since the second is a cutoff angle. With three
                // or four it is every parameter except the last.
                if (Parameters.Count == 1 || Parameters.Count == 2)
                    nodes.Add(Parameters[0].ValueDecimal);
                else
                    for (int i = 0; i < Parameters.Count - 1; i++)
                        nodes.Add(Parameters[i].ValueDecimal);
                pools.AddErrorNode(TerminalLevel,
                                     Line,
                                     2220,
                                     ObjectClass,
                                     $"Split must be between -1 and +1 (excluding): Current {info.Split.ToString("G4", System.Globalization.CultureInfo.InvariantCulture)} for {info.PeakToString()}",
                                     nodes);
            }
        }
              

        

    }

    /// <summary>
    /// This is a reciprocal-space factor only: CanRealSpace is false and CanFFTSpace is true.
    /// </summary>
    public class SplitFT : ProfileBase
    {
        /// <summary>
        /// There is a single group with one parameter, "deltax", whose type is Decimal_0_1.
        /// </summary>
        private static PropertyType[][] _parametersType = [[PropertyType.Decimal_0_1]];
        private static string[][] _parameterIdentifier = [["deltax"]];



        /// <summary>
        /// Array responsible for informing what type of property each created group should correspond to, in the order they 
        /// were defined in the <code>_parametersType</code> array.
        /// This property just needs to be maintained here, on the most basic implementation of the 
        /// object, because it will be used to define default properties.
        /// </summary>
        protected override PropertyType[][] ParametersType => _parametersType;
        /// <summary>
        /// These two variables work together to define the identifiers used to verify whether a certain parameter belongs to a specific property or not. 
        /// They always work in conjunction.
        /// The first variable presents the possible identifiers the user can utilize to distinguish the various properties they want to configure.
        /// The second variable links a certain parameter to an identifier to ensure it will be placed in the correct property.
        /// For example, the array <code>_parameterIdentifier</code> can be constructed as following:
        /// new [][]{
        ///          new [] { "f1", "f2" },
        ///         new [] {"g", "f3" }
        ///    }
        /// While the linking could be:
        /// <code>
        /// new ValueTuple []{
        ///     (0, "f1"), 
        ///     ( 0, "f2" ),      
        ///     (1, "f3"),
        /// };
        /// </code>
        /// This means the parameters associated with the identifier "f1" will go into the first property group, so the parameter setting would be as follows:
        /// <code>(W[1 f1[1 1] f2[2 s2]])</code>
        /// While the identifier "g" corresponds to the second property group, so its parameter setting would be "(W[1 g[1]])", and the identifier
        /// "f3" should be employed like this: "(W[1 1 [g[1] f3[sd]])".
        /// </summary>
        protected override string[][] ParametersIdentifier => _parameterIdentifier;

        /// <summary>
        /// Flags property that momentarily defines which points in reciprocal space a certain profile will expand to,
        /// based on evaluation of actual properties, so IsFPA will later define the value of HStar[], which will determine
        /// the bounds in reciprocal space for the expansion component value.
        /// </summary>
        protected override bool IsFPA => true;

        public override bool IsCutoff => false;

        public override bool CanRealSpace => false;
        public override bool CanFFTSpace => true;
        public override bool HasSpecialNumConv { get => false; }

        /// <summary>
        /// False because what is needed is the phenomenological component
        /// </summary>
        internal override bool IsSymmetric => false;

        protected override bool? SpaceDefault => true;

        /// <summary>
        /// Class that corresponds to Ray Tracing profile and Convolutor Profile FT factor
        /// </summary>
        public SplitFT( ObjectFields fields, ProfileLevel level ) :
                                           base( fields, level )
        {
        }

        /// <summary>
        /// Split profiles don't have children on base version of the object
        /// </summary>
        protected override bool ProcessChildren( ObjectFields field )
        {
            // No child objects are processed for this profile.
            return false;
        }

        // Remembering  that the base implementation must be managed by inherited objects, otherwise the
        // expected behaviour might not occur

        protected override void CalculeH( CarrierExperimental carrierExp, CarrierPhase carrierPha,
                                 CarrierReflection carrierRef, ProfileInfo info )
        {
            if (CanCalculateBefore)
            {
                // When the value can be evaluated beforehand, the single "deltax" parameter is
                // used directly as H.
                info.H = dParameters[0];
                return;

            }
            double h = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef);
            info.H = h;

        }

        protected override void CalculeHS(CarrierExperimental carrierExp, CarrierPhase carrierPha,
                                            CarrierReflection carrierRef, ProfileInfo info)
        {
           
            // Because it's split, the width of the expansion stays the same
            if(carrierExp.carrierRad == null || carrierExp.carrierRad.Count == 0 )
                return;
            // HS is assigned only when radiation data are present. Otherwise it keeps whatever
            // value it had before.
            info.HS = info.H;            
        }


        protected override Complex  CalculeProfileFT( CarrierExperimental carrierExp, CarrierPhase carrierPha,
                                             CarrierReflection carrierRef, ProfileInfo info, double xL )
        {
            // Let a = HS·xL. The result is 1 − i·a/(a² + 1), so the real part is always 1 and the
            // imaginary part is odd in xL. At a = 0 the factor is 1. At a = 1 it is 1 − 0.5i, the
            // largest magnitude of the imaginary part.
            return new Complex(1, -(info.HS * xL) / ( MathMethods.IntPow(xL * info.HS, 2) + 1 ));
        }
    }
}
