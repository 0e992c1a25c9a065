/*
 * Emits IL for one method of a generated class through a fluent builder. MethodBodyCreator hands
 * out CallCreator and ReturnCreator objects, and each writes its instructions only when its
 * Produce runs, then hands back the body or class creator so calls chain. MethodBodyCreator tracks
 * the single value a call may leave on the evaluation stack. Each new statement pops that value
 * first, and the return either hands it back or drops it. Field, method and helper-type lookups go
 * through ClassBodyCreator, and a body ends with one ReturnFromMethod().Produce().
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Torritix.UnifiedAgent.DynamicObjectGenerator
{
    internal sealed class MethodBodyCreator : IMethodBodyCreator
    {
        /// <summary>
        /// Parameters of the method being built, in declaration order; a parameter's position plus
        /// one is its IL argument index.
        /// </summary>
        private readonly IReadOnlyList<ParameterDefinition> _Parameters;
        /// <summary>
        /// Type of the result the last emitted call left on the evaluation stack, or null when
        /// nothing is pending; at most one value is tracked.
        /// </summary>
        private Type _ValueOnStack;

        internal MethodBodyCreator(ClassBodyCreator classBodyCreator, ILGenerator il, string methodName, Type returnType, IReadOnlyList<ParameterDefinition> parameters)
        {
            Class = classBodyCreator;
            IL = il;
            MethodName = methodName;
            ReturnType = returnType;
            _Parameters = parameters;
        }

        internal ClassBodyCreator Class { get; }
        internal ILGenerator IL { get; }
        internal string MethodName { get; }
        internal Type ReturnType { get; }

        /// <summary>
        /// Builds a call that runs a constructor of type on the current instance, as a constructor
        /// body chaining to its base does; nothing is emitted until Produce.
        /// </summary>
        public ICallCreator CallConstructor(Type type)
        {
            return new CallCreator(this, CallKind.Constructor, type, null, null, null);
        }

        /// <summary>
        /// The method is looked up on the generated class itself by name, binding flags and
        /// argument types.
        /// </summary>
        public ICallCreator CallMethod(Type type, string methodName)
        {
            return new CallCreator(this, CallKind.Method, null, null, methodName, null);
        }

        public ICallCreator CallMethodOnField(string fieldName, string methodName)
        {
            return new CallCreator(this, CallKind.MethodOnField, null, fieldName, methodName, null);
        }

        /// <summary>
        /// genericMethod is instantiated with one type argument and called on this with a single
        /// Func argument; see EmitLambdaOnField.
        /// </summary>
        public ICallCreator CallMethodAsLambdaOnField(string fieldName, string methodName, MethodInfo genericMethod)
        {
            return new CallCreator(this, CallKind.LambdaOnField, null, fieldName, methodName, genericMethod);
        }

        public IMethodBodyCreator StoreParameterInField(string parameterName, string fieldName)
        {
            // A pending call result is popped first so the stack holds only the instance and the
            // value for stfld.
            DropValue();
            IL.Emit(OpCodes.Ldarg_0);
            EmitLoadParameter(parameterName);
            IL.Emit(OpCodes.Stfld, Class.GetField(fieldName));
            return this;
        }

        public IReturnCreator ReturnFromMethod()
        {
            return new ReturnCreator(this);
        }

        /// <summary>
        /// The name "this" loads argument 0; any other name maps to its position plus one, because
        /// argument 0 is the instance. For parameters (a, b), "b" has index 1 and emits ldarg 2. An
        /// unknown name throws ArgumentException while the body is being built.
        /// </summary>
        internal void EmitLoadParameter(string parameterName)
        {
            if (parameterName == "this")
            {
                IL.Emit(OpCodes.Ldarg_0);
                return;
            }
            var index = _Parameters.ToList().FindIndex(p => p.Name == parameterName);
            if (index < 0)
            {
                throw new ArgumentException($"{MethodName} has no parameter named {parameterName}", nameof(parameterName));
            }
            IL.Emit(OpCodes.Ldarg, (short)(index + 1));
        }

        /// <summary>
        /// Notes the result a call left on the stack; a later call or a void return drops it.
        /// </summary>
        internal void SetValueOnStack(Type type)
        {
            // void is stored as null, so a void call leaves nothing to pop.
            _ValueOnStack = type == typeof(void) ? null : type;
        }

        /// <summary>
        /// Emits pop only when a value is pending, so a second call, or a call with nothing
        /// pending, emits nothing.
        /// </summary>
        internal void DropValue()
        {
            if (_ValueOnStack != null)
            {
                IL.Emit(OpCodes.Pop);
                _ValueOnStack = null;
            }
        }

        /// <summary>
        /// A void method pops any pending value before ret; a non-void method returns the pending
        /// value as it is.
        /// </summary>
        internal void EmitReturn()
        {
            if (ReturnType == typeof(void))
            {
                DropValue();
            }
            else if (_ValueOnStack == null)
            {
                // No call left a value, so a fresh local of ReturnType, never stored to, is loaded
                // to give ret something of the right type.
                IL.Emit(OpCodes.Ldloc, IL.DeclareLocal(ReturnType));
            }
            IL.Emit(OpCodes.Ret);
        }
    }

    internal enum CallKind
    {
        Constructor,
        Method,
        MethodOnField,
        LambdaOnField,
    }

    internal sealed class CallCreator : ICallCreator
    {
        private readonly MethodBodyCreator _Body;
        private readonly CallKind _Kind;
        private readonly Type _Type;
        private readonly string _FieldName;
        private readonly string _MethodName;
        private readonly MethodInfo _GenericMethod;
        /// <summary>
        /// Each argument pairs its declared type, which picks the overload, with an emitter that
        /// runs later, in the order added, to push the value.
        /// </summary>
        private readonly List<(Type Type, Action Emit)> _Arguments = new List<(Type Type, Action Emit)>();
        /// <summary>
        /// Starts empty and only gains flags; every lookup in Produce uses exactly this set, so the
        /// caller adds the visibility and Instance flags the target needs.
        /// </summary>
        private BindingFlags _BindingFlags;
        /// <summary>
        /// Read only on the MethodOnField path.
        /// </summary>
        private bool _CheckForNull;

        internal CallCreator(MethodBodyCreator body, CallKind kind, Type type, string fieldName, string methodName, MethodInfo genericMethod)
        {
            _Body = body;
            _Kind = kind;
            _Type = type;
            _FieldName = fieldName;
            _MethodName = methodName;
            _GenericMethod = genericMethod;
        }

        private ILGenerator IL => _Body.IL;

        public ICallCreator PublicMethod()
        {
            _BindingFlags |= BindingFlags.Public;
            return this;
        }

        public ICallCreator NonPublicMethod()
        {
            _BindingFlags |= BindingFlags.NonPublic;
            return this;
        }

        public ICallCreator InstanceMethod()
        {
            _BindingFlags |= BindingFlags.Instance;
            return this;
        }

        public ICallCreator CheckForNullBeforeCall()
        {
            _CheckForNull = true;
            return this;
        }

        public ICallCreator AddMethodParameterFromParameter(Type parameterType, string parameterName)
        {
            _Arguments.Add((parameterType, () => _Body.EmitLoadParameter(parameterName)));
            return this;
        }

        public ICallCreator AddMethodParameterFromObject<T>(T value)
        {
            // The argument type is typeof(T), the static type at the call site, not the runtime
            // type of value. Whether the value can be emitted is found only when Produce runs
            // EmitConstant.
            _Arguments.Add((typeof(T), () => EmitConstant(value)));
            return this;
        }

        public IMethodBodyCreator Produce()
        {
            // A value left by an earlier call is popped before this call's instructions.
            _Body.DropValue();
            var argumentTypes = _Arguments.Select(a => a.Type).ToArray();
            switch (_Kind)
            {
                case CallKind.Constructor:
                    // Loads this and uses call, not newobj, so the constructor runs on the
                    // existing instance and no object is created. A constructor returns nothing,
                    // so no value is recorded. No match throws MissingMethodException.
                    var constructor = _Type.GetConstructor(_BindingFlags, null, argumentTypes, null) ?? throw new MissingMethodException(_Type.FullName, ConstructorInfo.ConstructorName);
                    IL.Emit(OpCodes.Ldarg_0);
                    EmitArguments();
                    IL.Emit(OpCodes.Call, constructor);
                    break;
                case CallKind.Method:
                    var method = _Body.Class.FindMethod(_MethodName, _BindingFlags, argumentTypes);
                    IL.Emit(OpCodes.Ldarg_0);
                    EmitArguments();
                    EmitCall(method);
                    break;
                case CallKind.MethodOnField:
                    EmitCallOnField(argumentTypes);
                    break;
                case CallKind.LambdaOnField:
                    EmitLambdaOnField(argumentTypes);
                    break;
            }
            return _Body;
        }

        private void EmitCall(MethodInfo method)
        {
            // Static methods use call; instance methods use callvirt. The return type is recorded
            // so the next statement pops it or the return hands it back.
            IL.Emit(method.IsStatic ? OpCodes.Call : OpCodes.Callvirt, method);
            _Body.SetValueOnStack(method.ReturnType);
        }

        /// <summary>
        /// this.field.method(arguments), skipped when the field is null if so asked.
        /// </summary>
        private void EmitCallOnField(Type[] argumentTypes)
        {
            var field = _Body.Class.GetField(_FieldName);
            var method = FindMethodOnField(field, argumentTypes);
            IL.Emit(OpCodes.Ldarg_0);
            IL.Emit(OpCodes.Ldfld, field);
            if (!_CheckForNull)
            {
                EmitArguments();
                EmitCall(method);
                return;
            }
            var callLabel = IL.DefineLabel();
            var endLabel = IL.DefineLabel();
            // dup keeps the field value for the call while brtrue consumes the copy; a non-null
            // reference jumps to the call.
            IL.Emit(OpCodes.Dup);
            IL.Emit(OpCodes.Brtrue, callLabel);
            // On the null path the null is popped, and a non-void method pushes a never-stored
            // local of its return type. Both paths then reach endLabel with the same stack: one
            // value, or none for void.
            IL.Emit(OpCodes.Pop);
            if (method.ReturnType != typeof(void))
            {
                IL.Emit(OpCodes.Ldloc, IL.DeclareLocal(method.ReturnType));
            }
            IL.Emit(OpCodes.Br, endLabel);
            IL.MarkLabel(callLabel);
            EmitArguments();
            EmitCall(method);
            IL.MarkLabel(endLabel);
        }

        /// <summary>
        /// this.genericMethod&lt;T&gt;(new Func&lt;T&gt;(closure.Invoke)), where the closure holds the
        /// field and the arguments and its Invoke returns field.method(arguments). T is object
        /// for a void method, whose closure returns null.
        /// </summary>
        private void EmitLambdaOnField(Type[] argumentTypes)
        {
            var field = _Body.Class.GetField(_FieldName);
            var method = FindMethodOnField(field, argumentTypes);
            // Func needs a non-void result, so a void method is wrapped as returning object. For
            // Task<int> GetAsync(string), the closure gets Target and Argument0 and an Invoke
            // returning Task<int>, and the call is genericMethod<Task<int>>.
            var resultType = method.ReturnType == typeof(void) ? typeof(object) : method.ReturnType;

            var closure = _Body.Class.DefineHelperType(_Body.MethodName + "Closure");
            var targetField = closure.DefineField("Target", field.FieldType, FieldAttributes.Public);
            var argumentFields = argumentTypes.Select((type, i) => closure.DefineField("Argument" + i, type, FieldAttributes.Public)).ToArray();
            var closureConstructor = closure.DefineDefaultConstructor(MethodAttributes.Public);
            var invoke = closure.DefineMethod("Invoke", MethodAttributes.Public | MethodAttributes.HideBySig, resultType, Type.EmptyTypes);
            var invokeIL = invoke.GetILGenerator();
            invokeIL.Emit(OpCodes.Ldarg_0);
            invokeIL.Emit(OpCodes.Ldfld, targetField);
            foreach (var argumentField in argumentFields)
            {
                invokeIL.Emit(OpCodes.Ldarg_0);
                invokeIL.Emit(OpCodes.Ldfld, argumentField);
            }
            // Invoke calls the method with callvirt on the stored target, passing the stored
            // arguments in order.
            invokeIL.Emit(OpCodes.Callvirt, method);
            if (method.ReturnType == typeof(void))
            {
                invokeIL.Emit(OpCodes.Ldnull);
            }
            invokeIL.Emit(OpCodes.Ret);

            // this is pushed first as the receiver of the generic method call at the end.
            IL.Emit(OpCodes.Ldarg_0);
            IL.Emit(OpCodes.Newobj, closureConstructor);
            // Each dup keeps the closure on the stack while stfld consumes a copy. Target takes
            // the field's value now, so later changes to the field do not reach this delegate.
            IL.Emit(OpCodes.Dup);
            IL.Emit(OpCodes.Ldarg_0);
            IL.Emit(OpCodes.Ldfld, field);
            IL.Emit(OpCodes.Stfld, targetField);
            for (var i = 0; i < argumentFields.Length; i++)
            {
                IL.Emit(OpCodes.Dup);
                // The argument emitters run here, in the outer method, so parameters and constants
                // are captured when the call is made, not when the Func is invoked.
                _Arguments[i].Emit();
                IL.Emit(OpCodes.Stfld, argumentFields[i]);
            }
            // ldftn and the closure below it on the stack feed the Func<T>(object, IntPtr)
            // constructor, binding Invoke to this closure instance.
            IL.Emit(OpCodes.Ldftn, invoke);
            IL.Emit(OpCodes.Newobj, typeof(Func<>).MakeGenericType(resultType).GetConstructor(new[] { typeof(object), typeof(IntPtr) }));
            EmitCall(_GenericMethod.MakeGenericMethod(resultType));
        }

        /// <summary>
        /// Looks in the field's type and, for an interface, in the interfaces it inherits.
        /// </summary>
        private MethodInfo FindMethodOnField(FieldInfo field, Type[] argumentTypes)
        {
            // Type.GetMethod on an interface does not search the interfaces it inherits, so those
            // are tried after the field's own type. The first match wins; no match throws
            // MissingMethodException naming the field's type.
            return new[] { field.FieldType }.Concat(field.FieldType.IsInterface ? field.FieldType.GetInterfaces() : Type.EmptyTypes)
                .Select(type => type.GetMethod(_MethodName, _BindingFlags, null, argumentTypes, null))
                .FirstOrDefault(method => method != null) ?? throw new MissingMethodException(field.FieldType.FullName, _MethodName);
        }

        private void EmitArguments()
        {
            foreach (var argument in _Arguments)
            {
                argument.Emit();
            }
        }

        /// <summary>
        /// Only null (ldnull) and strings (ldstr) can be emitted. Any other value throws
        /// NotSupportedException during Produce, after the call's earlier instructions were already
        /// emitted.
        /// </summary>
        private void EmitConstant(object value)
        {
            switch (value)
            {
                case null:
                    IL.Emit(OpCodes.Ldnull);
                    break;
                case string text:
                    IL.Emit(OpCodes.Ldstr, text);
                    break;
                default:
                    throw new NotSupportedException($"A constant of type {value.GetType()} cannot be passed");
            }
        }
    }

    internal sealed class ReturnCreator : IReturnCreator
    {
        private readonly MethodBodyCreator _Body;

        internal ReturnCreator(MethodBodyCreator body)
        {
            _Body = body;
        }

        /// <summary>
        /// Emits the final ret and returns the class creator so the next member of the class can be
        /// defined.
        /// </summary>
        public IClassBodyCreator Produce()
        {
            _Body.EmitReturn();
            return _Body.Class;
        }
    }
}
