using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;

namespace Torritix.UnifiedAgent.DynamicObjectGenerator
{
    public static class AssemblyCreator
    {
        /// <summary>
        /// An assembly that only lives in memory.
        /// </summary>
        public static IAssemblyCreator CreateAssemblyCreator(string assemblyName)
        {
            return new DynamicAssemblyCreator(AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(assemblyName), AssemblyBuilderAccess.Run), null, null);
        }

        /// <summary>
        /// An assembly that can be saved as fileName into directory. Its types are loaded from the
        /// saved image, each class into its own load context. Its simple name gets the file's
        /// extension, so it differs from an assembly it references (in a load context a reference
        /// bearing the assembly's own name resolves to itself).
        /// </summary>
        public static IAssemblyCreator CreateAndSaveWithSymbolsAssemblyCreator(string assemblyName, string fileName, string directory)
        {
            var name = new AssemblyName(assemblyName);
            name.Name += Path.GetExtension(fileName);
            return new DynamicAssemblyCreator(new PersistedAssemblyBuilder(name, typeof(object).Assembly), fileName, directory);
        }
    }

    internal sealed class DynamicAssemblyCreator : IAssemblyCreator
    {
        private const string IgnoresAccessChecksToAttributeName = "System.Runtime.CompilerServices.IgnoresAccessChecksToAttribute";

        private readonly AssemblyBuilder _AssemblyBuilder;
        private readonly string _FileName;
        private readonly string _Directory;
        private readonly HashSet<string> _AccessedAssemblies = new HashSet<string>();
        private ConstructorInfo _IgnoresAccessChecksToConstructor;
        private byte[] _Image;

        internal DynamicAssemblyCreator(AssemblyBuilder assemblyBuilder, string fileName, string directory)
        {
            _AssemblyBuilder = assemblyBuilder;
            _FileName = fileName;
            _Directory = directory;
            Module = assemblyBuilder.DefineDynamicModule(assemblyBuilder.GetName().Name);
        }

        internal ModuleBuilder Module { get; }

        public IClassCreator CreateClass(string className)
        {
            return new ClassCreator(this, className);
        }

        public void Save(string fileName)
        {
            if (_AssemblyBuilder is not PersistedAssemblyBuilder)
            {
                throw new InvalidOperationException($"The assembly {_AssemblyBuilder.GetName().Name} was not created to be saved");
            }
            File.WriteAllBytes(Path.Combine(_Directory, string.IsNullOrEmpty(fileName) ? _FileName : fileName), GetImage());
        }

        /// <summary>
        /// Returns the type that can be instantiated for a created type: the type itself, or for
        /// a saved assembly the type loaded from its image. A saved assembly holds one class, as
        /// its image is made once.
        /// </summary>
        internal Type GetRunnableType(Type createdType)
        {
            if (_AssemblyBuilder is not PersistedAssemblyBuilder)
            {
                return createdType;
            }
            var loadContext = new AssemblyLoadContext(_AssemblyBuilder.GetName().Name + "_" + Guid.NewGuid().ToString("N"));
            return loadContext.LoadFromStream(new MemoryStream(GetImage())).GetType(createdType.FullName, true);
        }

        /// <summary>
        /// Lets the generated code use a non-public member of another assembly, by marking this
        /// assembly with IgnoresAccessChecksTo that assembly. Must be called before the type that
        /// uses the member is created.
        /// </summary>
        internal void AllowAccessTo(MethodBase member)
        {
            var assembly = member.DeclaringType.Assembly;
            if (assembly == _AssemblyBuilder || (member.IsPublic && member.DeclaringType.IsVisible) || !_AccessedAssemblies.Add(assembly.GetName().Name))
            {
                return;
            }
            _IgnoresAccessChecksToConstructor ??= DefineIgnoresAccessChecksToAttribute();
            // A saved assembly gets the attribute when its image is made: PersistedAssemblyBuilder
            // writes assembly attributes whose constructor is its own with a null token.
            if (_AssemblyBuilder is not PersistedAssemblyBuilder)
            {
                _AssemblyBuilder.SetCustomAttribute(new CustomAttributeBuilder(_IgnoresAccessChecksToConstructor, new object[] { assembly.GetName().Name }));
            }
        }

        private ConstructorInfo DefineIgnoresAccessChecksToAttribute()
        {
            // The runtime honours this attribute by name; it is not part of the framework.
            var typeBuilder = Module.DefineType(IgnoresAccessChecksToAttributeName, TypeAttributes.NotPublic | TypeAttributes.Sealed, typeof(Attribute));
            var usage = typeof(AttributeUsageAttribute);
            typeBuilder.SetCustomAttribute(new CustomAttributeBuilder(usage.GetConstructor(new[] { typeof(AttributeTargets) }), new object[] { AttributeTargets.Assembly },
                new[] { usage.GetProperty(nameof(AttributeUsageAttribute.AllowMultiple)) }, new object[] { true }));
            var constructor = typeBuilder.DefineConstructor(MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
                CallingConventions.Standard, new[] { typeof(string) });
            constructor.DefineParameter(1, ParameterAttributes.None, "assemblyName");
            var il = constructor.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(Attribute).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, Type.EmptyTypes));
            il.Emit(OpCodes.Ret);
            var createdType = typeBuilder.CreateType();
            return createdType is TypeBuilder ? constructor : createdType.GetConstructor(new[] { typeof(string) });
        }

        /// <summary>
        /// The saved assembly, with its portable PDB embedded.
        /// </summary>
        private byte[] GetImage()
        {
            if (_Image == null)
            {
                var metadata = ((PersistedAssemblyBuilder)_AssemblyBuilder).GenerateMetadata(out var ilStream, out var fieldData, out var pdbMetadata);
                foreach (var assemblyName in _AccessedAssemblies)
                {
                    var value = new BlobBuilder();
                    value.WriteUInt16(1);
                    value.WriteSerializedString(assemblyName);
                    value.WriteUInt16(0);
                    metadata.AddCustomAttribute(EntityHandle.AssemblyDefinition, MetadataTokens.MethodDefinitionHandle(_IgnoresAccessChecksToConstructor.MetadataToken), metadata.GetOrAddBlob(value));
                }
                var pdb = new PortablePdbBuilder(pdbMetadata, metadata.GetRowCounts(), default);
                var pdbBlob = new BlobBuilder();
                var pdbId = pdb.Serialize(pdbBlob);
                var debugDirectory = new DebugDirectoryBuilder();
                debugDirectory.AddCodeViewEntry(Path.ChangeExtension(_FileName, ".pdb"), pdbId, pdb.FormatVersion);
                debugDirectory.AddEmbeddedPortablePdbEntry(pdbBlob, pdb.FormatVersion);
                var peBuilder = new ManagedPEBuilder(PEHeaderBuilder.CreateLibraryHeader(), new MetadataRootBuilder(metadata), ilStream, fieldData, debugDirectoryBuilder: debugDirectory);
                var image = new BlobBuilder();
                peBuilder.Serialize(image);
                _Image = image.ToArray();
            }
            return _Image;
        }
    }
}
