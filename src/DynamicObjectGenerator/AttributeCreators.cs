/*
 * Builds custom attributes for emitted classes and methods. An AttributeCreator collects
 * positional arguments and named property values for one attribute type. Its Produce turns them
 * into a CustomAttributeBuilder through AttributeBuilder.Create. For a class, the result goes
 * straight onto the TypeBuilder. For a method, it is handed to the MethodCreator, which applies it
 * when the method is defined. AttributeBuilder picks the constructor and converts values read back
 * from attribute metadata into the types the constructor and properties expect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Torritix.UnifiedAgent.DynamicObjectGenerator
{
    /// <summary>
    /// An attribute of the class being built or of one of its methods.
    /// </summary>
    internal sealed class AttributeCreator : IClassAttributeCreator, IMethodAttributeCreator
    {
        /// <summary>
        /// ClassBodyCreator.AddClassAttribute passes no method and MethodCreator.AddMethodAttribute
        /// passes no class. Only the Produce of the interface that matches the set field is meant
        /// to be called.
        /// </summary>
        private readonly ClassBodyCreator _Class;
        private readonly MethodCreator _Method;
        private readonly Type _AttributeType;
        /// <summary>
        /// Kept in call order, because Create matches them to constructor parameters by position.
        /// </summary>
        private readonly List<object> _Arguments = new List<object>();
        private readonly List<KeyValuePair<string, object>> _Properties = new List<KeyValuePair<string, object>>();

        internal AttributeCreator(ClassBodyCreator classBodyCreator, MethodCreator methodCreator, Type attributeType)
        {
            _Class = classBodyCreator;
            _Method = methodCreator;
            _AttributeType = attributeType;
        }

        public IClassAttributeCreator AddConstructorParameter(object value)
        {
            _Arguments.Add(value);
            return this;
        }

        /// <summary>
        /// Shares the argument list with the class version, so both paths build the attribute the
        /// same way.
        /// </summary>
        IMethodAttributeCreator IMethodAttributeCreator.AddConstructorParameter(object value)
        {
            AddConstructorParameter(value);
            return this;
        }

        public IClassAttributeCreator AddProperty(string propertyName, object value)
        {
            _Properties.Add(new KeyValuePair<string, object>(propertyName, value));
            return this;
        }

        IClassBodyCreator IClassAttributeCreator.Produce()
        {
            // Applied at once, because the TypeBuilder already exists.
            _Class.TypeBuilder.SetCustomAttribute(AttributeBuilder.Create(_AttributeType, _Arguments, _Properties));
            return _Class;
        }

        IMethodCreator IMethodAttributeCreator.Produce()
        {
            // Only queued here. MethodCreator.Produce applies it, so the attribute must be
            // produced before the method is.
            _Method.AddCustomAttribute(AttributeBuilder.Create(_AttributeType, _Arguments, _Properties));
            return _Method;
        }
    }

    internal static class AttributeBuilder
    {
        /// <summary>
        /// Picks the constructor with as many parameters as there are arguments, preferring the
        /// one whose parameter types fit the most arguments. Arguments may be raw values as
        /// CustomAttributeTypedArgument holds them: enums as numbers, arrays as collections.
        /// </summary>
        internal static CustomAttributeBuilder Create(Type attributeType, IList<object> arguments, IList<KeyValuePair<string, object>> properties)
        {
            // Takes public constructors with exactly the argument count. It ranks them by how many
            // arguments are instances of the parameter type, with null fitting anything. For ("x",
            // 3), a (string, int) constructor scores 2 and (int, int) scores 1, so the first wins.
            // Ties keep the order GetConstructors returned. A raw number for an enum parameter
            // scores nothing there, but the constructor is still chosen if no other fits better.
            var constructor = attributeType.GetConstructors()
                .Where(c => c.GetParameters().Length == arguments.Count)
                .OrderByDescending(c => c.GetParameters().Zip(arguments, (p, a) => a == null || p.ParameterType.IsInstanceOfType(a)).Count(fits => fits))
                .FirstOrDefault() ?? throw new MissingMethodException(attributeType.FullName, $".ctor with {arguments.Count} parameters");
            // Each argument is converted to its parameter's declared type, by the parameter's
            // index.
            var values = constructor.GetParameters().Select((p, i) => ToAttributeValue(p.ParameterType, arguments[i])).ToArray();
            // Properties are looked up by public name. An unknown name throws
            // MissingMemberException before anything is built.
            var propertyInfos = properties.Select(p => attributeType.GetProperty(p.Key) ?? throw new MissingMemberException(attributeType.FullName, p.Key)).ToArray();
            // Index i of propertyInfos and of properties refer to the same entry, because both
            // come from the same list in order.
            var propertyValues = propertyInfos.Select((p, i) => ToAttributeValue(p.PropertyType, properties[i].Value)).ToArray();
            return new CustomAttributeBuilder(constructor, values, propertyInfos, propertyValues);
        }

        private static object ToAttributeValue(Type type, object value)
        {
            // Array values read back from attribute metadata arrive as collections of
            // CustomAttributeTypedArgument. They are rebuilt into a real array of the parameter's
            // element type, or object[] when the parameter is not an array, converting each
            // element recursively.
            if (value is IReadOnlyCollection<CustomAttributeTypedArgument> items)
            {
                var elementType = type.IsArray ? type.GetElementType() : typeof(object);
                var array = Array.CreateInstance(elementType, items.Count);
                var index = 0;
                foreach (var item in items)
                {
                    array.SetValue(ToAttributeValue(elementType, item.Value), index++);
                }
                return array;
            }
            // Converts an enum given as its number into the enum type, for example 2 into the
            // member with value 2. Values that are already of the type, null, and non-enum values
            // pass through unchanged.
            return type.IsEnum && value != null && !type.IsInstanceOfType(value) ? Enum.ToObject(type, value) : value;
        }
    }
}
