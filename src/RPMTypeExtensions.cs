/*
 * Builds the ExposedTypeInfo record for a Type from its assembly-qualified name, full name and the
 * related types from GetAllTypes. It also records whether unelevated callers may use the type,
 * which defaults to false.
 */
using System;
using Torritix.Client.Framework.Common;
using Torritix.UnifiedAgent.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    public static class RPMTypeExtensions
    {
        public static ExposedTypeInfo GetExposedTypeInfo(this Type type, bool allowUnelevated = false)
        {
            return new ExposedTypeInfo()
            {
                ExposedTypeFQN = type.AssemblyQualifiedName,
                ExposedType = type.FullName,
                ParentTypes = type.GetAllTypes(),
                AllowUnelevated = allowUnelevated
            };
        }
    }
}
