/*
 * Emits a class in two phases. ClassCreator gathers the type attributes, base type and interfaces.
 * Its first Produce only moves on to the interface stage. Its second Produce calls DefineType on
 * the assembly's module, after which those settings are fixed. ClassBodyCreator then hands out
 * creators for attributes, fields, constructors, methods and events. It records defined fields by
 * name and methods by signature, so duplicates are rejected and method calls can be resolved. All
 * members must be added before its Produce creates the main type and then each helper type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Torritix.UnifiedAgent.DynamicObjectGenerator
{
    internal sealed class ClassCreator : IClassCreator, IClassInterfaceCreator
    {
        private readonly DynamicAssemblyCreator _Assembly;
        private readonly string _ClassName;
        private readonly List<Type> _Interfaces = new List<Type>();
        /// <summary>
        /// TypeAttributes.Class alone leaves the class non-public unless PublicClass is called.
        /// </summary>
        private TypeAttributes _Attributes = TypeAttributes.Class;
        /// <summary>
        /// The class derives from object unless InheritsFrom is called; the last call wins.
        /// </summary>
        private Type _BaseType = typeof(object);

        internal ClassCreator(DynamicAssemblyCreator assembly, string className)
        {
            _Assembly = assembly;
            _ClassName = className;
        }

        public IClassCreator PublicClass()
        {
            _Attributes |= TypeAttributes.Public;
            return this;
        }

        public IClassCreator BeforeFieldInit()
        {
            _Attributes |= TypeAttributes.BeforeFieldInit;
            return this;
        }

        public IClassCreator InheritsFrom<TBase>() where TBase : class
        {
            return InheritsFrom(typeof(TBase));
        }

        public IClassCreator InheritsFrom(Type baseType)
        {
            _BaseType = baseType;
            return this;
        }

        /// <summary>
        /// Does no work; it only moves the fluent chain on to the interface stage.
        /// </summary>
        IClassInterfaceCreator IClassCreator.Produce()
        {
            return this;
        }

        IClassInterfaceCreator IClassInterfaceCreator.BeforeFieldInit()
        {
            BeforeFieldInit();
            return this;
        }

        public IClassInterfaceCreator ImplementsInterface(Type interfaceType)
        {
            _Interfaces.Add(interfaceType);
            return this;
        }

        IClassBodyCreator IClassInterfaceCreator.Produce()
        {
            // The type is actually defined here, so the attributes, base type and interfaces
            // cannot change afterwards.
            return new ClassBodyCreator(_Assembly, _Assembly.Module.DefineType(_ClassName, _Attributes, _BaseType, _Interfaces.ToArray()));
        }
    }

    internal sealed class ClassBodyCreator : IClassBodyCreator
    {
        /// <summary>
        /// Only members defined through DefineField and DefineMethod land here, including event
        /// backing fields and accessors. Methods are keyed by Signature, so overloads with
        /// different parameter types are kept apart.
        /// </summary>
        private readonly Dictionary<string, FieldBuilder> _Fields = new Dictionary<string, FieldBuilder>();
        private readonly Dictionary<string, MethodInfo> _Methods = new Dictionary<string, MethodInfo>();
        /// <summary>
        /// Helper types are defined through DefineHelperType and created only after the main type.
        /// </summary>
        private readonly List<TypeBuilder> _HelperTypes = new List<TypeBuilder>();

        internal ClassBodyCreator(DynamicAssemblyCreator assembly, TypeBuilder typeBuilder)
        {
            Assembly = assembly;
            TypeBuilder = typeBuilder;
        }

        internal DynamicAssemblyCreator Assembly { get; }
        internal TypeBuilder TypeBuilder { get; }

        public IClassAttributeCreator AddClassAttribute<TAttribute>() where TAttribute : Attribute
        {
            return new AttributeCreator(this, null, typeof(TAttribute));
        }

        public IFieldCreator CreateField(Type fieldType, string fieldName)
        {
            return new FieldCreator(this, fieldType, fieldName);
        }

        public IConstructorCreator CreateConstructor()
        {
            return new ConstructorCreator(this);
        }

        public IMethodCreator CreateMethod(string methodName, Type returnType)
        {
            return new MethodCreator(this, methodName, returnType ?? typeof(void));
        }

        public IEventCreator CreateEvent(Type handlerType, string eventName)
        {
            return new EventCreator(this, handlerType, eventName);
        }

        public Type Produce()
        {
            // The main type is created first, then each helper type in the order it was defined.
            var createdType = TypeBuilder.CreateType();
            foreach (var helperType in _HelperTypes)
            {
                helperType.CreateType();
            }
            // Returns the type the assembly creator gives for the created one, which is what
            // callers instantiate.
            return Assembly.GetRunnableType(createdType);
        }

        internal FieldBuilder DefineField(string name, Type type, FieldAttributes attributes)
        {
            ThrowIfDuplicate(name);
            // The name is checked before defining, and the FieldBuilder is recorded so GetField
            // can return it later.
            return _Fields[name] = TypeBuilder.DefineField(name, type, attributes);
        }

        internal MethodBuilder DefineMethod(string name, MethodAttributes attributes, Type returnType, Type[] parameterTypes)
        {
            // The duplicate check runs before TypeBuilder.DefineMethod, so a clash throws without
            // leaving a half-defined method behind.
            var signature = Signature(name, parameterTypes);
            ThrowIfDuplicate(null, signature);
            var method = TypeBuilder.DefineMethod(name, attributes, returnType, parameterTypes);
            _Methods[signature] = method;
            return method;
        }

        /// <summary>
        /// Throws DuplicateNameException when the field name or one of the method signatures is
        /// taken.
        /// </summary>
        internal void ThrowIfDuplicate(string fieldName, params string[] methodSignatures)
        {
            // A null field name skips the field check, which DefineMethod relies on.
            if (fieldName != null && _Fields.ContainsKey(fieldName))
            {
                throw new DuplicateNameException($"{TypeBuilder.FullName} already has a field named {fieldName}");
            }
            // Reports the first signature already taken, in the order given.
            var duplicate = methodSignatures.FirstOrDefault(_Methods.ContainsKey);
            if (duplicate != null)
            {
                throw new DuplicateNameException($"{TypeBuilder.FullName} already has a method {duplicate}");
            }
        }

        internal static string Signature(string name, Type[] parameterTypes)
        {
            // Signature("add_Greeted", [typeof(EventHandler<string>)]) gives
            // "add_Greeted(System.EventHandler`1[System.String])", and an empty array gives
            // "add_Greeted()". Two signatures match only if the name and every parameter type's
            // string match.
            return name + "(" + string.Join<Type>(", ", parameterTypes) + ")";
        }

        internal FieldBuilder GetField(string name)
        {
            // Only fields recorded by DefineField are found; an unknown name throws
            // MissingFieldException.
            return _Fields.TryGetValue(name, out var field) ? field : throw new MissingFieldException(TypeBuilder.FullName, name);
        }

        /// <summary>
        /// Finds an instance method of this class or of its base classes, including their private
        /// methods.
        /// </summary>
        internal MethodInfo FindMethod(string name, BindingFlags bindingFlags, Type[] parameterTypes)
        {
            // A method of this class is matched by exact signature alone; bindingFlags are not
            // applied to it.
            if (_Methods.TryGetValue(Signature(name, parameterTypes), out var ownMethod))
            {
                return ownMethod;
            }
            // DeclaredOnly makes each base type answer only for its own members, which lets
            // private methods of any ancestor be found. The nearest ancestor wins.
            for (var searchedType = TypeBuilder.BaseType; searchedType != null; searchedType = searchedType.BaseType)
            {
                var method = searchedType.GetMethod(name, bindingFlags | BindingFlags.DeclaredOnly, null, parameterTypes, null);
                if (method != null)
                {
                    return method;
                }
            }
            throw new MissingMethodException(TypeBuilder.FullName, name);
        }

        /// <summary>
        /// A non-public class created together with this one.
        /// </summary>
        internal TypeBuilder DefineHelperType(string name)
        {
            // The count before adding makes the names unique. For a class Foo and helper name
            // Lambda, the first helper is Foo_Lambda0 and the next Foo_Lambda1.
            var helperType = Assembly.Module.DefineType(TypeBuilder.FullName + "_" + name + _HelperTypes.Count, TypeAttributes.NotPublic | TypeAttributes.Sealed | TypeAttributes.Class);
            _HelperTypes.Add(helperType);
            return helperType;
        }
    }
}
