// Stand-in for the agent framework's process validation context: takes the two flags and does
// not keep them, as caller validation is Windows-only.
namespace Torritix.RPC.Transport.Security
{
    public class ProcessContext
    {
        public ProcessContext(bool elevated, bool rpmVersionAboveOne)
        {
        }
    }
}
