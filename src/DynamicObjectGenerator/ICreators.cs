using System;
using System.Reflection;

namespace Torritix.UnifiedAgent.DynamicObjectGenerator
{
    /// <summary>
    /// A dynamic assembly that classes are emitted into.
    /// </summary>
    public interface IAssemblyCreator
    {
        IClassCreator CreateClass(string className);

        /// <summary>
        /// Writes the assembly into the directory it was created with, under the file name it was
        /// created with; the given file name is not used. Throws InvalidOperationException when
        /// the assembly was not created to be saved.
        /// </summary>
        void Save(string fileName);
    }

    public interface IClassCreator
    {
        IClassCreator PublicClass();
        IClassCreator BeforeFieldInit();
        IClassCreator InheritsFrom<TBase>() where TBase : class;
        IClassCreator InheritsFrom(Type baseType);
        IClassInterfaceCreator Produce();
    }

    public interface IClassInterfaceCreator
    {
        IClassInterfaceCreator BeforeFieldInit();
        IClassInterfaceCreator ImplementsInterface(Type interfaceType);

        /// <summary>
        /// Defines the class, after which its members can be added.
        /// </summary>
        IClassBodyCreator Produce();
    }

    public interface IClassBodyCreator
    {
        IClassAttributeCreator AddClassAttribute<TAttribute>() where TAttribute : Attribute;
        IFieldCreator CreateField(Type fieldType, string fieldName);
        IConstructorCreator CreateConstructor();

        /// <summary>
        /// A null return type makes a void method.
        /// </summary>
        IMethodCreator CreateMethod(string methodName, Type returnType);
        IEventCreator CreateEvent(Type handlerType, string eventName);

        /// <summary>
        /// Creates the class and returns the type that can be instantiated.
        /// </summary>
        Type Produce();
    }

    public interface IClassAttributeCreator
    {
        IClassAttributeCreator AddConstructorParameter(object value);
        IClassAttributeCreator AddProperty(string propertyName, object value);
        IClassBodyCreator Produce();
    }

    public interface IFieldCreator
    {
        IFieldCreator PrivateField();
        IFieldCreator ReadOnlyField();

        /// <summary>
        /// Throws DuplicateNameException when the class already has a field of that name.
        /// </summary>
        IClassBodyCreator Produce();
    }

    public interface IEventCreator
    {
        IEventCreator PublicEvent();

        /// <summary>
        /// Adds the event, its add and remove methods and a private backing field named as the
        /// event. Throws DuplicateNameException when the name is taken.
        /// </summary>
        IClassBodyCreator Produce();
    }

    public interface IConstructorCreator
    {
        IConstructorCreator PublicConstructor();
        IConstructorCreator HideBySignature();
        IConstructorCreator AddParameter(Type parameterType, string parameterName, ParameterAttributes attributes, object defaultValue);
        IMethodBodyCreator Produce();
    }

    public interface IMethodCreator
    {
        IMethodCreator HideBySignature();
        IMethodCreator PublicMethod();
        IMethodCreator PrivateMethod();
        IMethodCreator FinalMethod();
        IMethodCreator NewSlot();
        IMethodCreator VirtualMethod();

        /// <summary>
        /// The default value is kept only when the attributes include HasDefault.
        /// </summary>
        IMethodCreator AddParameter(Type parameterType, string parameterName, ParameterAttributes attributes, object defaultValue = null);
        IMethodAttributeCreator AddMethodAttribute(Type attributeType);

        /// <summary>
        /// Throws DuplicateNameException when the class already has a method with this name and
        /// these parameter types.
        /// </summary>
        IMethodBodyCreator Produce();
    }

    public interface IMethodAttributeCreator
    {
        IMethodAttributeCreator AddConstructorParameter(object value);
        IMethodCreator Produce();
    }

    /// <summary>
    /// The body of a constructor or method. The calls are emitted in the order they are produced.
    /// </summary>
    public interface IMethodBodyCreator
    {
        /// <summary>
        /// Calls a constructor of the given (base) type on this instance.
        /// </summary>
        ICallCreator CallConstructor(Type type);

        /// <summary>
        /// Calls an instance method of this class, or of its base classes, by name. The type is
        /// not used.
        /// </summary>
        ICallCreator CallMethod(Type type, string methodName);

        /// <summary>
        /// Calls a method on the object held in a field of this class.
        /// </summary>
        ICallCreator CallMethodOnField(string fieldName, string methodName);

        /// <summary>
        /// Wraps the call on the field in a Func&lt;T&gt;, where T is the called method's return
        /// type (object for a void method), and passes it to the generic method of this class's
        /// base, whose result is the result of the call.
        /// </summary>
        ICallCreator CallMethodAsLambdaOnField(string fieldName, string methodName, MethodInfo genericMethod);
        IMethodBodyCreator StoreParameterInField(string parameterName, string fieldName);

        /// <summary>
        /// Returns the result of the last call, or nothing from a void method.
        /// </summary>
        IReturnCreator ReturnFromMethod();
    }

    public interface ICallCreator
    {
        ICallCreator PublicMethod();
        ICallCreator NonPublicMethod();
        ICallCreator InstanceMethod();

        /// <summary>
        /// Skips the call when the field is null.
        /// </summary>
        ICallCreator CheckForNullBeforeCall();

        /// <summary>
        /// Passes a parameter of the method being built; "this" passes the instance.
        /// </summary>
        ICallCreator AddMethodParameterFromParameter(Type parameterType, string parameterName);

        /// <summary>
        /// Passes a constant: a string or null.
        /// </summary>
        ICallCreator AddMethodParameterFromObject<T>(T value);

        /// <summary>
        /// Emits the call.
        /// </summary>
        IMethodBodyCreator Produce();
    }

    public interface IReturnCreator
    {
        IClassBodyCreator Produce();
    }
}
