/*
 * Declares one read-only boolean property, IsAnis, for implementers to expose.
 */
namespace Pelrenia.Objects.Profiles
{
	public interface IMStructureAnis
	{
		public bool IsAnis { get; }
	}
}
