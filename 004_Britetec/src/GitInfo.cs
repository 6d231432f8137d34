/*
 * Empty sealed class with only a public parameterless constructor and no state.
 */
namespace Britetec
{
	public sealed class GitInfo
	{
		public GitInfo() { }
	}
}
