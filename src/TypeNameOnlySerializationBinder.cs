using Torritix.Client.Framework.Common;
using Microsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// A custom ISerializationBinder that avoids adding the assembly name to serialized messages.
    /// (Using the assembly qualified type name interrupts backwards compatibility as assembly
    /// names are strong named to the version number.)
    /// </summary>
    public sealed class TypeNameOnlySerializationBinder : ISerializationBinder
    {
        private readonly ILog _Logger;

        public TypeNameOnlySerializationBinder(ILog logger)
        {
            Requires.NotNull(logger, nameof(logger));
            _Logger = logger;
        }

        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            // We'll allow the fully qualified type name as the serialized type.
            typeName = serializedType.FullName;
            // Returns the full assembly name, and CreatePeerRpc's Simple format strips the version
            // details when writing.
            assemblyName = serializedType.Assembly.FullName;
        }

        /// <summary>
        /// Type.GetType returns null rather than throwing on an unknown name. The BaseType parser
        /// then searches the loaded assemblies.
        /// </summary>
        public Type BindToType(string assemblyName, string typeName)
        {
            Requires.NotNullOrEmpty(typeName, nameof(typeName));
            string currentTypeName = string.Empty;
            if (!string.IsNullOrEmpty(assemblyName))
            {
                currentTypeName = typeName + ", " + assemblyName;
            }
            else
            {
                currentTypeName = typeName;
            }

            Type type = Type.GetType(currentTypeName);
            if (type == null)
            {
                type = GetTypeWithReferencedAssemblies(currentTypeName, _Logger);
            }

            if (type == null)
            {
                // A null result is still returned to the serializer after the name is traced.
                _Logger.Trace($"[{nameof(TypeNameOnlySerializationBinder)}] => Failed to find type: \"{typeName}\"");
            }

            return type;
        }

        private static Type GetTypeWithReferencedAssemblies(string typeName, ILog log)
        {
            Type result = null;
            Type type = Type.GetType(typeName);
            if (type == null)
            {
                BaseType parsedType = BaseType.TryParse(typeName, log);
                if (parsedType != null && parsedType.TryGetType(out type, log))
                {
                    result = type;
                }
            }

            return result;
        }
    }
}
