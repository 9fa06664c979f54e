/*
 * Looks up a wavelength by radiation type or by its name; the string overload parses the name and
 * returns 0 when parsing fails.
 */
using Pelrenia.Math;

namespace Pelrenia.Objects.Diffraction {
	public static class Utilities {
		public enum RadiationType : byte { Cu, Co, Mo, Ag }
		/// <summary>
		/// Indexed by the enum's byte value, so entries must stay in Cu, Co, Mo, Ag order.
		/// </summary>
		public static double[] RadiationWavelength = [1.54056, 1.79026, 0.71073, 0.5608];

		public static double GetWavelength(string radiation) {
			if (System.Enum.TryParse(radiation, out RadiationType e))
				return GetWavelength(e);
			return 0;
		}

		public static double GetWavelength(RadiationType radiation) {
			byte e = (byte)radiation;
			return RadiationWavelength[e];
		}
	}
}
