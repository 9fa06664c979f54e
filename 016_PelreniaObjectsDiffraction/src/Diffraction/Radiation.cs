/*
 * Represents one radiation component with wavelength and intensity parameters and a list of
 * profile children. PreCalcule writes the wavelength into carrierRad.Radiation[0] and the
 * intensity into Radiation[1]. An optional filter, set through SetFilter, scales that intensity
 * before the profiles are precalculated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Pelrenia;
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.Profiles;
using Pelrenia.Results;

namespace Pelrenia.Objects.Diffraction;

public class Radiation : ObjectBase
{
    #region Object variables
    /// <summary>
    /// Filled through ProcessChildren and trimmed in AssignChildrenList to the number of profiles
    /// counted in the latest parse.
    /// </summary>
    public List<ProfileBase> _profiles;

    protected override int TerminalLevel => 3;
    protected override PropertyType[][] ParametersType => _parametersType;
    protected override string[][] ParametersIdentifier => _parameterIdentifier;
    protected override (int, object, bool)[][] ParameterMin => _parameterMin;
    protected override int TotalChildrenList => 1;

    // Store filter information if provided (not part of math tree)
    private Filter? filter = null;
    private IFilterTransmission? filterTransmission = null;

    #region Define Parameters and Properties

    private static PropertyType[][] _parametersType = [
        [PropertyType.Decimal,PropertyType.Decimal]
    ];
    private static string[][] _parameterIdentifier = [
        ["lambdaRad", "intRad"]
    ];
    /// <summary>
    /// Both wavelength and intensity have a lower bound of 0.
    /// </summary>
    private static (int, object, bool)[][] _parameterMin = [
        [(0, 0, false), (1, 0, false)]
    ];

    #endregion Define Parameters and Properties

    #endregion Object variables

    #region Uses variables

    /// <summary>
    /// False when no intensity node exists.
    /// </summary>
    public bool IsIFit => nI?.IsFit ?? false;

    public CarrierRadiation carrierRad { get; private set; } = new();

    public List<ProfileBase> Profiles => _profiles;

    private Node nLambda => Parameters[0].ValueDecimal;
    private Node nI => Parameters[1].ValueDecimal;
    #endregion Uses variables

    /// <summary>
    /// Passes the profile list to the carrier once the base constructor has run.
    /// </summary>
    public Radiation(ObjectFields fields) : base(fields) => carrierRad.SetProfilesRef(_profiles);

    protected override bool ProcessChildren(ObjectFields field)
    {
        switch (field.ObjectClass.ToUpperInvariant())
        {
            default:
                // Any child class is offered to the profile constructor; a class it does not
                // accept makes this method return false.
                if (ProcessProfileMethods.ProfileConstruct(field, ref _profiles, ref CountChildrenList[0], ProfileLevel.Radiation))
                    return true;
                break;
        }

        return false;
    }
    protected override void AssignChildrenList()
    {
        // Drops entries left over from an earlier parse: with 3 stored profiles and a count of 2,
        // the profile at index 2 is removed.
        if (_profiles?.Count > CountChildrenList[0])
            _profiles.RemoveRange(CountChildrenList[0], _profiles.Count! - CountChildrenList[0]);

        //This adds or updates the reference to the child list.
        ChildrensList[0] = _profiles?.Cast<ObjectBase>().ToList();
    }

    public override void PreCalculateNode()
    {
        base.PreCalculateNode();
    }

    // Add method to set filter information
    public void SetFilter(Filter filter, IFilterTransmission filterTransmission)
    {
        this.filter = filter;
        this.filterTransmission = filterTransmission;
    }

    public void PreCalcule(CarrierToCalcule carrierCalc)
    {
        base.PreCalcule(carrierCalc);

        // Lambda
        carrierRad.Radiation[0] = pools.EvaluateNode(nLambda, carrierCalc);

        // Intensity should be evaluated and filter transmission applied to its returned value
        var I = pools.EvaluateNode(nI, carrierCalc);

        double tm = 1;
        // The filter applies only when both the filter and its transmission model are set. For I =
        // 100 and tm = 0.8, the stored intensity becomes 80.
        if (filter is not null && filterTransmission is not null)
        {
            var thickness = pools.EvaluateNode(filter.Thickness, carrierCalc);
            tm = filterTransmission.Transmission(filter.Element, filter.Density, thickness, carrierRad.Radiation[0]);

            // A NaN transmission means the element has no absorption data at this wavelength, so
            // an error is logged and the intensity is left unscaled.
            if (double.IsNaN(tm))
            {
                ((IErrorSink)pools).ErrorsWrite(filter.Line, 2410, filter.ObjectClass, $"There is no absorption data of {filter.Element} for the wavelength {carrierRad.Radiation[0].ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                tm = 1.0;
            }
            else
                I *= tm;
        }

        // The transmission is stored even when it is 1, so the carrier always reflects the current
        // evaluation.
        carrierRad.SetFilterTransmission(tm);
        carrierRad.Radiation[1] = I;

        // Profiles at radiation level are precalculated without a reflection.
        for (int i = 0; i < _profiles?.Count; i++)
            ((ObjectBase)_profiles[i]).PreCalcule(carrierCalc, null);

        base.PreCalcule(carrierCalc);
    }

}
