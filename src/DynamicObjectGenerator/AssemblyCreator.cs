using System;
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
        private readonly AssemblyBuilder _AssemblyBuilder;
        private readonly string _FileName;
        private readonly string _Directory;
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
            File.WriteAllBytes(Path.Combine(_Directory, _FileName), GetImage());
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
        /// The saved assembly, with its portable PDB embedded.
        /// </summary>
        private byte[] GetImage()
        {
            if (_Image == null)
            {
                var metadata = ((PersistedAssemblyBuilder)_AssemblyBuilder).GenerateMetadata(out var ilStream, out var fieldData, out var pdbMetadata);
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
