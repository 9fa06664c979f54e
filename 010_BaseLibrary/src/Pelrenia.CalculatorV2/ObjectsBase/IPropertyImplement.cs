/*
 * Declares the internal contract for calculator properties: default, reset, min and max bounds
 * with an inclusive flag, deny and possibility values, dependence processing, precalculation and
 * verification.
 */
namespace Pelrenia.Objects;

internal interface IPropertyImplement
{
    bool IsNull { get; }
    bool IsDefault { get; }
    /// <summary>
    /// Values arrive as object, so each implementer must check and convert the runtime type itself.
    /// </summary>
    void SetDefault(object value);
    void Reset();
    void SetMin(object value, bool incl);
    void SetMax(object value, bool incl);
    void SetDeny(object value);
    void SetPossibilities(object value);
    void ProcessDependence();
    void PreCalculeNode();
    /// <summary>
    /// Unlike IPools.EvaluateNode, all three carriers are required arguments here.
    /// </summary>
    void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias);
    void VerifyProcess();
}
