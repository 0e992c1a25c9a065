/*
 * Uses reflection to collect the methods and events a concrete type implements for a given
 * interface, searching the type and each base class short of object. It also searches every
 * interface that interface inherits. A member matches when its name equals an interface member's
 * name, or ends with a dot plus that name for explicit implementations, and its parameter types or
 * handler type agree. Each match is tagged with the interface that produced it. Results go into
 * HashSets whose comparers treat equal names plus equal signatures as duplicates, so a member
 * reached through several interfaces or levels is kept once, with the first tag recorded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// This is the base type for finding MethodInfos and EventInfos
    /// declared either by the instance at runtime, or by the implemented
    /// interface that offers them.
    /// </summary>
    internal static class MethodAndEventInfoFinder
    {
        /// <summary>
        /// Returns an empty sequence unless implementingType is an interface. The interface itself
        /// is scanned before its inherited interfaces, so on a collision its tag is the one kept,
        /// because HashSet.Add never replaces an entry.
        /// </summary>
        internal static IEnumerable<GetMethodsResult> GetAllMethods(this System.Type type, System.Type implementingType)
        {
            if (!implementingType.IsInterface)
            {
                return Enumerable.Empty<GetMethodsResult>();
            }

            // The comparer hashes by name only; overloads share a bucket and are told apart by
            // their parameter types.
            var methods = new HashSet<GetMethodsResult>(new MethodInfoComparer());
            AddImplementedMethods(type, implementingType, methods);

            // A method could be declared in any of the implemented interfaces
            foreach (var interfaceType in implementingType.GetInterfaces())
            {
                AddImplementedMethods(type, interfaceType, methods);
            }

            return methods;
        }

        internal static IEnumerable<GetEventsResult> GetAllEvents(this System.Type type, System.Type implementingType)
        {
            if (!implementingType.IsInterface)
            {
                return Enumerable.Empty<GetEventsResult>();
            }

            var events = new HashSet<GetEventsResult>(new EventInfoComparer());
            AddImplementedEvents(type, implementingType, events);

            var declaringTypes = implementingType.GetInterfaces();

            // An event could be declared in any of the implemented interfaces
            foreach (var declaringType in declaringTypes)
            {
                AddImplementedEvents(type, declaringType, events);
            }

            return events;
        }

        private static void AddImplementedEvents(System.Type type, System.Type implementingType, HashSet<GetEventsResult> events)
        {
            // Ends the recursion at null or object, so members declared on System.Object are never
            // collected.
            if (type is null || type == typeof(object))
            {
                return;
            }

            // GetEvents on an interface returns only events it declares itself, not inherited
            // ones; the caller's loop over GetInterfaces covers those.
            var interfaceEvents = implementingType.GetEvents();

            // DeclaredOnly limits each level to its own events. NonPublic is included because
            // explicit implementations are private and named with a dotted prefix. For example,
            // "Ns.IFoo.Changed" matches the interface event Changed through the suffix test.
            var implementedEvents = type.GetEvents(BindingFlags.Public
                                                      | BindingFlags.NonPublic
                                                      | BindingFlags.Instance
                                                      | BindingFlags.DeclaredOnly)
                                        .Where(declEvents => interfaceEvents.Any(interfaceEvent =>
                                                                                     (declEvents.Name.Contains('.') ?
                                                                                          declEvents.Name.EndsWith("." + interfaceEvent.Name)
                                                                                          : declEvents.Name.Equals(interfaceEvent.Name))
                                                                                     && EventInfoComparer.ParametersMatch(interfaceEvent, declEvents)));
            foreach (var eventInfo in implementedEvents)
            {
                events.Add(new GetEventsResult
                {
                    EventInfo = eventInfo,
                    DeclaringType = implementingType,
                });
            }

            // Repeats the search on the base class with the same interface; derived-class matches
            // were added first, so they win over equal base-class entries.
            AddImplementedEvents(type.BaseType, implementingType, events);
        }

        private static void AddImplementedMethods(System.Type type, System.Type implementingType, HashSet<GetMethodsResult> methods)
        {
            if (type is null || type == typeof(object))
            {
                return;
            }

            // An interface's GetMethods also returns property accessors and event add/remove
            // methods such as get_X or add_X, so their implementations are collected too.
            var interfaceMethods = implementingType.GetMethods();

            var implementedMethods = type.GetMethods(BindingFlags.Public
                                                            | BindingFlags.NonPublic
                                                            | BindingFlags.Instance
                                                            | BindingFlags.DeclaredOnly)
                                         .Where(declareMethod => interfaceMethods.Any(interfaceMethod =>
                                                                                          (declareMethod.Name.Contains('.') ?
                                                                                               declareMethod.Name.EndsWith("." + interfaceMethod.Name)
                                                                                               : declareMethod.Name.Equals(interfaceMethod.Name))
                                                                                          && MethodInfoComparer.ParametersMatch(interfaceMethod, declareMethod)));

            foreach (var methodInfo in implementedMethods)
            {
                // DeclaringType records the interface searched, not the class that declares the
                // method.
                methods.Add(new GetMethodsResult { MethodInfo = methodInfo, DeclaringType = implementingType });
            }

            AddImplementedMethods(type.BaseType, implementingType, methods);
        }
    }

    /// <summary>
    /// Equates two results when method names are identical and parameter types agree position by
    /// position; the DeclaringType and return type are ignored. An explicit name such as "IFoo.Bar"
    /// and a plain "Bar" stay separate entries.
    /// </summary>
    internal class MethodInfoComparer : IEqualityComparer<GetMethodsResult>
    {
        public bool Equals(GetMethodsResult x, GetMethodsResult y)
        {
            if (x.MethodInfo.Name != y.MethodInfo.Name)
            {
                return false;
            }

            return ParametersMatch(x.MethodInfo, y.MethodInfo);
        }

        public int GetHashCode(GetMethodsResult obj)
        {
            return obj.MethodInfo.Name.GetHashCode();
        }

        /// <summary>
        /// Compares exact parameter types in order. For example, (int, string) against (int,
        /// object) fails at index 1. A ref int has a by-ref type and so differs from int.
        /// </summary>
        public static bool ParametersMatch(MethodInfo m1, MethodInfo m2)
        {

            var parameters1 = m1.GetParameters();
            var parameters2 = m2.GetParameters();

            if (parameters1.Length != parameters2.Length)
            {
                return false;
            }

            for (var i = 0; i < parameters1.Length; i++)
            {
                if (parameters1[i].ParameterType != parameters2[i].ParameterType)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Equates two results when event names are identical and their delegate types are the same.
    /// </summary>
    internal class EventInfoComparer : IEqualityComparer<GetEventsResult>
    {
        public bool Equals(GetEventsResult x, GetEventsResult y)
        {
            if (x.EventInfo.Name != y.EventInfo.Name)
            {
                return false;
            }

            return ParametersMatch(x.EventInfo, y.EventInfo);
        }

        public int GetHashCode(GetEventsResult obj)
        {
            return obj.EventInfo.Name.GetHashCode();
        }

        public static bool ParametersMatch(EventInfo e1, EventInfo e2)
        {
            // Events have no parameter list, so the handler delegate type stands in; EventHandler
            // and EventHandler<T> never match.
            return e1.EventHandlerType == e2.EventHandlerType;
        }
    }
}
