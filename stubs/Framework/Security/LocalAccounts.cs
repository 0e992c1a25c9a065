// Stand-in for the agent framework's well-known local accounts. Security identifiers are
// Windows-only: reading these elsewhere throws PlatformNotSupportedException.
using System.Security.Principal;

namespace Torritix.Client.Framework.Security
{
    public static class LocalAccounts
    {
        public static class Groups
        {
            public static SecurityIdentifier BuiltinUsersSid => new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        }

        public static class Users
        {
            public static SecurityIdentifier LocalSystemSid => new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        }
    }
}
