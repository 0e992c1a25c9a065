// Stand-in for the agent framework's reflection helpers on Type.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft;

namespace Torritix.Client.Framework.Common
{
    public static class TypeExtensionMethods
    {
        /// <summary>
        /// The full names of the type itself, its base classes (less object) and all its interfaces:
        /// every type it can be asked for as.
        /// </summary>
        public static List<string> GetAllTypes(this Type type)
        {
            Requires.NotNull(type, nameof(type));
            var types = new List<Type>();
            for (var current = type; current != null && current != typeof(object); current = current.BaseType)
            {
                types.Add(current);
            }
            types.AddRange(type.GetInterfaces());
            return types.Select(t => t.FullName).Where(name => name != null).Distinct().ToList();
        }

        /// <summary>
        /// Walks the base classes of <paramref name="type"/> for <paramref name="baseType"/>; a generic
        /// type definition matches any of its constructed types.
        /// </summary>
        public static bool TryGetBaseType(this Type type, Type baseType, out Type found)
        {
            Requires.NotNull(type, nameof(type));
            Requires.NotNull(baseType, nameof(baseType));
            for (var current = type.BaseType; current != null; current = current.BaseType)
            {
                if (current == baseType ||
                    (baseType.IsGenericTypeDefinition && current.IsGenericType && current.GetGenericTypeDefinition() == baseType))
                {
                    found = current;
                    return true;
                }
            }
            found = null;
            return false;
        }

        /// <summary>
        /// A new list without the types that another type in the list derives from or implements,
        /// so only the most derived types remain, in their order.
        /// </summary>
        public static List<Type> RemoveTypesThatAreInherited(this List<Type> types)
        {
            Requires.NotNull(types, nameof(types));
            var distinct = types.Distinct().ToList();
            return distinct.Where(t => !distinct.Any(other => other != t && t.IsAssignableFrom(other))).ToList();
        }
    }
}
