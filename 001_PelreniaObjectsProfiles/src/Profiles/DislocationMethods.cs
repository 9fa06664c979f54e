/*
 * Computes quantities for dislocation-induced diffraction line broadening, all as static functions
 * with no shared state. An orientation factor H² is derived from Miller indices, and contrast
 * factors are built as linear functions of it, optionally mixing edge and screw parts. The
 * contrast factor then feeds a mean-square strain, either through the Wilkens function of L/re or
 * through a two-term 1/L model. A second path evaluates a quartic form in hkl whose coefficient
 * layout is picked by a laue code and an axis choice. LanvonoStrainAnisotropyFactor scales that
 * form by (d/a)^4 and takes the root, and AmountParameterLanvono reports how many coefficients
 * each laue code reads.
 */
using System.Collections.Generic;
using BaseLibrary.Math;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;

namespace Pelrenia.Objects.Profiles;

internal static class DislocationMethods
{
  /// <summary>
  /// Reads only the first three elements, so the array must hold at least three.
  /// </summary>
  internal static double DislocationH2(int[] hkl)
  {
    return DislocationH2(hkl[0], hkl[1], hkl[2]);
  }

  /// <summary>
  /// Returns (h²k² + h²l² + k²l²) / (h² + k² + l²)². For example, (1,0,0) gives 0, (1,1,0) gives
  /// 1/4 and (1,1,1) gives 3/9 = 1/3, which is the largest value. With all three indices zero the
  /// result is 0/0, which is NaN.
  /// </summary>
  internal static double DislocationH2(double h, double k, double l)
  {
    return (MathMethods.IntPow(h, 2) * MathMethods.IntPow(k, 2) +
            MathMethods.IntPow(h, 2) * MathMethods.IntPow(l, 2) +
            MathMethods.IntPow(k, 2) * MathMethods.IntPow(l, 2)) /
           MathMethods.IntPow(
               MathMethods.IntPow(h, 2) + MathMethods.IntPow(k, 2) + MathMethods.IntPow(l, 2), 2);
  }

  /// <summary>
  /// Linear contrast model in H². Here h is the already computed H², not a Miller index; for
  /// example, a = 0.3, b = -0.9 and h = 1/3 give 0.
  /// </summary>
  internal static double DislocationC(double a, double b, double h)
  {
    return a + b * h;
  }

  internal static double DislocationC(double a, double b, int[] hkl)
  {
    return a + b * DislocationH2(hkl);
  }

  /// <summary>
  /// Weights an edge contrast and a screw contrast, each linear in h2, by fractedge and 1 -
  /// fractedge. fractedge = 1 gives pure edge and 0 gives pure screw; values outside 0..1 are not
  /// clamped.
  /// </summary>
  internal static double DislocationC(double aedge, double bedge,
    double ascrew, double bscrew, double fractedge, double h2)
  {
    var c1 = aedge + bedge * h2;
    var c2 = ascrew + bscrew * h2;
    return fractedge * c1 + (1 - fractedge) * c2;
  }

  /// <summary>
  /// Same blend as the h2 overload but derives H² from hkl first, so both formulas must be kept in
  /// step when either is changed.
  /// </summary>
  internal static double DislocationC(double aedge, double bedge,
    double ascrew, double bscrew, double fractedge, int[] hkl)
  {
    var h2 = DislocationH2(hkl);
    var c1 = aedge + bedge * h2;
    var c2 = ascrew + bscrew * h2;
    return fractedge * c1 + (1 - fractedge) * c2;
  }

  /// <summary>
  /// Mean-square strain is C·ρ·b²·f(L/re)/(4π), with f from WilkensFunction. L and re must share
  /// units because only their ratio is used, and re = 0 makes the ratio infinite.
  /// </summary>
  internal static double MeanSquareStrainWilkens(double contrast, double rho,
    double burgers2, double re, double L)
  {
    return contrast * rho * burgers2 * WilkensFunction(L / re) / (4 * System.Math.PI);
  }

  /// <summary>
  /// Strain falls off as alpha/L plus a constant beta, scaled by the contrast; L = 0 yields an
  /// infinite result.
  /// </summary>
  internal static double MeanSquareStrainAdlerHouska(double contrast,
    double alpha, double beta, double L)
  {
    return contrast * (alpha / L + beta);
  }

  /// <summary>
  /// Builds a unit vector from the spherical angles (the z component uses theta only), converts it
  /// into lattice coordinates with G and lattice, and returns what MetricProduct gives for that
  /// vector and the same G.
  /// </summary>
  internal static double[] HklFromCartesianDirection(double theta, double phi,
    iMatrix G, byte lattice)
  {
    var vec =
      CrystallographyMethods.PointFromCartesianToLattice(
        new[] {1 * MathMethods.XFromPointSpherical(1, theta, phi),
          1 * MathMethods.YFromPointSpherical(1, theta, phi),
          1 * MathMethods.ZFromPointSpherical(1, theta)},
        G, lattice);
    return CrystallographyMethods.MetricProduct(vec, G);
  }

  /// <summary>
  /// Every strain computed through MeanSquareStrainWilkens goes through this choice of the
  /// simplified form, so changing it shifts all those results.
  /// </summary>
  internal static double WilkensFunction(double eta)
  {
    return WilkensFunctionSimplified(eta);
  }

  internal static double WilkensFunctionComplete(double eta)
  {
    // Piecewise in eta. Below 1 it mixes logarithmic, polynomial, square-root and Clausen-integral
    // terms of 2·asin(eta), and eta exactly 1 takes the second branch, which uses only 1/eta and
    // 1/eta² terms. eta = 0 divides by zero.
    return (eta < 1)
      ? 1.75   + 1.81082957473445363351 / eta + MathMethods.IntPow(eta, 2) / 6 -0.69314718055994528623 - System.Math.Log(eta) - eta * System.Math.Sqrt(1 - MathMethods.IntPow(eta, 2)) * (769 + 4 * MathMethods.IntPow(eta, 2) * (20.5 + MathMethods.IntPow(eta, 2))) / (180 * System.Math.PI * MathMethods.IntPow(eta, 2)) - 0.00176838825657661487 / MathMethods.IntPow(eta, 2) * ((45 - 180 * MathMethods.IntPow(eta, 2)) * MathMethods.ClausenIntegral(2 * System.Math.Asin(eta)) + 15 * System.Math.Asin(eta) * (11 + 4 * MathMethods.IntPow(eta, 2) * (10.5 + MathMethods.IntPow(eta, 2))+ (6 - 24 * MathMethods.IntPow(eta, 2)) * (0.69314718055994528623 + System.Math.Log(eta))))
      : 1.81082957473445363351 / eta   - 1 / MathMethods.IntPow(eta, 2) * (0.45833333333333333 + (0.69314718055994528623 + System.Math.Log(eta)) / 4);
  }

  internal static double WilkensFunctionSimplified(double eta)
  {
    // Splits at eta <= 1, so eta = 1 uses the first branch. That branch is a logarithm plus a
    // polynomial in eta and grows without bound as eta approaches 0 through -Log(eta); the second
    // branch decays like 1/eta.
    return (eta <= 1)
      ? 1.75 + MathMethods.IntPow(eta, 2) / 6 - System.Math.Log(2) - System.Math.Log(eta) - 0.0452707393683613466 * MathMethods.IntPow(eta, 3)
      : 1.81082957473445363351 / eta   - 1 / MathMethods.IntPow(eta, 2) * (0.6316201284733196 + 0.25 * System.Math.Log(eta));
  }

  /// <summary>
  /// Takes the first three list entries as h, k and l.
  /// </summary>
  internal static double InvariantLanvono(IList<int> hkl, IList<double> es,
      byte laue, byte axisChoice)
  {
    return InvariantLanvono(hkl[0], hkl[1], hkl[2], es, laue, axisChoice);
  }

  /// <summary>
  /// es must hold at least AmountParameterLanvono(laue) coefficients, in the order each branch
  /// reads them. An unknown laue code, or an axisChoice a branch does not handle, returns NaN
  /// instead of throwing.
  /// </summary>
  internal static double InvariantLanvono(double h, double k, double l,
    IList<double> es, byte laue, byte axisChoice)
  {
    switch (laue)
    {
      case 0:
        // Full set of 15 coefficients: three fourth powers, three doubled squared cross terms and
        // nine quadrupled terms with odd powers.
        return es[0] * MathMethods.IntPow(h, 4) + es[1] * MathMethods.IntPow(k, 4) + es[2] * MathMethods.IntPow(l, 4) +
          2 * (es[3] * MathMethods.IntPow(h, 2) * MathMethods.IntPow(k, 2) + es[4] * MathMethods.IntPow(k, 2) * MathMethods.IntPow(l, 2) + es[5] * MathMethods.IntPow(h, 2) * MathMethods.IntPow(l, 2)) +
          4 * (es[6] * MathMethods.IntPow(h, 3) * k + es[7] * MathMethods.IntPow(h, 3) * l + es[8] * h * MathMethods.IntPow(k, 3) + es[9] * MathMethods.IntPow(k, 3) * l + es[10] * h * MathMethods.IntPow(l, 3) + es[11] * k * MathMethods.IntPow(l, 3) + es[12] * MathMethods.IntPow(h, 2) * k * l +  es[13] * h * MathMethods.IntPow(k, 2) * l + es[14] * h * k * MathMethods.IntPow(l, 2));
      case 1:
        // axisChoice picks which index pair carries the odd terms: 0 couples h and l, 1 couples h
        // and k, 2 couples k and l.
        switch (axisChoice)
        {
          case 0:
            return es[0] * MathMethods.IntPow(h, 4) + es[1] * MathMethods.IntPow(k, 4) + es[2] * MathMethods.IntPow(l, 4) +
              2 * (es[3] * MathMethods.IntPow(h, 2) * MathMethods.IntPow(k, 2) + es[4] * MathMethods.IntPow(k, 2) * MathMethods.IntPow(l, 2) + es[5] * MathMethods.IntPow(h, 2) * MathMethods.IntPow(l, 2)) +
              4 * (es[6] * MathMethods.IntPow(h, 3) * l + es[7] * h * MathMethods.IntPow(l, 3)  + es[8] * h * MathMethods.IntPow(k, 2) * l);
          case 1:
            return es[0] * MathMethods.IntPow(h, 4) + es[1] * MathMethods.IntPow(k, 4) + es[2] * MathMethods.IntPow(l, 4) +
              2 * (es[3] * MathMethods.IntPow(h, 2) * MathMethods.IntPow(k, 2) + es[4] * MathMethods.IntPow(k, 2) * MathMethods.IntPow(l, 2) + es[5] * MathMethods.IntPow(h, 2) * MathMethods.IntPow(l, 2)) +
              4 * (es[6] * MathMethods.IntPow(h, 3) * k + es[7] * h * MathMethods.IntPow(k, 3) + es[8] * h * k * MathMethods.IntPow(l, 2));
          case 2:
            return es[0] * MathMethods.IntPow(h, 4) + es[1] * MathMethods.IntPow(k, 4) + es[2] * MathMethods.IntPow(l, 4) +
              2 * (es[3] * MathMethods.IntPow(h, 2) * MathMethods.IntPow(k, 2) + es[4] * MathMethods.IntPow(k, 2) * MathMethods.IntPow(l, 2) + es[5] * MathMethods.IntPow(h, 2) * MathMethods.IntPow(l, 2)) +
              4 * (es[6] * MathMethods.IntPow(k, 3) * l + es[7] * k * MathMethods.IntPow(l, 3)  + es[8] * MathMethods.IntPow(h, 2) * k * l);
          default:
            return double.NaN;
        }
      case 2:
        // Only the six even terms, so changing the sign of any single index leaves the value
        // unchanged.
        return es[0] * MathMethods.IntPow(h, 4) + es[1] * MathMethods.IntPow(k, 4) + es[2] * MathMethods.IntPow(l, 4) +
          2 * (es[3] * MathMethods.IntPow(h, 2) * MathMethods.IntPow(k, 2) + es[4] * MathMethods.IntPow(k, 2) * MathMethods.IntPow(l, 2) + es[5] * MathMethods.IntPow(h, 2) * MathMethods.IntPow(l, 2));
      case 3:
        // h and k share coefficients. es[4] multiplies the term h·k·(h² − k²), which changes sign
        // when h and k are swapped; laue 4 below drops it.
        return es[0] * (MathMethods.IntPow(h, 4) + MathMethods.IntPow(k, 4)) +
          es[1] * MathMethods.IntPow(l, 4) +
          2 * es[2] * MathMethods.IntPow(h, 2) * MathMethods.IntPow(k, 2) + 2 * es[3] * (MathMethods.IntPow(h, 2) + MathMethods.IntPow(k, 2)) * MathMethods.IntPow(l, 2) + 4 * es[4] * h * k * (MathMethods.IntPow(h, 2) - MathMethods.IntPow(k, 2));
      case 4:
        return es[0] * (MathMethods.IntPow(h, 4) + MathMethods.IntPow(k, 4)) +
          es[1] * MathMethods.IntPow(l, 4) +
          2 * es[2] * MathMethods.IntPow(h, 2) * MathMethods.IntPow(k, 2) + 2 * es[3] * (MathMethods.IntPow(h, 2) + MathMethods.IntPow(k, 2)) * MathMethods.IntPow(l, 2);
      case 5:
        switch (axisChoice)
        {
          case 0:
            // Builds on h² + hk + k² for axisChoice 0 and on h² − hk + k² for 1; axisChoice 2
            // instead treats h, k and l alike, with cyclic odd terms.
            return es[0] * MathMethods.IntPow(MathMethods.IntPow(h, 2) + h * k + MathMethods.IntPow(k, 2), 2) +
              2 * es[1] * (MathMethods.IntPow(h, 2) + h * k + MathMethods.IntPow(k, 2)) * MathMethods.IntPow(l, 2) + es[2] * MathMethods.IntPow(l, 4) +
              4.0 / 3.0 * es[3] * l * (MathMethods.IntPow(h, 3) + 3 * MathMethods.IntPow(h, 2) * k - MathMethods.IntPow(k, 3)) +
              4.0 / 3.0 * es[4] * l * (- MathMethods.IntPow(h, 3) + 3 * h * MathMethods.IntPow(k, 2) + MathMethods.IntPow(k, 3));
          case 1:
            return es[0] * MathMethods.IntPow(MathMethods.IntPow(h, 2) - h * k + MathMethods.IntPow(k, 2), 2) +
              2 * es[1] * (MathMethods.IntPow(h,2) - h * k + MathMethods.IntPow(k, 2)) * MathMethods.IntPow(l, 2) + es[2] * MathMethods.IntPow(l, 4) +
              4 * es[3] * (MathMethods.IntPow(h, 3) - 3 * h * MathMethods.IntPow(k, 2) + MathMethods.IntPow(k, 3)) * l + 4 * es[4] * h * k * l * (h - k);
          case 2:
            return es[0] * (MathMethods.IntPow(h, 4) + MathMethods.IntPow(k, 4) + MathMethods.IntPow(l, 4)) +
              2 * es[1] * (MathMethods.IntPow(h, 2) * MathMethods.IntPow(k, 2) + MathMethods.IntPow(h, 2) * MathMethods.IntPow(l, 2) + MathMethods.IntPow(k, 2) * MathMethods.IntPow(l, 2)) +
              4 * es[2] * (MathMethods.IntPow(h, 3) * k +  MathMethods.IntPow(k, 3) * l + h * MathMethods.IntPow(l, 3)) +
              4 * es[3] * (h * MathMethods.IntPow(k, 3) + MathMethods.IntPow(h, 3) * l +  k * MathMethods.IntPow(l, 3)) +
              4 * es[4] * (h * k * l * (h + k + l));
          default:
            return double.NaN;
        }

      case 6:
        // Codes 20, 21 and 22 share the branches of 0, 1 and 2, while 10 and 11 have their own odd
        // l terms.
        switch (axisChoice)
        {
          case 0:
          case 20:
            return es[0] * MathMethods.IntPow(MathMethods.IntPow(h, 2) + h * k + MathMethods.IntPow(k, 2), 2) +
              2 * es[1] * (MathMethods.IntPow(h, 2) + h * k + MathMethods.IntPow(k, 2)) * MathMethods.IntPow(l, 2) + es[2] * MathMethods.IntPow(l, 4) +
              4.0 / 3.0 * es[3] * l * (2 * MathMethods.IntPow(h, 3) - 2 * MathMethods.IntPow(k, 3) + 3 * MathMethods.IntPow(h, 2) * k - 3 * h * MathMethods.IntPow(k, 2));
          case 1:
          case 21:
            return es[0] * MathMethods.IntPow(MathMethods.IntPow(h, 2) - h * k + MathMethods.IntPow(k, 2), 2) +
              2 * es[1] * (MathMethods.IntPow(h,2) - h * k + MathMethods.IntPow(k, 2)) * MathMethods.IntPow(l, 2) + es[2] * MathMethods.IntPow(l, 4) +
              4 * es[3] * h * k * l * (h - k);
          case 2:
          case 22:
            return es[0] * (MathMethods.IntPow(h, 4) + MathMethods.IntPow(k, 4) + MathMethods.IntPow(l, 4)) +
              2 * es[1] * (MathMethods.IntPow(h, 2) * MathMethods.IntPow(k, 2) + MathMethods.IntPow(h, 2) * MathMethods.IntPow(l, 2) + MathMethods.IntPow(k, 2) * MathMethods.IntPow(l, 2)) +
              4 * es[2] * (h * k * (MathMethods.IntPow(h, 2) + MathMethods.IntPow(k, 2)) + h * l * (MathMethods.IntPow(h, 2) + MathMethods.IntPow(l, 2)) + k * l * (MathMethods.IntPow(k, 2) + MathMethods.IntPow(l, 2))) +
              4 * es[3] * (h * k * l * (h + k + l));
          case 10:
            return es[0] * MathMethods.IntPow(MathMethods.IntPow(h, 2) + h * k + MathMethods.IntPow(k, 2), 2) +
              2 * es[1] * (MathMethods.IntPow(h, 2) + h * k + MathMethods.IntPow(k, 2)) * MathMethods.IntPow(l, 2) + es[2] * MathMethods.IntPow(l, 4) +
              4.0 / 3.0 * es[3] * l * (2 * MathMethods.IntPow(h, 3) + 3 * MathMethods.IntPow(h, 2) * k - 3 * h * MathMethods.IntPow(k, 2) - 2 * MathMethods.IntPow(k, 3));
          case 11:
            return es[0] * MathMethods.IntPow(MathMethods.IntPow(h, 2) - h * k + MathMethods.IntPow(k, 2), 2) +
              2 * es[1] * (MathMethods.IntPow(h,2) - h * k + MathMethods.IntPow(k, 2)) * MathMethods.IntPow(l, 2) + es[2] * MathMethods.IntPow(l, 4) +
              es[3] * l * (4 * MathMethods.IntPow(h, 3) - 6 * MathMethods.IntPow(h, 2) * k - 6 * h * MathMethods.IntPow(k, 2) + 4 * MathMethods.IntPow(k, 3));
          default:
            return double.NaN;
        }
      case 7:
      // Laue 7 and 8 use only three coefficients with no odd terms, but still depend on the sign
      // convention chosen by axisChoice.
      case 8:
        switch (axisChoice)
        {
          case 0:
            return es[0] * MathMethods.IntPow(MathMethods.IntPow(h, 2) + MathMethods.IntPow(k, 2) + h * k, 2) +
              2 * es[1] * (MathMethods.IntPow(h, 2) + MathMethods.IntPow(k, 2) + h * k) * MathMethods.IntPow(l, 2) + es[2] * MathMethods.IntPow(l, 4);
          case 1:
            return es[0] * MathMethods.IntPow(MathMethods.IntPow(h, 2) - h * k + MathMethods.IntPow(k, 2), 2) +
              2 * es[1] * (MathMethods.IntPow(h, 2) - h * k + MathMethods.IntPow(k, 2)) * MathMethods.IntPow(l, 2) + es[2] * MathMethods.IntPow(l, 4);
          default:
            return double.NaN;
        }
      case 9:
      // Two-coefficient form symmetric in h, k and l. For example, es = [a, b] with (1,1,0) gives
      // 2a + 2b.
      case 10:
        return es[0] * (MathMethods.IntPow(h, 4) + MathMethods.IntPow(k, 4) + MathMethods.IntPow(l, 4)) +
            2 * es[1] * (MathMethods.IntPow(h, 2) * MathMethods.IntPow(k, 2) + MathMethods.IntPow(h, 2) * MathMethods.IntPow(l, 2) + MathMethods.IntPow(k, 2) * MathMethods.IntPow(l, 2));
      default:
        return double.NaN;
    }
  }

  internal static double LanvonoStrainAnisotropyFactor(int[] hkl,
      IList<double> es, byte laue, byte axisChoice, double d, double a)
  {
    // The guards return NaN instead of throwing. An unknown laue or axisChoice also ends as NaN,
    // because NaN < 0 is false and Sqrt(NaN) is NaN.
    if (hkl == null || es == null || a == 0 || double.IsNaN(d) ||
        double.IsNaN(a))
    {
      return double.NaN;
    }

    // For example, laue 10, es = [1, 0], hkl (1,0,0), d = 2 and a = 4 give 1 × 0.5⁴ = 0.0625,
    // whose root is 0.25.
    var value = InvariantLanvono(hkl, es, laue, axisChoice) *
                MathMethods.IntPow(d / a, 4);
    // A negative invariant would have no real root, so NaN marks it.
    return (value < 0) ? double.NaN : System.Math.Sqrt(value);
  }

  /// <summary>
  /// Counts match the highest es index each InvariantLanvono branch reads plus one; byte.MaxValue
  /// signals an unknown laue code.
  /// </summary>
  internal static byte AmountParameterLanvono(byte laue)
  {
    switch (laue)
    {
      case 0:
        return 15;
      case 1:
        return 9;
      case 2:
        return 6;
      case 3:
        return 5;
      case 4:
        return 4;
      case 5:
        return 5;
      case 6:
        return 4;
      case 7:
        return 3;
      case 8:
        return 3;
      case 9:
        return 2;
      case 10:
        return 2;
      default:
        return byte.MaxValue;
    }
  }

  /// <summary>
  /// Sum of fourth powers, for example (1,1,0) gives 2. The indices are cast to double before
  /// raising to powers.
  /// </summary>
  internal static double DislocationH1Lanvono(int[] hkl)
  {
    return MathMethods.IntPow((double)hkl[0], 4) + MathMethods.IntPow((double)hkl[1], 4) + MathMethods.IntPow((double)hkl[2], 4);
  }

    /// <summary>
    /// Numerator of DislocationH2 without the normalising denominator, for example (1,1,1) gives 3,
    /// so it grows with the size of the indices.
    /// </summary>
    internal static double DislocationH2Lanvono(int[] hkl)
  {
    double h = hkl[0];
    double k = hkl[1];
    double l = hkl[2];
    return MathMethods.IntPow(h, 2) * MathMethods.IntPow(k, 2) +
      MathMethods.IntPow(h, 2) * MathMethods.IntPow(l, 2) +
      MathMethods.IntPow(k, 2) * MathMethods.IntPow(l, 2);
  }
}
