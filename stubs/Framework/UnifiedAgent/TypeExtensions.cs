// Stand-in for the unified agent's type lookup by name across the loaded assemblies.
using System;
using System.Linq;
using System.Reflection;
using Torritix.Client.Framework.Common;

namespace Torritix.UnifiedAgent
{
    public static class TypeExtensions
    {
        /// <summary>
        /// Finds a type by full or assembly-qualified name (generic arguments included) in the loaded
        /// assemblies, dynamic ones too; an assembly named but not loaded is loaded. Null when not found.
        /// </summary>
        public static Type GetTypeFromAssemblies(string typeName, ILog log)
        {
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return null;
            }
            try
            {
                var type = Type.GetType(typeName, FindAssembly, FindType, false);
                if (type == null)
                {
                    log?.Trace($"{nameof(GetTypeFromAssemblies)} - Type \"{typeName}\" was not found.");
                }
                return type;
            }
            catch (Exception ex)
            {
                log?.Trace(ex, $"{nameof(GetTypeFromAssemblies)} - Looking up \"{typeName}\" failed.");
                return null;
            }
        }

        private static Assembly FindAssembly(AssemblyName name)
        {
            var loaded = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, name.Name, StringComparison.OrdinalIgnoreCase));
            if (loaded != null)
            {
                return loaded;
            }
            try
            {
                return Assembly.Load(name);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Type FindType(Assembly assembly, string name, bool ignoreCase)
        {
            if (assembly != null)
            {
                return assembly.GetType(name, false, ignoreCase);
            }
            return AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(name, false, ignoreCase))
                .FirstOrDefault(t => t != null);
        }
    }
}
