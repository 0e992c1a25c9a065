using System;
using System.Linq;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// Defines extension methods to work with registrations
    /// </summary>
    public static class RegistrationExtensions
    {
        /// <summary>
        /// Converts a registration key to an <see cref="Guid"/>
        /// </summary>
        /// <param name="regKey">registration key</param>
        /// <returns>new registration id</returns>
        public static Guid RegKeyToGuidId(this string regKey)
        {
            // Only the last segment, separated by a backslash or a slash, is the id, so
            // "Root\RPMRegistration\{guid}\" yields "{guid}".
            var possibleId = regKey.TrimEnd('\\', '/').Split('\\', '/').Last();
            if (!Guid.TryParse(possibleId, out Guid registrationId))
            {
                // Callers loading registrations catch this and drop the entry, so a non-Guid key
                // never becomes a registration.
                throw new FormatException("Parsed registration ID from registration key did not result in a Guid. Candidate was: \"" + possibleId + "\"");
            }
            return registrationId;
        }
        /// <summary>
        /// Converts a registration key to a <see cref="string"/> id
        /// </summary>
        /// <param name="regKey">registration key</param>
        /// <returns>new registration id</returns>
        public static string RegKeyToStringId(this string regKey)
        {
            // Same segment rule as RegKeyToGuidId, but the result is returned without checking
            // that it parses as a Guid.
            var possibleId = regKey.TrimEnd('\\', '/').Split('\\', '/').Last();
            return possibleId;
        }
    }
}
