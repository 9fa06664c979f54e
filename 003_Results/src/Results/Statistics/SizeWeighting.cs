namespace Pelrenia.Objects.Profiles
{
	/// <summary>The weight applied to each contribution.</summary>
	public enum SizeWeighting
	{
		/// <summary>
		/// Values are explicit and skip 1, so casting 1 gives an undefined member.
		/// </summary>
		Number = 0,

		Area = 2,

		Volume = 3
	}
}
