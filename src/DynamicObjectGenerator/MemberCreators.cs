/*
 * Emits the members of a class under construction. Each creator gathers attributes through fluent
 * calls and defines its member on the shared ClassBodyCreator's TypeBuilder at Produce. Fields,
 * event accessors and methods go through ClassBodyCreator, which checks for duplicates and records
 * them. ConstructorCreator calls DefineConstructor on the TypeBuilder directly. The constructor
 * and method creators return a MethodBodyCreator over the new IL generator, so the body must be
 * emitted after Produce. ParameterDefinition carries parameter data from AddParameter to that
 * point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Torritix.UnifiedAgent.DynamicObjectGenerator
{
    internal sealed class ParameterDefinition
    {
        internal ParameterDefinition(Type type, string name, ParameterAttributes attributes, object defaultValue)
        {
            Type = type;
            Name = name;
            Attributes = attributes;
            DefaultValue = defaultValue;
        }

        internal Type Type { get; }
        internal string Name { get; }
        internal ParameterAttributes Attributes { get; }
        internal object DefaultValue { get; }

        /// <summary>
        /// Positions start at 1 because position 0 of DefineParameter is the return value. A
        /// constant is set only for parameters flagged HasDefault; any other default value is
        /// dropped.
        /// </summary>
        internal static void DefineAll(IReadOnlyList<ParameterDefinition> parameters, Func<int, ParameterAttributes, string, ParameterBuilder> defineParameter)
        {
            for (var i = 0; i < parameters.Count; i++)
            {
                var parameterBuilder = defineParameter(i + 1, parameters[i].Attributes, parameters[i].Name);
                if (parameters[i].Attributes.HasFlag(ParameterAttributes.HasDefault))
                {
                    parameterBuilder.SetConstant(parameters[i].DefaultValue);
                }
            }
        }
    }

    internal sealed class FieldCreator : IFieldCreator
    {
        private readonly ClassBodyCreator _Class;
        private readonly Type _FieldType;
        private readonly string _FieldName;
        /// <summary>
        /// Fields are private unless changed.
        /// </summary>
        private FieldAttributes _Attributes = FieldAttributes.Private;

        internal FieldCreator(ClassBodyCreator classBodyCreator, Type fieldType, string fieldName)
        {
            _Class = classBodyCreator;
            _FieldType = fieldType;
            _FieldName = fieldName;
        }

        public IFieldCreator PrivateField()
        {
            // Clears the access bits first so the result holds exactly one access level.
            _Attributes = (_Attributes & ~FieldAttributes.FieldAccessMask) | FieldAttributes.Private;
            return this;
        }

        public IFieldCreator ReadOnlyField()
        {
            _Attributes |= FieldAttributes.InitOnly;
            return this;
        }

        public IClassBodyCreator Produce()
        {
            _Class.DefineField(_FieldName, _FieldType, _Attributes);
            return _Class;
        }
    }

    internal sealed class EventCreator : IEventCreator
    {
        private readonly ClassBodyCreator _Class;
        private readonly Type _HandlerType;
        private readonly string _EventName;
        /// <summary>
        /// Accessors stay private and non-virtual unless PublicEvent is called.
        /// </summary>
        private MethodAttributes _AccessorAttributes = MethodAttributes.Private;

        internal EventCreator(ClassBodyCreator classBodyCreator, Type handlerType, string eventName)
        {
            _Class = classBodyCreator;
            _HandlerType = handlerType;
            _EventName = eventName;
        }

        /// <summary>
        /// Public accessors are also virtual, final and new slot, so they implement the events of
        /// the class's interfaces.
        /// </summary>
        public IEventCreator PublicEvent()
        {
            _AccessorAttributes = MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.NewSlot;
            return this;
        }

        public IClassBodyCreator Produce()
        {
            var parameterTypes = new[] { _HandlerType };
            // The field name and both accessor signatures are checked before anything is defined,
            // so a clash throws with the type unchanged.
            _Class.ThrowIfDuplicate(_EventName, ClassBodyCreator.Signature("add_" + _EventName, parameterTypes), ClassBodyCreator.Signature("remove_" + _EventName, parameterTypes));
            // The backing field carries the event's own name, which is why the field name was
            // checked as well.
            var field = _Class.DefineField(_EventName, _HandlerType, FieldAttributes.Private);
            var eventBuilder = _Class.TypeBuilder.DefineEvent(_EventName, EventAttributes.None, _HandlerType);
            eventBuilder.SetAddOnMethod(DefineAccessor("add_", nameof(Delegate.Combine), field));
            eventBuilder.SetRemoveOnMethod(DefineAccessor("remove_", nameof(Delegate.Remove), field));
            return _Class;
        }

        /// <summary>
        /// field = (Handler)Delegate.Combine(field, value), or Delegate.Remove.
        /// </summary>
        private MethodBuilder DefineAccessor(string prefix, string delegateMethodName, FieldBuilder field)
        {
            // HideBySig and SpecialName mark it as an event accessor; the access and virtual bits
            // come from PublicEvent.
            var accessor = _Class.DefineMethod(prefix + _EventName, _AccessorAttributes | MethodAttributes.HideBySig | MethodAttributes.SpecialName, typeof(void), new[] { _HandlerType });
            accessor.DefineParameter(1, ParameterAttributes.None, "value");
            var il = accessor.GetILGenerator();
            // One reference to this is the target of the final Stfld and the other is consumed by
            // Ldfld. The stack then holds this, the old delegate and value for the call.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ldarg_1);
            // Combine and Remove return Delegate, so Castclass converts the result back to the
            // handler type. Remove can return null, which Castclass lets through.
            il.Emit(OpCodes.Call, typeof(Delegate).GetMethod(delegateMethodName, new[] { typeof(Delegate), typeof(Delegate) }));
            il.Emit(OpCodes.Castclass, _HandlerType);
            il.Emit(OpCodes.Stfld, field);
            il.Emit(OpCodes.Ret);
            return accessor;
        }
    }

    internal sealed class ConstructorCreator : IConstructorCreator
    {
        private readonly ClassBodyCreator _Class;
        private readonly List<ParameterDefinition> _Parameters = new List<ParameterDefinition>();
        /// <summary>
        /// Constructors are private unless PublicConstructor is called.
        /// </summary>
        private MethodAttributes _Attributes = MethodAttributes.Private;

        internal ConstructorCreator(ClassBodyCreator classBodyCreator)
        {
            _Class = classBodyCreator;
        }

        public IConstructorCreator PublicConstructor()
        {
            _Attributes = (_Attributes & ~MethodAttributes.MemberAccessMask) | MethodAttributes.Public;
            return this;
        }

        public IConstructorCreator HideBySignature()
        {
            _Attributes |= MethodAttributes.HideBySig;
            return this;
        }

        public IConstructorCreator AddParameter(Type parameterType, string parameterName, ParameterAttributes attributes, object defaultValue)
        {
            _Parameters.Add(new ParameterDefinition(parameterType, parameterName, attributes, defaultValue));
            return this;
        }

        public IMethodBodyCreator Produce()
        {
            // SpecialName and RTSpecialName are what mark a .ctor. Constructors skip
            // ClassBodyCreator, so they do not enter the method table that FindMethod and the
            // duplicate check use.
            var constructor = _Class.TypeBuilder.DefineConstructor(_Attributes | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, CallingConventions.Standard, _Parameters.Select(p => p.Type).ToArray());
            ParameterDefinition.DefineAll(_Parameters, constructor.DefineParameter);
            // The body creator receives "Constructor" as the member name and void as the return
            // type.
            return new MethodBodyCreator(_Class, constructor.GetILGenerator(), "Constructor", typeof(void), _Parameters);
        }
    }

    internal sealed class MethodCreator : IMethodCreator
    {
        private readonly ClassBodyCreator _Class;
        private readonly string _MethodName;
        private readonly Type _ReturnType;
        private readonly List<ParameterDefinition> _Parameters = new List<ParameterDefinition>();
        private readonly List<CustomAttributeBuilder> _CustomAttributes = new List<CustomAttributeBuilder>();
        /// <summary>
        /// Methods are private and non-virtual unless the fluent calls change that.
        /// </summary>
        private MethodAttributes _Attributes = MethodAttributes.Private;

        internal MethodCreator(ClassBodyCreator classBodyCreator, string methodName, Type returnType)
        {
            _Class = classBodyCreator;
            _MethodName = methodName;
            _ReturnType = returnType;
        }

        public IMethodCreator HideBySignature()
        {
            _Attributes |= MethodAttributes.HideBySig;
            return this;
        }

        public IMethodCreator PublicMethod()
        {
            // Replaces the access bits instead of adding to them, so a later PublicMethod
            // overrides an earlier PrivateMethod and the reverse.
            _Attributes = (_Attributes & ~MethodAttributes.MemberAccessMask) | MethodAttributes.Public;
            return this;
        }

        public IMethodCreator PrivateMethod()
        {
            _Attributes = (_Attributes & ~MethodAttributes.MemberAccessMask) | MethodAttributes.Private;
            return this;
        }

        public IMethodCreator FinalMethod()
        {
            _Attributes |= MethodAttributes.Final;
            return this;
        }

        public IMethodCreator NewSlot()
        {
            _Attributes |= MethodAttributes.NewSlot;
            return this;
        }

        public IMethodCreator VirtualMethod()
        {
            _Attributes |= MethodAttributes.Virtual;
            return this;
        }

        public IMethodCreator AddParameter(Type parameterType, string parameterName, ParameterAttributes attributes, object defaultValue = null)
        {
            _Parameters.Add(new ParameterDefinition(parameterType, parameterName, attributes, defaultValue));
            return this;
        }

        public IMethodAttributeCreator AddMethodAttribute(Type attributeType)
        {
            return new AttributeCreator(null, this, attributeType);
        }

        internal void AddCustomAttribute(CustomAttributeBuilder attribute)
        {
            _CustomAttributes.Add(attribute);
        }

        /// <summary>
        /// A public virtual method implements the interface methods of the class with the same
        /// name and signature.
        /// </summary>
        public IMethodBodyCreator Produce()
        {
            // Goes through ClassBodyCreator for the signature check. Recording the method lets
            // later bodies reach it through FindMethod.
            var method = _Class.DefineMethod(_MethodName, _Attributes, _ReturnType, _Parameters.Select(p => p.Type).ToArray());
            ParameterDefinition.DefineAll(_Parameters, method.DefineParameter);
            // Attributes queued by AttributeCreator are applied here, so any added after Produce
            // are never applied.
            foreach (var attribute in _CustomAttributes)
            {
                method.SetCustomAttribute(attribute);
            }
            return new MethodBodyCreator(_Class, method.GetILGenerator(), _MethodName, _ReturnType, _Parameters);
        }
    }
}
