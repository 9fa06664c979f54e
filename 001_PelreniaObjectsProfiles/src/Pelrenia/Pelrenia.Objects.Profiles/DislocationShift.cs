/*
 * Computes a dislocation peak shift as s1·I0Left + s2·I0Rigth, writing it to info.Split for a
 * profile such as DislocationLanvono, which has already set the two weights. AfterProcess scans
 * the parameter and property nodes once to learn whether the shift depends on xPeak or hkl. When
 * it depends on neither, PreCalcule evaluates s1 and s2 into a cache, and CalculeShift reads that
 * cache. Otherwise CalculeShift evaluates the nodes each time it runs. A NaN result is reported
 * together with the nodes involved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.ObjectsBase;

namespace Pelrenia.Objects.Profiles;

/// <summary>
/// Peak shift of the dislocation contribution.
/// </summary>
internal class DislocationShift : ObjectBase
{
    #region fields

    /// <summary>
    /// Does the shift depends on xPeak
    /// </summary>
    public bool IsXPeakDependent { get; protected set; }

    /// <summary>
    /// does the shift depends on hkl reflexions
    /// </summary>
    public virtual bool IsHKLDependent { get; protected set; }

    /// <summary>
    /// True only when AfterProcess finds no xPeak or hkl dependence; it chooses between the cached
    /// and the live path in CalculeShift.
    /// </summary>
    public virtual bool IsCalculateBefore { get; protected set; }

    #endregion

    #region override

    protected PropertyType[][] _parametersType = [[PropertyType.Microstructure, PropertyType.Microstructure]];
    protected override PropertyType[][] ParametersType =>_parametersType;

    /// <summary>
    /// Cache filled by PreCalcule, holding one value per parameter in the same order.
    /// </summary>
    private double[]? dParameters;

    private static string[][] _parameterIdentifier = [["s1","s2"]];
    protected override string[][] ParametersIdentifier => _parameterIdentifier;

    #endregion

    #region constructor

    public DislocationShift(ObjectFields fields) : base(fields)
    {
    }

    #endregion

    #region after process

    /// <summary>
    /// Must run before PreCalcule and CalculeShift, because both read the IsCalculateBefore flag it
    /// sets.
    /// </summary>
    protected override void AfterProcess()
    {
        // 1. by default, the shift are not dependent to any hkl / xPeak
        bool tmpIsXPeakDependent = false;
        bool tmpIsHKLDependent = false;

        // 2. parameters / properties
        if (Parameters != null)
            foreach (PropertyBase item in this.Parameters)
            {
                // Once both flags are set, nothing more can change, so the scan stops early.
                if (tmpIsXPeakDependent & tmpIsHKLDependent)
                    break;
                if (item is PropertyDecimal propertyDecimal && propertyDecimal.ValueDecimal != null)
                {
                    if (propertyDecimal.ValueDecimal.IsXPeakDependent)
                        tmpIsXPeakDependent = true;
                    if (propertyDecimal.ValueDecimal.IsHKLDependent)
                        tmpIsHKLDependent = true;
                }
                else if (item is PropertyArrayDecimal arrayDecimal && arrayDecimal.ValueArrayFloat != null && arrayDecimal.ValueArrayFloat.IsXPeakDependent)
                {
                    if (arrayDecimal.ValueArrayFloat.IsXPeakDependent)
                        tmpIsXPeakDependent = true;
                    if (arrayDecimal.ValueArrayFloat.IsHKLDependent)
                        tmpIsHKLDependent = true;
                }

            }
        if (this.Properties != null)
            foreach (PropertyBase item in this.Properties)
            {
                if (tmpIsXPeakDependent & tmpIsHKLDependent)
                    break;
                if (item is PropertyDecimal propertyDecimal && propertyDecimal.ValueDecimal != null)
                {
                    // A property counts only when its node depends on hkl; in that case its xPeak
                    // flag is also taken.
                    if (propertyDecimal.ValueDecimal.IsHKLDependent)
                    { 
                        if (!tmpIsXPeakDependent && propertyDecimal.ValueDecimal.IsXPeakDependent)
                            tmpIsXPeakDependent = true;
                        if (!tmpIsHKLDependent && propertyDecimal.ValueDecimal.IsHKLDependent)
                            tmpIsHKLDependent = true;
                    }
                }
                else if (item is PropertyArrayDecimal arrayDecimal && arrayDecimal.ValueArrayFloat != null && arrayDecimal.ValueArrayFloat.IsHKLDependent)
                {
                    if (arrayDecimal.ValueArrayFloat.IsHKLDependent)
                    { 
                        if (!tmpIsXPeakDependent && arrayDecimal.ValueArrayFloat.IsXPeakDependent)
                            tmpIsXPeakDependent = true;
                        if (!tmpIsHKLDependent && arrayDecimal.ValueArrayFloat.IsHKLDependent)
                            tmpIsHKLDependent = true;
                    }
                }
                if (tmpIsXPeakDependent & tmpIsHKLDependent)
                    break;
            }

        // 3. publish the final dependency flags.
        this.IsXPeakDependent = tmpIsXPeakDependent;
        this.IsHKLDependent = tmpIsHKLDependent;

        // 4. the shift can be calculated before only if it depends neither on xPeak nor on hkl.
        this.IsCalculateBefore = !this.IsXPeakDependent && !this.IsHKLDependent;
    }

    #endregion

    #region calcule

    /// <summary>
    /// Evaluates every parameter once and stores the values, but only when the shift depends on
    /// neither xPeak nor hkl; otherwise the cache is left as it is.
    /// </summary>
    public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
    {
        base.PreCalcule(carrierCalc, carrierRef);
        if (this.Parameters == null || !this.IsCalculateBefore)
            return;
        // The cache is reallocated only when it is missing or its length no longer matches the
        // parameter count.
        if (this.dParameters == null || this.dParameters.Length != this.Parameters.Count)
            this.dParameters = new double[this.Parameters.Count];
        for (int i = 0; i < this.dParameters.Length; ++i)
            this.dParameters[i] = pools.EvaluateNode(this.Parameters![i].ValueDecimal, carrierCalc, carrierRef);
    }

    /// <summary>
    /// With no parameters, Split is forced to 0. Otherwise, for example, s1 = 0.01, s2 = 0.02,
    /// I0Left = 1 and I0Rigth = 0.5 give Split = 0.01 + 0.01 = 0.02.
    /// </summary>
    public void CalculeShift(ProfileInfo info)
    {
        if (this.Parameters == null || this.Parameters.Count == 0)
        {
            info.Split = 0;
            return;
        }
        if (this.IsCalculateBefore)
            info.Split = this.dParameters![0] * info.I0Left + this.dParameters![1] * info.I0Rigth;
        else
        { 
            // On this path s1 and s2 are evaluated with null carriers.
            double s1 = pools.EvaluateNode(this.Parameters![0].ValueDecimal, null, null);
            double s2 = pools.EvaluateNode(this.Parameters![1].ValueDecimal, null, null);
            info.Split = s1 * info.I0Left + s2 * info.I0Rigth;
        }
        this.VerifyInfo(info);
    }

    /// <summary>
    /// Only a NaN Split is reported; finite values of any sign pass.
    /// </summary>
    protected void VerifyInfo(ProfileInfo info)
    {
        if (double.IsNaN(info.Split))
        {
            var list = new List<Node>();
            // With one or two parameters, only the first node is attached to the error; with more,
            // every node except the last is attached.
            if (this.Parameters.Count == 1 || this.Parameters.Count == 2)
                list.Add(this.Parameters[0].ValueDecimal!);
            else
            { 
                for (int i = 0; i < this.Parameters.Count - 1; i++)
                    list.Add(this.Parameters[i].ValueDecimal!);
            }
            pools.AddErrorNode(this.TerminalLevel, this.Line, (int)ErrorCode.ProfileConditionDependencies, this.ObjectClass, $"DislocationShift is {info.Split.ToString("G4", CultureInfo.InvariantCulture)} for {info.PeakToString()}", list);
        }
    }

    #endregion




}
