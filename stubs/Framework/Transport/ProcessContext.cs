// Stand-in for the agent framework's process validation context: holds the two flags it is
// given. Caller validation is Windows-only, so nothing reads them here.
namespace Torritix.RPC.Transport.Security
{
    public class ProcessContext
    {
        private readonly bool _Elevated;
        private readonly bool _RpmVersionAboveOne;

        public ProcessContext(bool elevated, bool rpmVersionAboveOne)
        {
            _Elevated = elevated;
            _RpmVersionAboveOne = rpmVersionAboveOne;
        }
    }
}
