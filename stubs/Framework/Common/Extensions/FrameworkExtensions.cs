// Stand-in for the agent framework's extension helpers (attributes, publishable interfaces,
// assembly names, event raising).
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft;

namespace Torritix.Client.Framework.Common.Extensions
{
    public static class FrameworkExtensions
    {
        public static T GetAttribute<T>(this Type type, bool inherit = true) where T : Attribute
        {
            Requires.NotNull(type, nameof(type));
            return type.GetCustomAttributes(typeof(T), inherit).OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// A type can be published when it is a public interface whose methods, its inherited
        /// interfaces' included, all return Task or ValueTask (event accessors aside), so every call
        /// can cross RPC asynchronously. Logs why a type is not publishable.
        /// </summary>
        public static bool isPublishable(this Type type, ILog log)
        {
            Requires.NotNull(type, nameof(type));
            if (!type.IsInterface)
            {
                log?.Warning($"{nameof(isPublishable)} - {type.FullName} is not an interface.");
                return false;
            }
            if (!type.IsPublic && !type.IsNestedPublic)
            {
                log?.Warning($"{nameof(isPublishable)} - {type.FullName} is not public.");
                return false;
            }
            var publishable = true;
            foreach (var interfaceType in new[] { type }.Concat(type.GetInterfaces()))
            {
                var eventAccessors = interfaceType.GetEvents()
                    .SelectMany(e => new[] { e.AddMethod, e.RemoveMethod })
                    .ToList();
                foreach (var method in interfaceType.GetMethods().Where(m => !eventAccessors.Contains(m)))
                {
                    if (!IsAwaitable(method.ReturnType))
                    {
                        log?.Warning($"{nameof(isPublishable)} - {interfaceType.FullName}.{method.Name} returns {method.ReturnType.Name}, not Task or ValueTask.");
                        publishable = false;
                    }
                }
            }
            return publishable;
        }

        /// <summary>
        /// Adds a new Guid to the simple name, so each assembly generated from the same name is unique.
        /// </summary>
        public static string AddGuidToAssemblyName(this string assemblyName)
        {
            Requires.NotNullOrWhiteSpace(assemblyName, nameof(assemblyName));
            var name = new AssemblyName(assemblyName);
            name.Name = name.Name + "_" + Guid.NewGuid().ToString("N");
            return name.FullName;
        }

        /// <summary>
        /// Invokes each handler on the thread pool without waiting; a handler's exception is logged
        /// and the rest still run. Handlers not yet run are skipped once <paramref name="cancellationToken"/> is cancelled.
        /// </summary>
        public static void AsyncFireAndForget<T>(this EventHandler<T> handler, object sender, T args, CancellationToken cancellationToken, ILog log)
        {
            if (handler == null)
            {
                return;
            }
            _ = Task.Run(() =>
            {
                foreach (EventHandler<T> subscriber in handler.GetInvocationList())
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    try
                    {
                        subscriber(sender, args);
                    }
                    catch (Exception ex)
                    {
                        log?.Error(ex, $"{nameof(AsyncFireAndForget)} - Handler {subscriber.Method.Name} threw.");
                    }
                }
            }, cancellationToken);
        }

        private static bool IsAwaitable(Type returnType)
        {
            if (returnType == typeof(Task) || returnType == typeof(ValueTask))
            {
                return true;
            }
            if (!returnType.IsGenericType)
            {
                return false;
            }
            var definition = returnType.GetGenericTypeDefinition();
            return definition == typeof(Task<>) || definition == typeof(ValueTask<>);
        }
    }
}
