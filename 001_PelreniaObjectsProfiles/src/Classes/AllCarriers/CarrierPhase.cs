/*
 * Carries one crystal phase's data: its lattice parameters, the matrices G and GS, symmetry codes
 * stored as bytes, an absorption coefficient and a reference to the phase's profile list. Every
 * value is supplied from outside through a setter method, and nothing is derived here.
 */
using Pelrenia.Math.Matrix;
using Pelrenia.Objects.Profiles;
using System.Collections.Generic;

namespace Pelrenia.Objects.AllCarriers;

public class CarrierPhase
{
    public bool IsCompositionSlice;
    /// <summary>
    /// Read by index as a, b, c, then alpha, beta, gamma. The array is stored by reference, so
    /// later edits to the caller's array show through, and an array shorter than six makes the
    /// later getters throw.
    /// </summary>
    private double[] latticeParameters;

    public bool FoldThisPass;
    public long FoldLatchGeneration;
    public long LastShapeEstimateBytes;
    /// <summary>
    /// Each lattice getter returns NaN until SetLatticeParameters has received an array.
    /// </summary>
    public double A
    {
        get => latticeParameters == null ? double.NaN : latticeParameters[0];
    }

    public double B
    {
        get => latticeParameters == null ? double.NaN : latticeParameters[1];
    }

    public double C
    {
        get => latticeParameters == null ? double.NaN : latticeParameters[2];
    }

    public iMatrix G { get; private set; }

    public iMatrix GS { get; private set; }

    public double Alpha
    {
        get => latticeParameters == null ? double.NaN : latticeParameters[3];
    }

    public double Beta
    {
        get => latticeParameters == null ? double.NaN : latticeParameters[4];
    }

    public double Gamma
    {
        get => latticeParameters == null ? double.NaN : latticeParameters[5];
    }

    public byte Laue { get; private set; }
    public byte AxisChoice { get; private set; }
    public byte SpaceGroupNumber { get; private set; }
    public byte Lattice { get; private set; }
    public double AbsortionCoefficient { get; private set; }
    public List<ProfileBase> Profiles { get; private set; }

    public void SetAbsortionCoefficient(double value) { AbsortionCoefficient = value; }
    public void SetProfileRef(List<ProfileBase> value) => Profiles = value;

    public void SetLaue(byte value) => Laue = value;
    public void SetSpaceGroupNumber(byte value) => SpaceGroupNumber = value;
    public void SetLatticeParameters(double[] value) => latticeParameters = value;
    public void SetAxisChoice(byte value) => AxisChoice = value;
    public void SetLattice(byte value) => Lattice = value;
    public void SetG(iMatrix value) => G = value;
    public void SetGS(iMatrix value) => GS = value;
}
