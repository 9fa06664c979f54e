using System;
using System.Collections.Generic;
using Pelrenia;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.ObjectsBase;
using Pelrenia.Results;

namespace Pelrenia.Objects.Diffraction;

/// <summary>
/// Common base for preferred orientation models. CalculeIntensity and GetResults3DData throw here,
/// so concrete models must override them.
/// </summary>
public class PreferredOrientationBase : ObjectBase, I3DImage
{
    #region Class and object variables

    protected ISphericalHarmonic sh;

    protected override int TerminalLevel => 4;

    /// <summary>
    /// Calculated k value for PreferredOrientation
    /// </summary>
    public virtual Node nK { get; protected set; }

    /// <summary>
    /// Evaluated value of <see cref="nK"/>, updated by method <see cref="PreCalcule(CarrierToCalcule, CarrierReflection)"/>
    /// </summary>
    public double dK { get; private set; }

    /// <summary>
    /// The index in the Properties list where the k parameter is located. Set in the constructor of the derived classes
    /// </summary>
    public virtual int KIndex => throw new Exception();

    #endregion Class and object variables

    public PreferredOrientationBase(ObjectFields fields) : base(fields) { }

    /// <summary>
    /// Initial calculations. When needed overwrite it, don't forget to call this base method
    /// </summary>
    /// <param name="carrierCalc"></param>
    /// <param name="carrierRef"></param>
    public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
    {
        base.PreCalcule(carrierCalc, carrierRef);

        // Without a k node, dK is 1, so multiplying by it leaves intensities unchanged.
        if (nK is not null)
            dK = pools.EvaluateNode(nK, carrierCalc, carrierRef);
        else
            dK = 1;
    }

    /// <summary>
    /// Calculates intensity for an object
    /// </summary>
    /// <param name="carrierCalc"></param>
    /// <param name="carrierRef"></param>
    /// <returns></returns>
    /// <exception cref="NotImplementedException"></exception>
    public virtual double CalculeIntensity(CarrierToCalcule carrierCalc, CarrierPhase carrierPha, CarrierReflection carrierRef) => throw new NotImplementedException();

    /// <summary>
    /// <para>Calculates the standard deviation of the intensity.</para>
    /// <para>key.esd is the Standard Deviation of the key value, it doesn't cross-validate with the other esd</para>
    /// </summary>
    /// <param name="carrierCalc"></param>
    /// <param name="carrierRef"></param>
    /// <returns></returns>
    public virtual (double esdIntensity, double keyesd) CalculeEsd(CarrierToCalcule carrierCalc, CarrierPhase carrierPha, CarrierReflection carrierRef)
    {
        // Returns a NaN pair when there is nothing to propagate.
        if (Parameters == null || Parameters.Count == 0 || Parameters[0].IsNull)
            return (double.NaN, double.NaN);

        var nodesWithESD = new List<Node>();
        double keyesd = 0;
        for (int i = 0; i < Parameters.Count; i++)
        {
            if (Parameters[i] is not PropertyDecimal)
                continue;

            var n = Parameters[i].ValueDecimal;

            // Only consider decimal parameters with non-null, non-zero ESD
            if (n == null || double.IsNaN(n.ESD) || n.ESD == 0)
                continue;

            nodesWithESD.Add(n);
            // Only reached for parameters with a non-zero ESD. The base KIndex throws, so any
            // model with refined parameters must override it.
            if (i == KIndex)
                keyesd += n.ESD;
        }

        // The lambda reruns PreCalcule before each intensity. This lets the node perturbations
        // applied by CalculeESD reach the cached dK and coefficient values.
        var r1 = NodeMethods.CalculeESD(
            () =>
        {
            PreCalcule(carrierCalc, carrierRef);
            return CalculeIntensity(carrierCalc, carrierPha, carrierRef);
        }, carrierCalc, carrierRef, null!, [.. nodesWithESD], []);

        // Re-evaluates with the unperturbed nodes so the cached values are no longer the last
        // perturbed state.
        PreCalcule(carrierCalc, carrierRef);

        return (r1, keyesd);
    }

    public virtual Results3DData[] GetResults3DData(CarrierToCalcule carrierCalc, iMatrix G, iMatrix GS
        , byte lattice, byte axisChoice, byte laue)
    { throw new NotImplementedException(); }

    /// <summary>
    /// Returns true it the line is about Ellipsoidal, MarchDollase or SphericalHarmonic.
    /// </summary>
    /// <param name="field"></param>
    /// <param name="list"></param>
    /// <param name="count"></param>
    /// <returns></returns>
    public static bool ProcessPOrientation(ObjectFields field, ref List<PreferredOrientationBase> list, ref int count)
    {
        // count is incremented before the switch, making it the 1-based slot of this field. A
        // model of the same type in that slot is updated in place, a model of another type is
        // replaced, and a short list grows.
        count++;
        switch (field.ObjectClass.ToUpperInvariant())
        {
            //Construct Ellipsoidal
            case "ELLIPSOIDAL":
                {
                    list ??= [];

                    if (list.Count < count)
                        list.Add(new Ellipsoidal(field));
                    else if (list[count - 1] is Ellipsoidal)
                        list[count - 1].Update(field);
                    else
                        list[count - 1] = new Ellipsoidal(field);

                    break;
                }
            //Construct MarchDollase
            case "MARCHDOLLASE":
                {
                    list ??= [];

                    if (list.Count < count)
                        list.Add(new MarchDollase(field));
                    else if (list[count - 1] is MarchDollase)
                        list[count - 1].Update(field);
                    else
                        list[count - 1] = new MarchDollase(field);

                    break;
                }
            //Construct Spherical Harmonic
            case "POSPHERICALHARMONIC":
                {
                    list ??= [];

                    if (list.Count < count)
                        list.Add(new POSphericalHarmonic(field));
                    else if (list[count - 1] is POSphericalHarmonic)
                        list[count - 1].Update(field);
                    else
                        list[count - 1] = new POSphericalHarmonic(field);

                    break;
                }
            default:
                // Undoes the increment so count only counts preferred orientation lines.
                count--;
                return false;
        }

        return true;
    }
}
