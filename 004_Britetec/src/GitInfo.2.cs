/*
 * Empty class with only a parameterless constructor and no members.
 */
using Britetec.Models;

namespace Britetec
{
    public sealed class GitInfo
    {
        public GitInfo()
        {

        }
    }
}
