/*
 * Finds plugins of type T in the host, builds a PublishedPluginInfo for each from its attributes,
 * and publishes it over RPC when allowed. Two events drive it: PluginsStarted offers just the
 * changed plugins, and RpcSystemAvailableEvent rescans all plugins of type T. Both paths skip
 * dynamic assemblies and assemblies with no file location, and start one unawaited
 * PublishFoundPluginAsync per plugin. That method reads identity, description, publisher and
 * published-interface attributes and splits interfaces between elevated and unelevated exposure.
 * It then checks RPC availability, whether the id is already available, and whether the id is
 * allowed or registered for this agent. Disposing unsubscribes both handlers and drops the logger.
 */
using Torritix.UnifiedAgent.RemotePlugin.Common.PluginRegistrations;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common.Extensions;
using Torritix.UnifiedAgent.Common;
using Torritix.UnifiedAgent.RemotePlugin.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Microsoft;
using Microsoft.VisualStudio.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    public class PluginPublisher<T> : IDisposableObservable where T : IFrameworkPlugin
    {
        #region Object References
        private readonly IUnifiedAgentConfig _UnifiedAgentConfig;
        private readonly IPluginManager _PluginManager;
        private readonly IPluginManagement _PluginManagement;
        private readonly IApplicationSettings _ApplicationSettings;
        private readonly IRPMRegistrations _Registrations;
        /// <summary>
        /// Details of the local agent; its Id is used to look up per-agent plugin registrations
        /// before publishing.
        /// </summary>
        private readonly AgentDeets _MyAgentDeets;
        /// <summary>
        /// Not readonly because Dispose sets it to null; every log call uses the null-conditional
        /// operator, so logging simply stops after disposal.
        /// </summary>
        private ILog _Logger;
        /// <summary>
        /// When false, every interface from PublishedInterfaceAttribute is exposed as unelevated
        /// and none as elevated.
        /// </summary>
        private readonly bool _IsElevated;
        private readonly object _SyncLock = new object();
        #endregion

        public PluginPublisher(AgentDeets agentDeets, IUnifiedAgentConfig unifiedAgentConfig,
            IPluginManager pluginManager, IPluginManagement pluginManagement,
            IApplicationSettings applicationSettings, IRPMRegistrations publishingPluginRegistrations,
            bool isElevated, ILog logger)
        {
            // The logger is the only argument left unchecked; each use of it tolerates null.
            Requires.NotNull(unifiedAgentConfig, nameof(unifiedAgentConfig));
            Requires.NotNull(pluginManager, nameof(pluginManager));
            Requires.NotNull(pluginManagement, nameof(pluginManagement));
            Requires.NotNull(applicationSettings, nameof(applicationSettings));
            Requires.NotNull(publishingPluginRegistrations, nameof(publishingPluginRegistrations));
            Requires.NotNull(agentDeets, nameof(agentDeets));

            _UnifiedAgentConfig = unifiedAgentConfig;
            _MyAgentDeets = agentDeets;
            _PluginManager = pluginManager;
            _PluginManagement = pluginManagement;
            _ApplicationSettings = applicationSettings;
            _Registrations = publishingPluginRegistrations;
            _Logger = logger;
            _IsElevated = isElevated;

            // Listening to the PluginsStarted event per design
            _PluginManager.PluginsStarted += OnPluginsStartedEventHandler;
            // Both handlers are attached here and detached in Dispose, so the publisher reacts to
            // events only between those points.
            _PluginManagement.RpcSystemAvailableEvent += OnRpcSystemAvailableEvent;
        }

        private void OnRpcSystemAvailableEvent(object sender, EventArgs e)
        {
            // Rescans all plugins of type T, because plugins seen while RPC was down were dropped
            // by the early RPC check in PublishFoundPluginAsync.
            FindAndPublishPlugins();
        }

        /// <summary>
        /// Each guard returns early, so null args, a null or empty changed list, or a list with no
        /// plugin of type T does no work.
        /// </summary>
        private void OnPluginsStartedEventHandler(object sender, PluginsStartedEventArgs e)
        {
            // Checking if the Plugin is of type T we are initialized with (in production only Publishable ones).
            if (e == null)
                return;
            if (e.ChangedPlugins == null)
                return;
            if (!e.ChangedPlugins.Any())
                return;
            if (!e.ChangedPlugins.OfType<T>().Any())
                return;

            // Find all Plugins that are of type T and not in AssemblyBuilder (i.e., project which refers to DEAPI nuget),
            // nor loaded from a saved one, which has no file location
            var publishingPlugins = (from p in e.ChangedPlugins.OfType<T>() where p.GetType().Assembly.IsDynamic == false && p.GetType().Assembly.Location != string.Empty select p).ToList();

            // Each publish task is started and discarded without awaiting, so plugins are
            // processed concurrently and the handler returns at once.
            publishingPlugins.ForEach(x => { _ = PublishFoundPluginAsync(x); }); ;
        }

        /// <summary>
        /// Builds the published description of one plugin and publishes it only if RPC is up, at
        /// least one interface is exposed, the info is valid, the id is not already available, and
        /// the id is allowed; each failed check logs and returns.
        /// </summary>
        private async Task PublishFoundPluginAsync(T plugin)
        {
            // Exits before any reflection work when RPC is down; the RpcSystemAvailableEvent
            // handler later rescans these plugins.
            if (!_PluginManagement.RpcSystemAvailable)
            {
                _Logger?.Trace($"{nameof(PublishFoundPluginAsync)} Can't publish plugins, because RPC is unavailable");
                return;
            }
            try
            {
                if (plugin == null)
                    return;

                // The per-agent registration check near the end reads the registrations reloaded
                // here.
                _Registrations.ReloadRegistrations();

                var pluginType = plugin.GetType();
                // The assembly full name and short type name identify the class; id, name, version
                // and category come from attributes below.
                var pInfo = new PublishedPluginInfo { AssemblyName = pluginType.Assembly.FullName, ClassName = pluginType.Name };
                // PluginAttribute takes precedence; PluginInfo is read only when it is absent, and
                // with neither present the id and name are not set and validity is left to
                // IsValid.
                PluginAttribute plAttr = Attribute.GetCustomAttribute(pluginType,
                    typeof(PluginAttribute), true) as PluginAttribute;

                if (plAttr != null)
                {
                    Guid tempId;
                    // An id that is not a GUID string, such as an empty or malformed one, stops
                    // publishing for this plugin with a warning.
                    if (!Guid.TryParse(plAttr.Id, out tempId))
                    {
                        _Logger?.Warning($"{nameof(PublishFoundPluginAsync)} - Failed to parse {plAttr.Id} into a proper Guid. Will not be attempting to publish the plugin.");
                        return;
                    }

                    pInfo.PluginId = tempId;
                    pInfo.PluginName = plAttr.Name;
                    pInfo.APIVersion = plAttr.Version;
                    pInfo.Description = plAttr.Description;
                    pInfo.PluginCategory = plAttr?.Category.ToString();
                }
                // Checking the plugin info attribute
                else
                {
                    PluginInfo dcfPluginInfo = Attribute.GetCustomAttribute(pluginType, typeof(PluginInfo), true) as PluginInfo;
                    if (dcfPluginInfo != null)
                    {
                        Guid tempId;
                        if (!Guid.TryParse(dcfPluginInfo.Id, out tempId))
                        {
                            _Logger?.Warning($"{nameof(PublishFoundPluginAsync)} - Failed to parse {dcfPluginInfo.Id} into a proper Guid. Will not be attempting to publish the plugin.");
                            return;
                        }

                        pInfo.PluginId = tempId;
                        pInfo.PluginName = dcfPluginInfo.Name;
                        pInfo.APIVersion = dcfPluginInfo.Version;
                        pInfo.Description = dcfPluginInfo.Description;
                        pInfo.PluginCategory = plAttr?.Category.ToString();
                    }
                }

                // pInfo.Description property could still be empty if the new attributes aren't used.
                if (string.IsNullOrWhiteSpace(pInfo.Description))
                {
                    // Falls back to DescriptorAttribute only when neither attribute above supplied
                    // a non-blank description; any exception here is swallowed and Description may
                    // stay null.
                    try
                    {
                        DescriptorAttribute des = Attribute.GetCustomAttribute(pluginType, typeof(DescriptorAttribute), true) as DescriptorAttribute;
                        pInfo.Description = des?.Description;
                    }
                    catch
                    {
                        // Don't care if the Descriptor attribute can't be parsed.
                    }
                }
                // Assembly.Location is empty for assemblies loaded without a file path. Those and
                // dynamic assemblies are filtered out earlier.
                var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(pluginType.Assembly.Location).FileVersion;
                pInfo.FileVersion = fileVersion;

                // Publisher Attribute wouldn't have to be specified if the plugin isn't being published, so this has to be checked differently
                var publisherAttribute = pluginType.GetAttribute<PublisherAttribute>();
                // Publisher fields are optional and stay null when PublisherAttribute is missing.
                pInfo.PublisherName = publisherAttribute?.Name;
                pInfo.PublisherWebsite = publisherAttribute?.Website;
                pInfo.PublisherSupport = publisherAttribute?.Support;

                var publishInterfaceAttributes = pluginType.GetAttribute<PublishedInterfaceAttribute>();
                if (publishInterfaceAttributes != null)
                {
                    // Interfaces that fail isPublishable only produce a warning; they are still
                    // exposed below.
                    if (publishInterfaceAttributes.PublishedInterfaceTypes.Where(interfaceType => !(interfaceType.isPublishable(_Logger))).Any())
                    {
                        _Logger?.Warning($"{nameof(PublishFoundPluginAsync)} -  {pInfo.PluginName}|{pInfo.PluginId} is not completely async. This will be an error in future releases and will not be published.");
                    }
                    // Contains list of _PublishedInterfaceTypes with methods that are marked with [UnelevatedAccess] from elevated plugins 
                    var elevatedInterfacesWithUnelevatedAccessMethods = new List<Type>();
                    // Contains list of _PublishedInterfaceTypes that are added to unelevated interface, to prevent duplication
                    var elevatedInterfaces = new List<Type>();

                    // The split happens only when this process is elevated and the plugin class
                    // itself lacks UnelevatedAccessAttribute; otherwise every published interface
                    // goes to the unelevated list and the elevated list stays empty.
                    if (!pluginType.CustomAttributes.Any(attr => attr.AttributeType == typeof(UnelevatedAccessAttribute)) && _IsElevated)
                    {                        
                        publishInterfaceAttributes.PublishedInterfaceTypes.ToList().ForEach(publishedInterface =>
                        {
                            // Checking the interface to see if we have UnelevatedAccessAttribute
                            if (MethodAndEventInfoFinder.GetAllMethods(pluginType, publishedInterface)
                                .Any(method => {
                                    if (method.MethodInfo.CustomAttributes.Any(attr => attr.AttributeType == typeof(UnelevatedAccessAttribute)))
                                    {
                                        _Logger?.Trace($"{nameof(PublishFoundPluginAsync)} -  {pInfo.PluginName}|{pInfo.PluginId} Method \"{method.MethodInfo.Name}\" has {nameof(UnelevatedAccessAttribute)} on a method from {publishedInterface.Name}.");
                                        return true;
                                    } return false; })
                                )
                            {
                                // Add to collection to be added to the unelevated list later in this function
                                elevatedInterfacesWithUnelevatedAccessMethods.Add(publishedInterface);
                            }

                            else if (MethodAndEventInfoFinder.GetAllEvents(pluginType, publishedInterface)
                                .Any(e => {
                                    if (e.EventInfo.CustomAttributes.Any(attr => attr.AttributeType == typeof(UnelevatedAccessAttribute)))
                                    {
                                        _Logger?.Trace($"{nameof(PublishFoundPluginAsync)} -  {pInfo.PluginName}|{pInfo.PluginId} Event \"{e.EventInfo.Name}\" has {nameof(UnelevatedAccessAttribute)} on an event from {publishedInterface.Name}.");
                                        return true;
                                    }
                                return false; })
                                )
                            {
                                elevatedInterfacesWithUnelevatedAccessMethods.Add(publishedInterface);
                            }
                            else
                            {
                                // If we didn't find the UnelevatedAccessAttributes on a method or event from the interface,
                                // We make no modification to the interface or its methods/events by adding them
                                // To the elevated access list only.
                                elevatedInterfaces.Add(publishedInterface);
                            }
                        });                        
                    }
                    else
                    {
                        elevatedInterfacesWithUnelevatedAccessMethods.AddRange(publishInterfaceAttributes.PublishedInterfaceTypes);
                    }

                    // Each interface from this attribute lands in exactly one of the two lists, so
                    // none is exposed both ways from it.
                    pInfo.ExposedTypesInfo
                        .AddUnelevatedType(elevatedInterfacesWithUnelevatedAccessMethods, null);

                    pInfo.ExposedTypesInfo
                        .AddElevatedTypes(elevatedInterfaces, null);

                }
               
                // Interfaces listed by PublishedUnelevatedInterfaceAttribute are added as
                // unelevated whatever the process elevation, after the split above.
                var publishUnelevatedInterfaceAttributes = pluginType.GetAttribute<PublishedUnelevatedInterfaceAttribute>();
                if (publishUnelevatedInterfaceAttributes != null)
                {
                    if (publishUnelevatedInterfaceAttributes.PublishedUnelevatedInterfaceTypes.Where(interfaceType => !(interfaceType.isPublishable(_Logger))).Any())
                    {
                        _Logger?.Warning($"{nameof(PublishFoundPluginAsync)} -  {pInfo.PluginName}|{pInfo.PluginId} is not completely async. This will be an error in future releases and will not be published.");
                    }
                    pInfo.ExposedTypesInfo
                        .AddUnelevatedType(publishUnelevatedInterfaceAttributes.PublishedUnelevatedInterfaceTypes, null);
                }

                // A plugin exposing no interface through either attribute is not published.
                if (!pInfo.ExposedTypesInfo.Any())
                {
                    _Logger?.Trace($"{nameof(PublishFoundPluginAsync)} - Did not find any interfaces to publish in {pInfo.PluginId}.");
                    return;
                }
                if (!pInfo.IsValid(_Logger))
                {
                    _Logger?.Error($"{nameof(PublishFoundPluginAsync)} - Invalid {nameof(PublishedPluginInfo)} object has been generated from the attributes");
                    return;
                }
                try
                {
                    // Start of custody tracking
                    List < Guid > publishingAllowList = new();
                    // The allow list is the union of PluginsToPublish from the agent config and
                    // PublishingAllowList from the JSON settings; a null or empty settings list
                    // adds nothing, and duplicates do no harm since only Contains is used.
                    publishingAllowList.AddRange(_UnifiedAgentConfig.PluginsToPublish);

                    List < Guid > allowListFromSettingsFile = _ApplicationSettings.GetSettings<UnifiedAgentJsonSettings>()?.PublishingAllowList;
                    if (allowListFromSettingsFile is not null)
                    {
                        if(allowListFromSettingsFile.Any())
                        {
                            _Logger?.Trace($"Found {allowListFromSettingsFile.Count} in the settings file to be allowed to publish..");
                            publishingAllowList.AddRange(allowListFromSettingsFile);
                        }

                    }

                    // RPC availability is checked again immediately before the calls that need it.
                    var rpcSystem = _PluginManagement.RpcSystemAvailable;
                    if (rpcSystem == false)
                    {
                        _Logger?.Trace($"Rpc System is not Available. Can't publish plugins..");
                        return;
                    }

                    // Ensure Plugin isn't already being published
                    var alreadyPublished = await _PluginManagement.IsPluginAvailableAsync(pInfo.PluginId);
                    if (alreadyPublished)
                    {
                        _Logger?.Trace($"Plugin {pInfo.PluginId} already published.");
                        return;
                    }

                    // Finally, check to see if we have been told we are allowed to publish this plugin.
                    if ((!publishingAllowList.Contains(pInfo.PluginId)) && (_Registrations.IsPluginRegisteredForAgent(_MyAgentDeets.Id,pInfo.PluginId) == false))
                    {
                        _Logger?.Trace($"Plugin {pInfo.PluginId} is not in the {nameof(publishingAllowList)} list or null.");
                        return;
                    }

                    // End of custody tracking, if we havent returned yet, its in the custody tracking, keep publishing

                    _Logger?.Info($"{nameof(PluginPublisher<T>)} is attempting to publish {pInfo.PluginId}");
                    // Exceptions from this block are logged by the catches below and not rethrown,
                    // so the discarded task does not end faulted from them.
                    await _PluginManagement.PublishPluginAsync(pInfo, plugin);
                }
                catch (AggregateException ex)
                {
                    _Logger?.Error(ex);
                }
                catch (Exception ex)
                {
                    _Logger?.Error(ex);
                }
            }
            catch (Exception exc)
            {
                _Logger?.Error(exc, $"{nameof(PublishFoundPluginAsync)} - Exception received.");
            }
        }


        /// <summary>
        /// Rescans every plugin of type T known to the plugin manager and starts one unawaited
        /// publish per plugin.
        /// </summary>
        private void FindAndPublishPlugins()
        {
            // Returns once disposal has begun, so no new publishes start from a late rescan.
            if (_Disposing)
                return;

            try
            {
                var pluginsOfTypeT = _PluginManager.FindPluginsByType<T>();

                if (pluginsOfTypeT == null)
                    return;

                if (!pluginsOfTypeT.Any())
                    return;

                // Same filter as the PluginsStarted handler: dynamic assemblies and assemblies
                // with an empty Location are dropped.
                pluginsOfTypeT = (from p in pluginsOfTypeT where p.GetType().Assembly.IsDynamic == false && p.GetType().Assembly.Location != string.Empty select p).ToList();
                pluginsOfTypeT.ForEach(x => { _ = PublishFoundPluginAsync(x); }) ;

            }
            catch (Exception exc)
            {
                // Errors while finding plugins are only logged; publishes already started keep
                // running.
                _Logger?.Error(exc, $"{nameof(FindAndPublishPlugins)} - Exception received.");
            }
        }

        public bool IsDisposed { get; private set; }
        /// <summary>
        /// Set before the handlers are removed; FindAndPublishPlugins checks it and returns.
        /// </summary>
        private bool _Disposing { get; set; } // Used for cleanup with code that may not be safe to run if we are disposing of this.

        protected virtual void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    _Disposing = true;
                    // Remove all plugin subscriptions

                    _PluginManager.PluginsStarted -= OnPluginsStartedEventHandler;
                    _PluginManagement.RpcSystemAvailableEvent -= OnRpcSystemAvailableEvent;                    
                    // Publish tasks still running after this log nothing, since every log call
                    // uses the null-conditional operator.
                    _Logger = null;
                }

                IsDisposed = true;
            }
        }

        /// <summary>
        /// Can be called repeatedly; only the first call unsubscribes the handlers and clears the
        /// logger.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
