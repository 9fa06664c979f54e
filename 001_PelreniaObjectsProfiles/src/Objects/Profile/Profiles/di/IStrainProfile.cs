/*
 * Declares RMS and maximum strain queries that take profile info plus the experimental, phase and
 * reflection carriers, each returning the strain paired with an error.
 */
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles
{
	public interface IStrainProfile
	{
		(double Strain, double Erro) GetStrainRMS(ProfileInfo info,
			CarrierExperimental carrierExp,
			CarrierPhase carrierPha,
			CarrierReflection carrierRef);

		(double Strain, double Erro) GetStrainMax(ProfileInfo info,
			CarrierExperimental carrierExp,
			CarrierPhase carrierPha,
			CarrierReflection carrierRef);
	}
}
