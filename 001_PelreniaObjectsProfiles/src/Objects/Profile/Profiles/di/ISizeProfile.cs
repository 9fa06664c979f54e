/*
 * Declares two size queries, GetSize and GetApparentSize, each taking profile info plus the
 * experimental, phase and reflection carriers and returning a value paired with its error.
 */
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles
{
	public interface ISizeProfile
	{
		(double Size, double Erro) GetSize(ProfileInfo info,
		CarrierExperimental carrierExp,
		CarrierPhase carrierPha,
		CarrierReflection carrierRef);

		(double ApparentSize, double Erro) GetApparentSize(ProfileInfo info,
			CarrierExperimental carrierExp,
			CarrierPhase carrierPha,
			CarrierReflection carrierRef);
	}
}
