namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    using System;
    using System.Linq;
    using Microsoft;

    internal static class DynamicPluginExtensions
    {
        /// <summary>
        /// Converts the provided type to its proxy field name alternative string by removing all non alphanumeric chars.
        /// </summary>
        /// <param name="type">Type for which to convert the name.</param>
        /// <returns>Converted string.</returns>
        public static string ProxyFieldNameFromType(this Type type)
        {
            Requires.NotNull(type, nameof(type));
            // The leading underscore keeps the name a valid identifier even when the full name
            // starts with a digit. For example, "A.B`1" becomes "_AB1". Distinct types can map to
            // the same name.
            return "_" + new string((from x in type.FullName where char.IsLetterOrDigit(x) select x).ToArray());
        }
    }
}
