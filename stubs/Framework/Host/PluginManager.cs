// Stand-in for the agent framework's plugin manager: holds the host's plugin objects, starts them,
// and resolves missing plugins through the registered dynamic plugin resolvers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.Host
{
    public class PluginManager : IPluginManager
    {
        private readonly IAgent _Agent;
        private readonly ILog _Log = new Log(nameof(PluginManager));
        private readonly object _Lock = new object();
        private readonly List<object> _Plugins = new List<object>();
        private readonly HashSet<object> _Started = new HashSet<object>(ReferenceEqualityComparer.Instance);
        private readonly List<DynamicPluginResolverBase> _Resolvers = new List<DynamicPluginResolverBase>();
        // One resolution at a time, so a plugin announced by id and by type is created once.
        private readonly SemaphoreSlim _ResolveLock = new SemaphoreSlim(1, 1);

        /// <param name="agent">the agent that generated plugin types are constructed with</param>
        public PluginManager(IAgent agent)
        {
            Requires.NotNull(agent, nameof(agent));
            _Agent = agent;
        }

        public event EventHandler<PluginsStartedEventArgs> PluginsStarted;

        /// <summary>
        /// Holds a plugin; <see cref="StartPlugins"/> starts it.
        /// </summary>
        public void AddPlugin(object plugin)
        {
            Requires.NotNull(plugin, nameof(plugin));
            lock (_Lock)
            {
                _Plugins.Add(plugin);
            }
        }

        /// <summary>
        /// Starts the held plugins not started yet, in the order added (calling OnStartPlugin on each
        /// <see cref="IFrameworkPlugin"/>), then raises <see cref="PluginsStarted"/> with them.
        /// </summary>
        public void StartPlugins()
        {
            List<object> toStart;
            lock (_Lock)
            {
                toStart = _Plugins.Where(p => !_Started.Contains(p)).ToList();
                toStart.ForEach(p => _Started.Add(p));
            }
            Start(toStart);
        }

        /// <summary>
        /// Calls OnStopPlugin on the started plugins, the last started first.
        /// </summary>
        public void StopPlugins()
        {
            List<object> started;
            lock (_Lock)
            {
                started = _Plugins.Where(p => _Started.Contains(p)).Reverse().ToList();
                _Started.Clear();
            }
            foreach (var plugin in started.OfType<IFrameworkPlugin>())
            {
                try
                {
                    plugin.OnStopPlugin();
                }
                catch (Exception ex)
                {
                    _Log.Error(ex, $"{nameof(StopPlugins)} - {plugin.GetType().Name} failed to stop.");
                }
            }
        }

        public List<T> FindPluginsByType<T>()
        {
            return Snapshot().OfType<T>().ToList();
        }

        public List<object> FindPluginsByType(Type type)
        {
            Requires.NotNull(type, nameof(type));
            return Snapshot().Where(type.IsInstanceOfType).ToList();
        }

        public object FindPluginByType(Type type)
        {
            Requires.NotNull(type, nameof(type));
            return Snapshot().FirstOrDefault(type.IsInstanceOfType);
        }

        /// <summary>
        /// The held plugin whose <see cref="PluginAttribute"/> Id, or else whose
        /// <see cref="IAgentPlugin"/> info, gives this id; null when none does.
        /// </summary>
        public object FindPluginByGuid(Guid pluginId)
        {
            return Snapshot().FirstOrDefault(p => GetPluginGuid(p) == pluginId);
        }

        public void RegisterDynamicPluginResolver(DynamicPluginResolverBase resolver)
        {
            Requires.NotNull(resolver, nameof(resolver));
            lock (_Lock)
            {
                _Resolvers.Add(resolver);
            }
            resolver.MissingDynamicPluginFound += OnMissingDynamicPluginFound;
        }

        public void UnregisterDynamicPluginResolver(DynamicPluginResolverBase resolver)
        {
            if (resolver == null)
            {
                return;
            }
            resolver.MissingDynamicPluginFound -= OnMissingDynamicPluginFound;
            lock (_Lock)
            {
                _Resolvers.Remove(resolver);
            }
        }

        /// <summary>
        /// The held plugin with this id, or else one the registered resolvers generate: it is created
        /// with the agent, kept, started and announced by <see cref="PluginsStarted"/>. Null when no
        /// resolver can give it now.
        /// </summary>
        public async Task<object> GetPluginAsync(Guid pluginId)
        {
            var plugin = FindPluginByGuid(pluginId);
            if (plugin != null)
            {
                return plugin;
            }
            await ResolveAsync(async resolver =>
            {
                var type = await resolver.ResolvePluginAsync(pluginId).ConfigureAwait(false);
                return type == null ? null : new List<Type> { type };
            }, () => FindPluginByGuid(pluginId) != null).ConfigureAwait(false);
            return FindPluginByGuid(pluginId);
        }

        /// <summary>
        /// A held plugin that implements <paramref name="interfaceType"/>, or else the first of those
        /// the registered resolvers generate (all are created, kept and started). Null when none can be had now.
        /// </summary>
        public async Task<object> GetPluginAsync(Type interfaceType)
        {
            Requires.NotNull(interfaceType, nameof(interfaceType));
            var plugin = FindPluginByType(interfaceType);
            if (plugin != null)
            {
                return plugin;
            }
            await ResolveAsync(resolver => resolver.ResolvePluginAsync(interfaceType),
                               () => FindPluginByType(interfaceType) != null).ConfigureAwait(false);
            return FindPluginByType(interfaceType);
        }

        private async Task ResolveAsync(Func<DynamicPluginResolverBase, Task<List<Type>>> resolve, Func<bool> isHeld)
        {
            var created = new List<object>();
            await _ResolveLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (isHeld())
                {
                    return;
                }
                List<DynamicPluginResolverBase> resolvers;
                lock (_Lock)
                {
                    resolvers = _Resolvers.ToList();
                }
                foreach (var resolver in resolvers)
                {
                    var types = await resolve(resolver).ConfigureAwait(false);
                    if (types == null || types.Count == 0)
                    {
                        continue;
                    }
                    foreach (var type in types)
                    {
                        var id = GetPluginGuid(type);
                        if (id.HasValue && FindPluginByGuid(id.Value) != null)
                        {
                            _Log.Trace($"{nameof(ResolveAsync)} - Plugin {id:B} is already held; {type.Name} is not created.");
                            continue;
                        }
                        var plugin = Activator.CreateInstance(type, _Agent);
                        lock (_Lock)
                        {
                            _Plugins.Add(plugin);
                            _Started.Add(plugin);
                        }
                        created.Add(plugin);
                    }
                    break;
                }
            }
            finally
            {
                _ResolveLock.Release();
            }
            // Started outside the lock: a dynamic plugin's start waits for it to become available.
            if (created.Count > 0)
            {
                await Task.Run(() => Start(created)).ConfigureAwait(false);
            }
        }

        private void OnMissingDynamicPluginFound(object sender, DynamicPluginFoundEventArgs e)
        {
            _ = ResolveAnnouncedAsync(e);
        }

        private async Task ResolveAnnouncedAsync(DynamicPluginFoundEventArgs e)
        {
            try
            {
                switch (e)
                {
                    case DynamicPluginFoundByIdEventArgs byId:
                        await GetPluginAsync(byId.PluginId).ConfigureAwait(false);
                        break;
                    case DynamicPluginFoundByTypeEventArgs byType:
                        await GetPluginAsync(byType.InterfaceType).ConfigureAwait(false);
                        break;
                }
            }
            catch (Exception ex)
            {
                _Log.Error(ex, $"{nameof(ResolveAnnouncedAsync)} - Resolving an announced plugin failed.");
            }
        }

        private void Start(List<object> plugins)
        {
            if (plugins.Count == 0)
            {
                return;
            }
            foreach (var plugin in plugins.OfType<IFrameworkPlugin>())
            {
                try
                {
                    plugin.OnStartPlugin();
                }
                catch (Exception ex)
                {
                    _Log.Error(ex, $"{nameof(Start)} - {plugin.GetType().Name} failed to start.");
                }
            }
            PluginsStarted?.Invoke(this, new PluginsStartedEventArgs(plugins));
        }

        private List<object> Snapshot()
        {
            lock (_Lock)
            {
                return _Plugins.ToList();
            }
        }

        private static Guid? GetPluginGuid(Type type)
        {
            var attribute = (PluginAttribute)Attribute.GetCustomAttribute(type, typeof(PluginAttribute), true);
            return attribute != null && Guid.TryParse(attribute.Id, out var id) ? id : null;
        }

        private static Guid? GetPluginGuid(object plugin)
        {
            return GetPluginGuid(plugin.GetType()) ?? (plugin as IAgentPlugin)?.GetAgentPluginInfo()?.PluginGuid;
        }
    }
}
