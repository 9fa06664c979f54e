/*
 * Defines the shared behaviour of bell-shaped profiles. They report cutoff and real-space support,
 * fix the area at 1 and take the FWHM straight from H. They decide when the shape must be rebuilt
 * from the peak inputs, and they validate widths before use. Validation splits by concrete type.
 * Voigt-family types check the Gaussian and Lorentzian partial widths, eta and H. Other types
 * check only H. Each problem is reported against the parameter nodes that supplied the bad value.
 * The node helpers map parameter counts and positions to those nodes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BaseLibrary;
using BaseLibrary.Math;
using BaseLibrary.Numbers;
using static System.Math;
using Pelrenia.Enumerators;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles;

public class BellBase : ProfileBase
{
    public override bool IsCutoff => true;
    public override bool CanRealSpace => true;

    public override bool HasSpecialNumConv => false;
    public virtual bool AnalytConvVoigt => false;

    /// <summary>
    /// Null means no explicit choice has been made, so CanFFTSpace falls back to the split test;
    /// SetCanFFTSpace replaces that fallback for good.
    /// </summary>
    protected bool? _canFFTSpace = null;
    protected override bool? SpaceDefault => null;
    /// <summary>
    /// Without an override, FFT space is allowed only when Split is absent or zero, which is the
    /// same condition IsSymmetric uses.
    /// </summary>
    public override bool CanFFTSpace => _canFFTSpace ?? (Split == null || Split.IsZero);
    public void SetCanFFTSpace(bool value)
    {
        _canFFTSpace = value;
    }

    internal override bool IsSymmetric => Split == null || Split.IsZero;

    public BellBase(ObjectFields fields, ProfileLevel level) : base(fields, level)
    {
    }

    protected override bool NeedRecomputeShape(ProfileInfo info)
    {
        // Optional HPartial and C entries are passed as NaN when their array is null or too short,
        // so the call always receives the same eleven values; an HPartial of length 1, for
        // example, sends NaN as its second entry.
        return info.ShapeInputsChanged(
            info.xPeak, info.H, info.eta, info.k, info.Split, info.multS2X,
            info.HPartial is { Length: > 0 } ? info.HPartial[0] : double.NaN,
            info.HPartial is { Length: > 1 } ? info.HPartial[1] : double.NaN,
            info.C is { Length: > 0 } ? info.C[0] : double.NaN,
            info.C is { Length: > 1 } ? info.C[1] : double.NaN,
            info.C is { Length: > 2 } ? info.C[2] : double.NaN);
    }

    internal override void CalculeArea(CarrierExperimental carrierExp, CarrierPhase carrierPha, Pelrenia.CarrierReflection carrierRef, ProfileInfo info)
    {
        // The area is set to 1 whatever the carriers or peak inputs are.
        info.Area = 1.0d;
    }

    protected override void CalculeFwhm(CarrierExperimental carrierExp, CarrierPhase carrierPha, Pelrenia.CarrierReflection carrierRef, ProfileInfo info)
    {
        // H is used directly as the FWHM, with no conversion.
        info.Fwhm = info.H;
    }

    protected override void VerifyInfo(ProfileInfo info)
    {
        // Types outside the Voigt family check only H: NaN is reported with code 2210 and a value
        // at or below zero with code 2220.
        if (this is not Voigt and not VoigtWavelength and not psVoigt and not psVoigtWavelength)
        {
            if (double.IsNaN(info.H))
            {
                pools.AddErrorNode(TerminalLevel, Line, 2210, ObjectClass,
                    "FWHM of " + info.PeakToString(),
                    GetNodesFromParameters());
            }
            else if (info.H <= 0.0f)
            {
                pools.AddErrorNode(TerminalLevel, Line, 2220, ObjectClass,
                    string.Create(CultureInfo.InvariantCulture, $"FWHM must be more than zero (exlcuding): Current {info.H:G4} for {info.PeakToString()}"),
                    GetNodesFromParameters());
            }
        }
        else
        {
            // The Voigt branch reads HPartial[0] and HPartial[1] without a length check, so those
            // types must fill both entries. A single partial width of zero passes here; only NaN
            // or negative values are reported, with code 2 for NaN and 1 for negative in the node
            // call.
            if (double.IsNaN(info.HPartial[0]) || info.HPartial[0] < 0.0f)
            {
                // The single-node lookup is tried first and only succeeds for Voigt with two
                // parameters; otherwise the node-list helper decides which parameters get the
                // error.
                var nodeGauss = GetFWHMGaussFromVoigtsNode();
                if (nodeGauss != null)
                {
                    pools.AddErrorNode(TerminalLevel, Line, double.IsNaN(info.HPartial[0]) ? 2210 : 2220, ObjectClass, string.Create(CultureInfo.InvariantCulture, $"Gauss FWHM must be positive. For {info.PeakToString()} is {info.HPartial[0]:G2}"), nodeGauss);
                    pools.ProcessNodeProblemsWhitoutVariables([nodeGauss], "FWHM", "Gauss", double.IsNaN(info.HPartial[0]) ? (byte)2 : (byte)1, -1d);
                }
                else
                {
                    var nodesGauss = GetFWHMGaussFromVoigtsNodeList();
                    pools.AddErrorNode(TerminalLevel, Line, double.IsNaN(info.HPartial[0]) ? 2210 : 2220, ObjectClass, string.Create(CultureInfo.InvariantCulture, $"Gauss FWHM must be positive. For {info.PeakToString()} is {info.HPartial[0]:G2}"), nodesGauss);
                    pools.ProcessNodeProblemsWhitoutVariables(nodesGauss, "FWHM", "Gauss", double.IsNaN(info.HPartial[0]) ? (byte)2 : (byte)1, -1d);
                }
            }
            if (double.IsNaN(info.HPartial[1]) || info.HPartial[1] < 0.0f)
            {
                var nodeLorentz = GetFWHMLorentzFromVoigtsNode();
                if (nodeLorentz != null)
                {
                    pools.AddErrorNode(TerminalLevel, Line, double.IsNaN(info.HPartial[1]) ? 2210 : 2220, ObjectClass, string.Create(CultureInfo.InvariantCulture, $"Lorentz FWHM must be positive. For {info.PeakToString()} is {info.HPartial[1]:G2}"), nodeLorentz);
                    pools.ProcessNodeProblemsWhitoutVariables([nodeLorentz], "FWHM", "Lorentz", double.IsNaN(info.HPartial[1]) ? (byte)2 : (byte)1, -1d);
                }
                else
                {
                    var nodesLorentz = GetFWHMLorentzFromVoigtsNodeList();
                    pools.AddErrorNode(TerminalLevel, Line, double.IsNaN(info.HPartial[1]) ? 2210 : 2220, ObjectClass, string.Create(CultureInfo.InvariantCulture, $"Lorentz FWHM must be positive. For {info.PeakToString()} is {info.HPartial[1]:G2}"), nodesLorentz);
                    pools.ProcessNodeProblemsWhitoutVariables(nodesLorentz, "FWHM", "Lorentz", double.IsNaN(info.HPartial[1]) ? (byte)2 : (byte)1, -1d);
                }
            }

            // Zero is accepted for either partial width alone but not for both, so HPartial {0,
            // 0.1} passes while {0, 0} is reported with code 2220.
            if (info.HPartial[0] == 0 && info.HPartial[1] == 0)
            {
                pools.AddErrorNode(TerminalLevel, Line, 2220, ObjectClass, $"FWHM must be more than zero (exlcuding). For {info.PeakToString()} is 0",
                    GetNodesFromParameters());
            }

            // Eta must lie in [0, 1]. The node call receives code 2 for NaN, 4 below zero and 5
            // above one, together with the nearest bound: 0 for NaN or negative, 1 above. For eta
            // = 1.3 that gives code 5 and value 1.
            if (double.IsNaN(info.eta) || info.eta < 0.0f || info.eta > 1.0f)
            {
                var nodeEta = GetEtaFromVoigtsNode();
                if (nodeEta != null)
                {
                    pools.AddErrorNode(TerminalLevel, Line, double.IsNaN(info.eta) ? 2210 : 2220, ObjectClass, string.Create(CultureInfo.InvariantCulture, $"Eta must be between 0 and 1 (including): Current {info.eta:G3} for {info.PeakToString()}."), nodeEta);
                    pools.ProcessNodeProblemsWhitoutVariables([nodeEta], "Eta", "Voigt", double.IsNaN(info.eta) ? (byte)2 : info.eta < 0.0f ? (byte)4 : (byte)5, double.IsNaN(info.eta) || info.eta < 0.0f ? 0d : 1d);
                }
                else
                {
                    var nodesEta = GetEtaFromVoigtsNodeList();
                    // If neither lookup finds eta nodes, no eta error is recorded at all.
                    if (nodesEta != null)
                    {
                        pools.AddErrorNode(TerminalLevel, Line, double.IsNaN(info.eta) ? 2210 : 2220, ObjectClass, string.Create(CultureInfo.InvariantCulture, $"Eta must be between 0 and 1 (including): Current {info.eta:G3} for {info.PeakToString()}."), nodesEta);
                        pools.ProcessNodeProblemsWhitoutVariables(nodesEta, "Eta", "Voigt", double.IsNaN(info.eta) ? (byte)2 : info.eta < 0.0f ? (byte)4 : (byte)5, double.IsNaN(info.eta) || info.eta < 0.0f ? 0d : 1d);
                    }
                }
            }


            // H is also checked for Voigt types. A non-positive value gets code 3 and value 0, and
            // ObjectClass is passed as the second label instead of a component name.
            if (double.IsNaN(info.H) || info.H <= 0.0f)
            {
                var nodeFWHM = GetFWHMFromVoigtsNode();
                if (nodeFWHM != null)
                {
                    pools.AddErrorNode(TerminalLevel, Line, double.IsNaN(info.H) ? 2210 : 2220, ObjectClass,
                        string.Create(CultureInfo.InvariantCulture, $"FWHM must be more than zero (exlcuding). For {info.PeakToString()} is {info.H:G2}"),
                        nodeFWHM);
                    pools.ProcessNodeProblemsWhitoutVariables([nodeFWHM], "FWHM", ObjectClass, double.IsNaN(info.H) ? (byte)2 : (byte)3, 0d);
                }
                else
                {
                    var nodesFWHM = GetFWHMFromVoigtsNodeList();
                    pools.AddErrorNode(TerminalLevel, Line, double.IsNaN(info.H) ? 2210 : 2220, ObjectClass,
                        string.Create(CultureInfo.InvariantCulture, $"FWHM must be more than zero (exlcuding). For {info.PeakToString()} is {info.H:G2}"),
                        nodesFWHM);
                    pools.ProcessNodeProblemsWhitoutVariables(nodesFWHM, "FWHM", ObjectClass, double.IsNaN(info.H) ? (byte)2 : (byte)3, 0d);
                }
            }
        }
    }

    /// <summary>
    /// The list helpers select nodes by parameter count. With six parameters, the first four belong
    /// to Gauss and those from index 4 on belong to Lorentz. With seven, the first four belong to
    /// FWHM and indices 4 to 6 belong to eta. Null parameters and null ValueDecimal values are
    /// skipped. Any other count returns null.
    /// </summary>
    protected IReadOnlyList<Node> GetFWHMGaussFromVoigtsNodeList()
    {
        if (Parameters.Count == 6)
        {
            List<Node> nodes = [];
            for (int i = 0; i < 4; i++)
            {
                if (Parameters != null && Parameters[i] != null && Parameters[i].ValueDecimal != null)
                    nodes.Add(Parameters[i].ValueDecimal);
            }
            return nodes;
        }
        return null;
    }
    protected IReadOnlyList<Node> GetFWHMLorentzFromVoigtsNodeList()
    {
        if (Parameters?.Count == 6)
        {
            List<Node> nodes = [];
            // With six parameters this loop collects indices 4 and 5 only.
            for (int i = 4; i < Parameters?.Count; i++)
            {
                if (Parameters != null && Parameters[i] != null && Parameters[i].ValueDecimal != null)
                    nodes.Add(Parameters[i].ValueDecimal);
            }
            return nodes;
        }
        return null;
    }
    protected IReadOnlyList<Node> GetEtaFromVoigtsNodeList()
    {
        if (Parameters?.Count == 7)
        {
            List<Node> nodes = [];
            // With seven parameters this collects indices 4, 5 and 6.
            for (int i = 4; i < Parameters?.Count; i++)
            {
                if (Parameters != null && Parameters[i] != null && Parameters[i].ValueDecimal != null)
                    nodes.Add(Parameters[i].ValueDecimal);
            }
            return nodes;
        }
        return null;
    }
    protected IReadOnlyList<Node> GetFWHMFromVoigtsNodeList()
    {
        if (Parameters.Count == 7)
        {
            List<Node> nodes = [];
            for (int i = 0; i < 4; i++)
            {
                if (Parameters != null && Parameters[i] != null && Parameters[i].ValueDecimal != null)
                    nodes.Add(Parameters[i].ValueDecimal);
            }
            return nodes;
        }
        return null;
    }

    /// <summary>
    /// These single-node helpers cover two-parameter Voigt only: index 0 holds the Gaussian width
    /// and index 1 the Lorentzian width.
    /// </summary>
    protected Node GetFWHMGaussFromVoigtsNode()
    {
        if (this is Voigt && Parameters.Count == 2)
        {
            return Parameters?[0]?.ValueDecimal;
        }
        return null;
    }
    protected Node GetFWHMLorentzFromVoigtsNode()
    {
        if (this is Voigt && Parameters.Count == 2)
        {
            return Parameters?[1]?.ValueDecimal;
        }
        return null;
    }
    protected Node GetEtaFromVoigtsNode()
    {
        // For psVoigt with two parameters, eta is at index 1. For the wavelength variants with
        // three parameters, it is at index 2. Any other type or count gives null.
        if (this is psVoigt && Parameters.Count == 2)
        {
            return Parameters?[1]?.ValueDecimal;
        }
        if (this is psVoigtWavelength or VoigtWavelength && Parameters.Count == 3)
        {
            return Parameters?[2]?.ValueDecimal;
        }
        return null;
    }
    protected Node GetFWHMFromVoigtsNode()
    {
        // H sits one position before eta in each layout: index 0 for two-parameter psVoigt and
        // index 1 for the three-parameter wavelength variants.
        if (this is psVoigt && Parameters.Count == 2)
        {
            return Parameters?[0]?.ValueDecimal;
        }
        if (this is psVoigtWavelength or VoigtWavelength && Parameters.Count == 3)
        {
            return Parameters?[1]?.ValueDecimal;
        }
        return null;
    }
}
