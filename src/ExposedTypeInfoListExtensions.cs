/*
 * Appends one ExposedTypeInfo per given Type to a list, either with the default elevation setting
 * or marked as allowed for unelevated callers. Each type is converted in its own try block, so a
 * type that fails is logged and skipped while the others are still added. The log is optional.
 */
using System;
using System.Collections.Generic;
using Torritix.Client.Framework.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Microsoft;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    public static class ExposedTypeInfoListExtensions
    {
       
        public static void AddElevatedTypes(this IList<ExposedTypeInfo> exposedTypeInfos, IList<Type> types, ILog log = null)
        {
            // Only the target list is checked; types is not, so a null types list fails at the
            // foreach rather than with a Requires message.
            Requires.NotNull(exposedTypeInfos, nameof(exposedTypeInfos));
            foreach (var type in types)
            {
                try
                {
                    log?.Verbose("AddElevatedTypes - Adding type " + type.FullName);
                    exposedTypeInfos.Add(type.GetExposedTypeInfo());
                }
                catch
                {
                    log?.Error("Failed to add type " + type.FullName);
                }
            }
        }

        public static void AddUnelevatedType(this IList<ExposedTypeInfo> exposedTypeInfos, IList<Type> types, ILog log = null)
        {
            Requires.NotNull(exposedTypeInfos, nameof(exposedTypeInfos));
            foreach (var type in types)
            {
                try
                {
                    log?.Verbose("AddUnelevatedType - Adding type " + type.FullName);
                    // allowUnelevated: true is the only difference from AddElevatedTypes.
                    exposedTypeInfos.Add(type.GetExposedTypeInfo(allowUnelevated: true));
                }
                catch
                {
                    log?.Error("Failed to add type " + type.FullName);
                }
            }
        }
    }
}
