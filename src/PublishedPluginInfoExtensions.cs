using Torritix.Client.Framework.Common;
using Torritix.UnifiedAgent.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Microsoft;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// Every method resolves the type names again on each call; nothing is cached.
    /// </summary>
    public static class PublishedPluginInfoExtensions
    {
        /// <summary>
        /// Finds a list of types associated with the exposed interfaces.
        /// </summary>
        /// <param name="pluginInfo">the plugin info class to use.</param>
        /// <param name="typesNotFound">the types which could not be found.</param>
        /// <param name="log">optional logger for tracing.</param>
        /// <returns>a list of exposed interface types.</returns>
        public static List<Type> GetExposedInterfaceTypes(this PublishedPluginInfo pluginInfo, out List<string> typesNotFound, ILog log)
        {
            // Flattens the ToTypes values: each exposed type followed by its interfaces. An
            // interface shared by two exposed types appears twice. Unresolved names show up only
            // in typesNotFound.
            Requires.NotNull(pluginInfo, nameof(pluginInfo));

            List<Type> exposedInterfaceTypes = new List<Type>();

            var dict = ToTypes(pluginInfo, out typesNotFound, log);

            // build a digested view of the exposed interfaces and concrete implementations
            foreach (var item in dict.Values)
            {
                exposedInterfaceTypes.AddRange(item);
            }

            return exposedInterfaceTypes;
        }

        /// <summary>
        /// Creates a dictionary with all types referenced in the pluginInfo
        /// </summary>
        /// <param name="pluginInfo">the pluginInfo to use.</param>
        /// <param name="typesNotFound">the types not found list.</param>
        /// <param name="log">optional logger for tracing.</param>
        /// <returns>a dictionary with the type the interfaces.</returns>
        public static Dictionary<Type, List<Type>> ToTypes(this PublishedPluginInfo pluginInfo, out List<string> typesNotFound, ILog log)
        {
            Requires.NotNull(pluginInfo, nameof(pluginInfo));

            // Always starts empty and keeps the original strings that did not resolve.
            typesNotFound = new List<string>();

            System.Collections.Generic.Dictionary<System.Type, System.Collections.Generic.List<System.Type>> typeDict
                = new System.Collections.Generic.Dictionary<System.Type, System.Collections.Generic.List<System.Type>>();

            // create list of all exposed types based on string
            foreach (var type in pluginInfo.ExposedTypesFQN)
            {
                System.Collections.Generic.List<Type> allExposedTypes = new System.Collections.Generic.List<Type>();

                Type exposedType = TypeExtensions.GetTypeFromAssemblies(type, log);
                if (exposedType != null)
                {
                    // The exposed type comes first, then every interface it implements, including
                    // inherited ones.
                    allExposedTypes.Add(exposedType);
                    allExposedTypes.AddRange(exposedType.GetInterfaces().ToList());

                    // When two names resolve to the same type, only the first list is kept. The
                    // duplicate is neither stored nor reported as missing.
                    if (!typeDict.Keys.Contains(exposedType))
                    {
                        typeDict.Add(exposedType, allExposedTypes);
                    }
                }
                else
                {
                    typesNotFound.Add(type);
                }
            }

            return typeDict;
        }

        /// <summary>
        /// Generates a string to uniquely identify the type in the pluginInfo.
        /// </summary>
        /// <param name="pluginInfo">the pluginInfo to use.</param>
        /// <param name="type">the type to use.</param>
        /// <returns>a name string for the type.</returns>
        public static string GenNameTransform(this PublishedPluginInfo pluginInfo, Type type)
        {
            Requires.NotNull(pluginInfo, nameof(pluginInfo));
            Requires.NotNull(type, nameof(type));

            // Builds "PluginId:FullName:" with a trailing colon. Example: PluginId
            // 1b4e28ba-2fa1-11d2-883f-0016d3cca427 and System.IDisposable give
            // "1b4e28ba-2fa1-11d2-883f-0016d3cca427:System.IDisposable:".
            var name = string.Concat(pluginInfo.PluginId.ToString(), ":", type.FullName, ":");

            return name;
        }

        /// <summary>
        /// Checks if an interface or inherited class is in the exposed types of the pluginInfo.
        /// </summary>
        /// <param name="pluginInfo">the plugin info class to use.</param>
        /// <param name="type">the type to look for.</param>
        /// <param name="log">optional logger for tracing.</param>
        /// <returns>true if the interface or inherited class is in the exposed types, false otherwise.</returns>
        public static bool IsAssignableFrom(this PublishedPluginInfo pluginInfo, Type type, ILog log)
        {
            Requires.NotNull(pluginInfo, nameof(pluginInfo));
            Requires.NotNull(type, nameof(type));

            // Exposed names that do not resolve are ignored here, so a missing type only narrows
            // the match.
            List<Type> availableInterfaces = GetExposedInterfaceTypes(pluginInfo, out List<string> typesNotFound, log);

            if (availableInterfaces.Count == 0)
            {
                return false;
            }

            foreach (var availableInterface in availableInterfaces)
            {
                // True when type is an entry itself or one of its base types or interfaces.
                if (type.IsAssignableFrom(availableInterface))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks if an interface type is exposed by the plug-in, exposed types under plugin and implemented interfaces should be checked
        /// </summary>
        /// <param name="pluginInfo">the plugin info class to user.</param>
        /// <param name="interfaceType">the interface type to check.</param>
        /// <returns>true if the interface type is implemented by the plug-in, false otherwise</returns>
        public static bool HasInterface(this PublishedPluginInfo pluginInfo, string interfaceType)
        {
            // A pure string match with no type loading. interfaceType must equal an entry of
            // ExposedTypes or AllImplementedTypes exactly, compared ordinally and
            // case-sensitively.
            Requires.NotNull(pluginInfo, nameof(pluginInfo));
            Requires.NotNullOrEmpty(interfaceType, nameof(interfaceType));

            List<string> allInterfaces = new List<string>();

            allInterfaces.AddRange(pluginInfo.ExposedTypes);
            foreach (var item in pluginInfo.AllImplementedTypes.Values)
            {
                allInterfaces.AddRange(item);
            }

            return allInterfaces.Contains(interfaceType);
        }

        /// <summary>
        /// Checks a PublishedPluginInfo for valid input. ExposedTypes SHOULDN'T be null, emtpy, or invalid, but not verifying as of now.
        /// </summary>
        /// <param name="publishedPluginInfo">the publishedPluginInfo to validate.</param>
        /// <param name="log">optional logger for tracking.</param>
        /// <returns>True if the check passed, or false otherwise.</returns>
        public static bool IsValid(this PublishedPluginInfo publishedPluginInfo, ILog log)
        {
            Requires.NotNull(publishedPluginInfo, nameof(publishedPluginInfo));

            // Every check runs even after one fails, so all problems are traced in one pass.
            bool result = true;

            if (publishedPluginInfo.PluginId == Guid.Empty)
            {
                log?.Trace($"{nameof(IsValid)} - {nameof(PublishedPluginInfo.PluginId)} was {Guid.Empty}");
                result = false;
            }

            if (string.IsNullOrWhiteSpace(publishedPluginInfo.PluginName))
            {
                log?.Trace($"{nameof(IsValid)} - PluginName was null or whitespace");
                result = false;
            }

            if (string.IsNullOrWhiteSpace(publishedPluginInfo.AssemblyName))
            {
                log?.Trace($"{nameof(IsValid)} - AssemblyName was null or whitespace");
                result = false;
            }

            if (string.IsNullOrWhiteSpace(publishedPluginInfo.ClassName))
            {
                log?.Trace($"{nameof(IsValid)} - ClassName was null or whitespace");
                result = false;
            }

            // Version.TryParse needs two to four numeric parts: "1.0" passes, while "1" and "1.x"
            // fail.
            if (publishedPluginInfo.APIVersion == null || string.IsNullOrWhiteSpace(publishedPluginInfo.APIVersion) || !Version.TryParse(publishedPluginInfo.APIVersion, out Version _))
            {
                log?.Trace($"{nameof(IsValid)} - {nameof(PublishedPluginInfo.APIVersion)} was an invalid version");
                result = false;
            }

            if (result)
                log?.Trace($"{nameof(IsValid)} - validated PublishedPluginInfo");

            return result;
        }

        /// <summary>
        /// Performs the validation and retrieval of types, returns a list of lists for the referenced interfaces.
        /// Throws exceptions if a type is not found or a type is not implemented by the referenced object.
        /// </summary>
        /// <param name="pluginInfo">the plugin info class to use.</param>
        /// <param name="plugin">the object to use for type and interface listing.</param>
        /// <param name="log">optional logger for tracing.</param>
        /// <returns>a dictionary referencing the type, and a list with all of its interfaces.</returns>
        public static System.Collections.Generic.Dictionary<System.Type, System.Collections.Generic.List<System.Type>> ValidateAndRetrieveTypes(this PublishedPluginInfo pluginInfo, object plugin, ILog log)
        {
            System.Collections.Generic.Dictionary<System.Type, System.Collections.Generic.List<System.Type>> dict = ToTypes(pluginInfo, out List<string> typesNotFound, log);

            // Missing types throw before any implementation check, so the two exceptions are never
            // reported together.
            if (typesNotFound.Count != 0)
            {
                throw new TypesNotFoundException(typesNotFound, "Could not find all types specified in PublishedPluginInfo when attempting to publish a plugin.");
            }

            List<string> typesNotImplemented = new List<string>();

            // check if all the listed types in ExposedTypes actually are exposed by the plugin
            var allExposedTypes = pluginInfo.GetExposedInterfaceTypes(out List<string> _, log);
            // Every entry, including the exposed type that ToTypes puts first, must be an
            // interface the plugin's runtime type implements. An exposed class is therefore always
            // listed as not implemented.
            foreach (var exposedType in allExposedTypes)
            {
                Type pluginType = plugin.GetType();

                // if exposed types are not interface
                if (!exposedType.IsInterface || !exposedType.IsAssignableFrom(pluginType))
                {
                    typesNotImplemented.Add(exposedType.FullName);
                }
            }

            if (typesNotImplemented.Count > 0)
            {
                throw new TypesNotImplementedException(typesNotImplemented, "Some plugin exposed" +
                    " types were not interfaces or where not implemented by the object provided.");
            }

            return dict;
        }
    }
}
