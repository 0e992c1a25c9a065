/*
 * Builds plugin classes at run time for remotely published plugins. Given a plugin id or an
 * interface type, it asks the plugin management service for PublishedPluginInfo and emits a class
 * that derives from BaseDynamicAgentPlugin and implements the plugin's interfaces. Each emitted
 * method first calls ThrowIfPluginUnavailable and then forwards to a private field typed as its
 * interface, and each event gets a private method that raises it. Generation runs in a fixed
 * order: assembly, class and attributes, fields, constructor, methods, then events. The assembly
 * can be written to disk when a registry flag is set. Requests made while the RPC system is down
 * are kept in two locked sets, and when RPC becomes available each kept id or type is announced
 * through OnMissingDynamicPluginFound, as is every newly published plugin.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.UnifiedAgent.Common;
using Torritix.UnifiedAgent.DynamicObjectGenerator;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Microsoft;
using Exception = System.Exception;
using Task = System.Threading.Tasks.Task;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <inheritdoc />
    /// <summary>
    /// This is a DCF Dynamic plugin generator class.
    /// </summary>
    public sealed class DynamicPluginGenerator : DynamicPluginResolverBase
    {
        private const string ThrowIf = "ThrowIfRpcSystemUnavailable";
        /// <summary>
        /// Name of the non-public base method that every forwarded method body calls before passing
        /// the call on to the interface field.
        /// </summary>
        private const string ThrowIfPluginUnavailableMethodName = "ThrowIfPluginUnavailable";
        /// <summary>
        /// Appended to the assembly name to form the saved file name, so an AssemblyName of Foo is
        /// written as Foo.dny.
        /// </summary>
        private const string SavedAssemblyExtension = ".dny";
        /// <summary>
        /// Registry value name read under SaveAssemblyRegistryKey by ShouldSaveAssembly.
        /// </summary>
        private const string SaveAssemblyRegKeyValueName = "SaveDynamicPlugins";
        private readonly IAgent _agent;
        private readonly ILog _Log;
        private readonly IPluginManagement _PluginManagement;
        /// <summary>
        /// Registry key for the save assembly option.  
        /// This is internal so the ut tests can access this.
        /// </summary>
        internal readonly string SaveAssemblyRegistryKey;
        /// <summary>
        /// Plugin ids requested while the RPC system was unavailable. The Guid overload of
        /// ResolvePluginInternalAsync fills it and the RPC-available handler drains it, always
        /// under _PublishedPluginGuidsLock. Because it is a set, a repeated request for the same id
        /// is replayed only once.
        /// </summary>
        private readonly HashSet<Guid> _PublishedPluginGuids = new HashSet<Guid>();
        private readonly object _PublishedPluginGuidsLock = new object();
        /// <summary>
        /// Guards _PublishedPluginInterfaceTypes. The two caches have separate locks, so an id
        /// request never waits on a type request.
        /// </summary>
        private readonly object _PublishedPluginInterfacesLock = new object();
        /// <summary>
        /// Interface types requested while the RPC system was unavailable; the type counterpart of
        /// _PublishedPluginGuids.
        /// </summary>
        private readonly HashSet<Type> _PublishedPluginInterfaceTypes = new HashSet<Type>();

        /// <summary>
        /// Backing field for LocalRegistryWrapper; it stays null until first read or until tests
        /// set it.
        /// </summary>
        private IRegistryWrapper _InternalRegistryWrapper;

        /// <summary>
        /// DynamicPluginGenerator constructor.
        /// </summary>
        /// <param name="agent">The agent that this plugin resolver comes from.</param>
        /// <param name="pluginManagement">Used to notify the rest of UAG when a plugin is missing.</param>
        /// <param name="saveAssemblyRegistryKey"> The registry key that will be used for the save assembly flag.</param>
        /// <param name="log"> A log to be used for logging in DCF should always be null unless there is a specific debugging effort.</param>
        public DynamicPluginGenerator([NotNull] IAgent agent, [NotNull] IPluginManagement pluginManagement,
                                       [NotNullOrWhiteSpace] string saveAssemblyRegistryKey = "DebugDynamicPlugin", ILog log = null)
        {
            // Bad arguments fail here, before the event subscriptions below, so an instance that
            // throws is never attached to the plugin management events.
            Requires.NotNull(agent, nameof(agent));
            Requires.NotNull(pluginManagement, nameof(pluginManagement));
            Requires.NotNullOrWhiteSpace(saveAssemblyRegistryKey, nameof(saveAssemblyRegistryKey));
            _agent = agent;
            _PluginManagement = pluginManagement;
            // The stored key is the agent's product registry path joined by Path.Combine with the
            // given name, so with the default argument its last segment is DebugDynamicPlugin.
            SaveAssemblyRegistryKey = Path.Combine(_agent.RegPathAppProduct, saveAssemblyRegistryKey);
            // The first handler announces newly published plugins; the second replays requests
            // that were cached while RPC was down.
            _PluginManagement.RemotePluginPublishedEvent += _PluginManagement_RemotePluginPublishedEvent;
            _PluginManagement.RpcSystemAvailableEvent += PluginManagementOnRpcSystemAvailableEvent;
            _Log = log;
        }

        /// <summary>
        /// This is for the ut tests to avoid setting up an actual registry.
        /// </summary>
        [ExcludeFromCodeCoverage]
        internal IRegistryWrapper LocalRegistryWrapper
        {
            // Falls back to the local machine registry on first use, so tests must set this
            // property before anything reads ShouldSaveAssembly.
            get => _InternalRegistryWrapper ?? (_InternalRegistryWrapper = RegistryWrapper.LocalMachine);
            set => _InternalRegistryWrapper = value;
        }

        /// <summary>
        /// Read from the registry on every access rather than cached, so a change to
        /// SaveDynamicPlugins affects the next plugin generated; a missing value counts as false.
        /// </summary>
        private bool ShouldSaveAssembly =>
            LocalRegistryWrapper.GetRegKeyBoolean(SaveAssemblyRegistryKey, SaveAssemblyRegKeyValueName, false);

        /// <summary>
        /// Replays every id and interface type cached by the two ResolvePluginInternalAsync
        /// overloads, raising OnMissingDynamicPluginFound for each on the thread pool so this
        /// handler does not wait for listeners. Each set is then emptied so every cached request is
        /// replayed once.
        /// </summary>
        private void PluginManagementOnRpcSystemAvailableEvent(object sender, EventArgs e)
        {
            _Log?.Trace($"PluginManagementOnRpcSystemAvailableEvent - Enter");
            lock (_PublishedPluginGuidsLock)
            {
                _Log?.Trace($"{nameof(PluginManagementOnRpcSystemAvailableEvent)} - Processing {_PublishedPluginGuids.Count} PluginIds");
                foreach (var pluginId in _PublishedPluginGuids)
                {
                    try
                    {
                        _Log?.Trace($"{nameof(PluginManagementOnRpcSystemAvailableEvent)} - Notifying DCF about pluginId {pluginId:B}");
                        // The foreach variable is a fresh variable on each iteration, so each
                        // queued task keeps its own id even though the set is cleared right after
                        // the loop.
                        Task.Run(() => OnMissingDynamicPluginFound(new DynamicPluginFoundByIdEventArgs(pluginId)));
                    }
                    catch (Exception exception)
                    {
                        _Log?.Error(exception, $"{nameof(PluginManagementOnRpcSystemAvailableEvent)} - Notifying DCF about pluginId {pluginId:B}");
                    }
                }
                // Cleared while the lock is still held. An id whose add waited on the lock is
                // added after this clear and stays cached until the next RPC-available event.
                _PublishedPluginGuids.Clear();
            }
            lock (_PublishedPluginInterfacesLock)
            {
                _Log?.Trace($"{nameof(PluginManagementOnRpcSystemAvailableEvent)} - Processing {_PublishedPluginInterfaceTypes.Count} plugin interfaces");
                foreach (var interfaceType in _PublishedPluginInterfaceTypes)
                {
                    try
                    {
                        _Log?.Trace($"{nameof(PluginManagementOnRpcSystemAvailableEvent)} - Notifying DCF about pluginType {interfaceType}");
                        // Same per-iteration capture as the id loop above, here with the interface
                        // type.
                        Task.Run(() => OnMissingDynamicPluginFound(new DynamicPluginFoundByTypeEventArgs(interfaceType)));
                    }
                    catch (Exception exception)
                    {
                        _Log?.Error(exception, $"{nameof(PluginManagementOnRpcSystemAvailableEvent)} - Notifying DCF about pluginType {interfaceType}");
                    }
                }
                _PublishedPluginInterfaceTypes.Clear();
            }
            _Log?.Trace($"PluginManagementOnRpcSystemAvailableEvent - Exit");
        }

        /// <inheritdoc />
        /// <summary>
        /// Method for plugin generation based on a Guid.
        /// This method will generate the necessary assembly and return the newly created class within that assembly.
        /// </summary>
        /// <param name="pluginId">A Guid representing the plugin to generate</param>
        /// <returns>A Type object that represents the newly generated type within the new assembly.</returns>
        protected override async Task<Type> ResolvePluginInternalAsync(Guid pluginId)
        {
            // Guid.Empty is rejected before the try block, so this ArgumentException reaches the
            // caller instead of becoming a logged null.
            if (pluginId == Guid.Empty)
            {
                throw new ArgumentException($"The parameter {nameof(pluginId)} cannot equal {Guid.Empty}", nameof(pluginId));
            }

            Type returnType = null;
            try
            {
                // There are three outcomes. An available plugin gives a generated type. RPC up but
                // the plugin unavailable gives null with a trace. RPC down caches the id for
                // replay and also gives null.
                if (_PluginManagement.RpcSystemAvailable)
                {
                    if (await _PluginManagement.IsPluginAvailableAsync(pluginId).ConfigureAwait(false))
                    {
                        var result = await _PluginManagement.GetPluginInfoAsync(pluginId).ConfigureAwait(false);
                        returnType = await GenerateDynamicPluginAsync(result).ConfigureAwait(false);
                    }
                    else
                    {
                        _Log?.Trace($"{nameof(ResolvePluginInternalAsync)} - The plugin {pluginId:B} is not available {nameof(_PluginManagement.RpcSystemAvailable)} = {_PluginManagement.RpcSystemAvailable}");
                    }
                }
                else
                {
                    _Log?.Trace($"{nameof(ResolvePluginInternalAsync)} - The RPC system is not available adding {pluginId:B} to cache list");
                    // The id is remembered so that PluginManagementOnRpcSystemAvailableEvent can
                    // announce it later through OnMissingDynamicPluginFound.
                    lock (_PublishedPluginGuidsLock)
                    {
                        _PublishedPluginGuids.Add(pluginId);
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure in the remote queries or in generation is logged and turned into a
                // null result.
                _Log?.Error(exception,
                    $"{nameof(ResolvePluginInternalAsync)} - Exception creating plugin: \"{pluginId.ToString("D")}\"");
                returnType = null;
            }

            return returnType;
        }

        /// <inheritdoc />
        /// <summary>
        /// Method for plugin generation based on an interface type.
        /// This method will generate the necessary assembly and return the newly created class within that assembly.
        /// </summary>
        /// <param name="interfaceType">An interface type</param>
        /// <returns>A List of type objects that represents the newly generated type within the new assembly.</returns>
        protected override async Task<List<Type>> ResolvePluginInternalAsync(Type interfaceType)
        {
            _Log?.Debug($"{nameof(ResolvePluginInternalAsync)} - Enter");
            // A null type throws before the try block, so it is not caught and logged like later
            // failures.
            if (interfaceType == null)
            {
                throw new ArgumentException($"The parameter {nameof(interfaceType)} cannot be null",
                                             nameof(interfaceType));
            }

            // The list starts empty, so when RPC is up but no plugin offers the interface the
            // caller gets an empty list. RPC being down, duplicate infos or an outer failure give
            // null instead.
            var returnType = new List<Type>();
            try
            {
                if (_PluginManagement.RpcSystemAvailable)
                {
                    if (await _PluginManagement.IsPluginAvailableAsync(interfaceType).ConfigureAwait(false))
                    {
                        var resultList = await _PluginManagement.GetPluginInfoAsync(interfaceType).ConfigureAwait(false);
                        // Groups the returned infos by their own equality. If any two entries
                        // compare equal, the whole request returns null and nothing is generated:
                        // for example, [A, B, A] yields null rather than types for A and B.
                        if (resultList.GroupBy(x => x)
                            .Where(g => g.Count() > 1).Select(y => y.Key.PluginId).Distinct().Any())
                        {
                            _Log?.Error($"{nameof(ResolvePluginInternalAsync)} -GetPluginInfoAsync returned plugins with duplicates info found");
                            return null;
                        }

                        // Each plugin has its own try block, so one failing plugin is logged and
                        // the rest are still generated.
                        foreach (var pluginInfo in resultList)
                        {
                            try
                            {
                                _Log?.Debug($"{nameof(ResolvePluginInternalAsync)} - Searching for plugin {pluginInfo.PluginId} via {nameof(_agent.FindPluginByGuid)}");
                                // Plugins the agent already finds by id are skipped, so a plugin
                                // it already has is not generated again.
                                if (_agent.FindPluginByGuid(pluginInfo.PluginId) != null)
                                {
                                    _Log?.Debug($"{nameof(ResolvePluginInternalAsync)} - {nameof(_agent.FindPluginByGuid)} found plugin, skipping");
                                    continue;
                                }
                                var generatedType = await GenerateDynamicPluginAsync(pluginInfo).ConfigureAwait(false);
                                // GenerateDynamicPluginAsync returns null for an invalid info, and
                                // that null is left out of the list.
                                if (generatedType != null)
                                {
                                    returnType.Add(generatedType);
                                }
                            }
                            catch (Exception exception)
                            {
                                _Log?.Error(exception,
                                    $"{nameof(ResolvePluginInternalAsync)} - Exception creating plugin: \"{pluginInfo.PluginId.ToString("D")}\"");
                            }
                        }
                    }
                    else
                    {
                        _Log?.Trace($"{nameof(ResolvePluginInternalAsync)} - The plugin {interfaceType} is not available {nameof(_PluginManagement.RpcSystemAvailable)} = {_PluginManagement.RpcSystemAvailable}");
                    }
                }
                else
                {
                    _Log?.Trace($"{nameof(ResolvePluginInternalAsync)} - The RPC system is not available - returning null");
                    // Cached for PluginManagementOnRpcSystemAvailableEvent, which later raises
                    // DynamicPluginFoundByTypeEventArgs for this type.
                    lock (_PublishedPluginInterfacesLock)
                    {
                        _PublishedPluginInterfaceTypes.Add(interfaceType);
                    }
                    returnType = null;
                }
            }
            catch (Exception exception)
            {
                _Log?.Error(exception,
                    $"{nameof(ResolvePluginInternalAsync)} - Exception while attempting to generate a dynamic plugin.");
                returnType = null;
            }
            _Log?.Debug($"{nameof(ResolvePluginInternalAsync)} - Exit");

            return returnType;
        }

        /// <summary>
        /// GenerateDynamicPluginAsync is the method that actually performs the operation on an PublishedPluginInfo object.
        /// </summary>
        /// <param name="pluginInfo">A PublishedPluginInfo to process.</param>
        /// <returns> Type</returns>
        private async Task<Type> GenerateDynamicPluginAsync(PublishedPluginInfo pluginInfo)
        {
            _Log?.Debug($"{nameof(GenerateDynamicPluginAsync)} - Enter");
            Type returnType = null;
            // An info that fails IsValid produces no type, only an error log.
            if (pluginInfo.IsValid(_Log))
            {
                var interfaceTypes = new HashSet<Type>();
                // badList receives the exposed interfaces that could not be resolved. They are
                // only warned about below, and the class is built from the ones that were found.
                var interfaceTypeList = pluginInfo.GetExposedInterfaceTypes(out var badList, _Log).RemoveTypesThatAreInherited();
                // IFrameworkPluginConditionNotification is removed, so the generated class neither
                // lists it as an implemented interface nor gets a forwarding field for it.
                // SetupMethods and SetupEvents also skip it among base interfaces.
                interfaceTypeList.RemoveAll(ty => ty == typeof(IFrameworkPluginConditionNotification)); // Always the top level interface in some cases
                // Sorting by full name fixes the order in which interfaces are implemented and
                // their members emitted. That order also decides which interface's field forwards
                // a base interface shared by two of them.
                interfaceTypeList.Sort(TypeSorter.CompareTypesByFullName);

                if (badList.Any())
                {
                    _Log?.Warning($"{nameof(GenerateDynamicPluginAsync)} - The type {string.Join(", ", badList.ToArray())} were not found");
                }

                // The HashSet drops any interface listed twice before the setup steps iterate it.
                foreach (var type in interfaceTypeList)
                {
                    interfaceTypes.Add(type);
                }

                // Each step continues from the creator returned by the previous one. Fields are
                // declared before the methods that forward to them by the same
                // ProxyFieldNameFromType name.
                var assemblyCreator = SetupAssemblyCreator(pluginInfo);
                var classBodyCreator = SetupClassAndInheritance(assemblyCreator, pluginInfo, interfaceTypes);
                classBodyCreator = SetupFieldsForInterfacePassthrough(classBodyCreator, interfaceTypes);
                classBodyCreator = SetupConstructor(classBodyCreator, pluginInfo);
                classBodyCreator = SetupMethods(classBodyCreator, interfaceTypes);
                classBodyCreator = SetupEvents(classBodyCreator, interfaceTypes);

                // Produce finishes the class and returns the new Type, which is this method's
                // result.
                returnType = classBodyCreator.Produce();
                if (ShouldSaveAssembly)
                {
                    try
                    {
                        _Log?.Info($"{nameof(GenerateDynamicPluginAsync)} - Assembly being saved");
                        // A failure to save is logged as a warning and does not discard the type
                        // already produced.
                        assemblyCreator.Save("");
                    }
                    catch (Exception exception)
                    {
                        _Log?.Warning(exception, $"{nameof(GenerateDynamicPluginAsync)} - Exception saving plugin");
                    }
                }
            }
            else
            {
                _Log?.Error($"{nameof(GenerateDynamicPluginAsync)} - The {nameof(_PluginManagement.GetPluginInfoAsync)} method returned an invalid {nameof(PublishedPluginInfo)} object");
            }
            return returnType;
        }

        /// <summary>
        /// Handles any events raised by DPM when a new plugin is published.
        /// </summary>
        /// <param name="sender">The object raising the event.</param>
        /// <param name="e">The arguments for the event.</param>
        private void _PluginManagement_RemotePluginPublishedEvent(object sender, PublishedPluginInfo e)
        {
            // A null info is ignored.
            if (e == null) return;
            _Log?.Trace($"{nameof(_PluginManagement_RemotePluginPublishedEvent)} - Plugin \"{e.PluginName}\" {e.APIVersion} Id={e.PluginId:B} published. {nameof(_PluginManagement.RpcSystemAvailable)} = {_PluginManagement.RpcSystemAvailable}");
            // Notifications run on the thread pool so the publishing event is not held up by
            // listeners. Unlike the cached-request path, this path raises them whatever the value
            // of RpcSystemAvailable.
            Task.Run(() =>
            {
                try
                {
                    // The id notification comes first, then one notification per interface type
                    // among ToTypes' keys; types that fail to resolve go to the discarded out
                    // value.
                    OnMissingDynamicPluginFound(new DynamicPluginFoundByIdEventArgs(e.PluginId));
                    var types = e.ToTypes(out _, _Log);
                    foreach (var type in types.Keys)
                    {
                        OnMissingDynamicPluginFound(new DynamicPluginFoundByTypeEventArgs(type));
                    }
                }
                catch (Exception exception)
                {
                    // An exception from any notification stops the remaining ones for this plugin
                    // and is only logged.
                    _Log?.Error(exception, $"{nameof(_PluginManagement_RemotePluginPublishedEvent)} - Error while notifying DCF about missing dynamic plugin: {e.PluginId}");
                }
            });
        }

        private IAssemblyCreator SetupAssemblyCreator(PublishedPluginInfo publishedPluginInfo)
        {
            // With saving on, the creator also emits symbols and targets AssemblyName plus .dny in
            // the agent data directory; otherwise a creator with no save target is used.
            if (ShouldSaveAssembly)
            {
                _Log?.Info($"{nameof(SetupAssemblyCreator)} - Creating assembly that can be saved");
                return AssemblyCreator.CreateAndSaveWithSymbolsAssemblyCreator(publishedPluginInfo.AssemblyName, publishedPluginInfo.AssemblyName + SavedAssemblyExtension, _agent.AgentDataDirectory);
            }
            _Log?.Info($"{nameof(SetupAssemblyCreator)} - Creating assembly that cannot be saved");
            return AssemblyCreator.CreateAssemblyCreator(publishedPluginInfo.AssemblyName);
        }

        private IClassBodyCreator SetupClassAndInheritance(IAssemblyCreator assemblyCreator, PublishedPluginInfo publishedPluginInfo, IEnumerable<Type> interfaceTypes)
        {
            // The class is public, marked BeforeFieldInit and derives from BaseDynamicAgentPlugin;
            // the loop below then adds each interface.
            var classCreator = assemblyCreator.CreateClass(publishedPluginInfo.ClassName).PublicClass()
                .BeforeFieldInit().InheritsFrom<BaseDynamicAgentPlugin>().Produce();
            foreach (var type in interfaceTypes)
            {
                classCreator.ImplementsInterface(type);
            }

            var classBodyCreator = classCreator.Produce();

            // Enum.TryParse without the ignoreCase argument is case-sensitive, so a category
            // string that matches no Category name exactly, or a null one, falls back to
            // Category.Other with a warning.
            if (!Enum.TryParse(publishedPluginInfo.PluginCategory, out Category category))
            {
                _Log?.Warning(
                    $"{nameof(SetupClassAndInheritance)} - {nameof(publishedPluginInfo.PluginCategory)} value {publishedPluginInfo.PluginCategory} could not be parsed setting value to {Category.Other}");
                category = Category.Other;
            }

            // PluginAttribute gets the id in the braced B format and the plugin name as
            // constructor arguments, plus Category and Version; the publisher's name, support and
            // website go into PublisherAttribute properties.
            classBodyCreator.AddClassAttribute<PluginAttribute>()
                .AddConstructorParameter(publishedPluginInfo.PluginId.ToString("B"))
                .AddConstructorParameter(publishedPluginInfo.PluginName).AddProperty("Category", category)
                .AddProperty("Version", publishedPluginInfo.APIVersion).Produce().AddClassAttribute<PublisherAttribute>()
                .AddProperty("Name", publishedPluginInfo.PublisherName)
                .AddProperty("Support", publishedPluginInfo.PublisherSupport)
                .AddProperty("Website", publishedPluginInfo.PublisherWebsite).Produce();

            return classBodyCreator;
        }

        private IClassBodyCreator SetupFieldsForInterfacePassthrough(IClassBodyCreator classBodyCreator, IEnumerable<Type> interfaceTypes)
        {
            foreach (var type in interfaceTypes)
            {
                try
                {
                    // Declares one private readonly field per interface, named by
                    // ProxyFieldNameFromType; CreateMethod forwards calls through exactly this
                    // name.
                    classBodyCreator.CreateField(type, type.ProxyFieldNameFromType()).PrivateField().ReadOnlyField()
                        .Produce();
                }
                catch (DuplicateNameException exception)
                {
                    // A name clash is traced, and that field is skipped in favour of the one
                    // already declared.
                    _Log?.Trace(exception);
                }
            }

            return classBodyCreator;
        }

        private static IClassBodyCreator SetupConstructor(IClassBodyCreator classBodyCreator, PublishedPluginInfo publishedPluginInfo)
        {
            // Emits a public constructor taking an IAgent. It calls the non-public
            // BaseDynamicAgentPlugin constructor with that agent and the plugin's FileVersion as a
            // constant string, then returns.
            return classBodyCreator.CreateConstructor().PublicConstructor().HideBySignature()
                .AddParameter(typeof(IAgent), "agent", ParameterAttributes.None, null).Produce().CallConstructor(typeof(BaseDynamicAgentPlugin)).NonPublicMethod().InstanceMethod()
                .AddMethodParameterFromParameter(typeof(IAgent), "agent")
                .AddMethodParameterFromObject<string>(publishedPluginInfo.FileVersion).Produce().ReturnFromMethod().Produce();
        }

        private IClassBodyCreator SetupMethods(IClassBodyCreator classBodyCreator, IEnumerable<Type> interfaceTypes)
        {

            // Shared across all top-level interfaces, so a base interface inherited by several of
            // them has its methods emitted once. They forward through the field of the first such
            // interface in sorted order.
            var baseInterfaces = new HashSet<Type>();

            foreach (var type in interfaceTypes)
            {
                // For an interface, GetMethods returns only the members it declares, including
                // property accessors. Inherited members are therefore added by the GetInterfaces
                // loop below, which covers indirect bases too.
                foreach (var methodInfo in type.GetMethods())
                {
                    CreateMethod(ref classBodyCreator, methodInfo, type);
                }
                foreach (var derivedInterface in type.GetInterfaces())
                {
                    if (baseInterfaces.Contains(derivedInterface)) continue;
                    if (derivedInterface == typeof(IFrameworkPluginConditionNotification)) continue;
                    baseInterfaces.Add(derivedInterface);

                    foreach (var methodInfo in derivedInterface.GetMethods())
                    {
                        // Base-interface methods forward through the top-level interface's field,
                        // because type, not derivedInterface, is passed.
                        CreateMethod(ref classBodyCreator, methodInfo, type);
                    }
                }
            }

            return classBodyCreator;
        }

        /// <summary>
        /// Emits one public method matching methodInfo whose body calls ThrowIfPluginUnavailable,
        /// then calls the same-named method on the interface field, passing every parameter in
        /// order. The creator is passed by ref because the final Produce returns the creator the
        /// caller continues with.
        /// </summary>
        private void CreateMethod(ref IClassBodyCreator classBodyCreator, MethodInfo methodInfo, Type interfaceType)
        {
            try
            {
                //The compiler can generate it's own methods, this exempts them.
                if (methodInfo.CustomAttributes
                    .Any(c => c.AttributeType == typeof(CompilerGeneratedAttribute)))
                {
                    return;
                }
                // HideBySig, public, final, NewSlot and virtual together are the attributes of an
                // implicit, non-overridable interface implementation, so the method satisfies the
                // interface member by signature.
                var methodCreator = classBodyCreator.CreateMethod(methodInfo.Name, methodInfo.ReturnType)
                    .HideBySignature().PublicMethod().FinalMethod().NewSlot().VirtualMethod();

                foreach (var param in methodInfo.GetParameters())
                {
                    // Parameter attributes and default values are copied, so optional and
                    // by-reference parameters keep the interface's signature.
                    methodCreator.AddParameter(param.ParameterType, param.Name, param.Attributes, param.DefaultValue);
                }

                var propertyBody = methodCreator.Produce();
                // The availability check runs on every call, before the forwarded call.
                propertyBody.CallMethod(null,ThrowIfPluginUnavailableMethodName).NonPublicMethod().InstanceMethod().Produce();
                var passthroughBody = propertyBody.CallMethodOnField(interfaceType.ProxyFieldNameFromType(), methodInfo.Name)
                    .PublicMethod().InstanceMethod();

                foreach (var parameterInfo in methodInfo.GetParameters())
                {
                    passthroughBody.AddMethodParameterFromParameter(parameterInfo.ParameterType, parameterInfo.Name);
                }
                //Need to produce to get a method body to use to return.
                classBodyCreator = passthroughBody.Produce().ReturnFromMethod().Produce();
            }
            catch (DuplicateNameException exception)
            {
                // When the creator reports that a name is already in use, the exception is traced
                // and this method is skipped.
                _Log?.Trace(exception);
            }
        }

        private IClassBodyCreator SetupEvents(IClassBodyCreator classBodyCreator, IEnumerable<Type> interfaceTypes)
        {
            // Uses the same shared set and the same IFrameworkPluginConditionNotification
            // exclusion as SetupMethods.
            var baseInterfaces = new HashSet<Type>();

            foreach (var type in interfaceTypes)
            {
                foreach (var eventInfo in type.GetEvents())
                {
                    CreateEvent(ref classBodyCreator, eventInfo, type);
                }
                foreach (var derivedInterface in type.GetInterfaces())
                {
                    if (baseInterfaces.Contains(derivedInterface)) continue;
                    if (derivedInterface == typeof(IFrameworkPluginConditionNotification)) continue;
                    baseInterfaces.Add(derivedInterface);

                    foreach (var eventInfo in derivedInterface.GetEvents())
                    {
                        CreateEvent(ref classBodyCreator, eventInfo, type);
                    }
                }
            }

            return classBodyCreator;
        }

        /// <summary>
        /// Declares a public event of the handler's type, then a private method named after the
        /// parent interface and the event that raises it. A DuplicateNameException skips the rest
        /// of that event.
        /// </summary>
        private void CreateEvent(ref IClassBodyCreator classBodyCreator, EventInfo eventInfo, Type parentInterfaceType)
        {
            try
            {
                classBodyCreator.CreateEvent(eventInfo.EventHandlerType.UnderlyingSystemType, eventInfo.Name).PublicEvent().Produce();

                // For example, a Changed event reached through IFoo gives a method named
                // IFoo_Changed.
                var functionName = parentInterfaceType.Name + "_" + eventInfo.Name;
                var argType = typeof(EventArgs);
                // A generic handler type supplies its first generic argument as the type of e, so
                // EventHandler<T> gives T; any non-generic handler type uses EventArgs.
                if (eventInfo.EventHandlerType.IsGenericType)
                {
                    argType = eventInfo.EventHandlerType.GenericTypeArguments[0];
                }
                classBodyCreator.CreateMethod(functionName, null)
                    .AddParameter(typeof(object),"sender",ParameterAttributes.None).AddParameter(argType,"e",ParameterAttributes.None)
                    .PrivateMethod().
                    HideBySignature()
                    .Produce().CallMethodOnField(eventInfo.Name, "Invoke").CheckForNullBeforeCall()
                    .InstanceMethod()
                    .PublicMethod()
                    .AddMethodParameterFromParameter(typeof(object), "this")
                    .AddMethodParameterFromParameter(argType, "e")
                    .Produce()
                    .ReturnFromMethod()
                    .Produce();
            }
            catch (DuplicateNameException exception)
            {
                _Log?.Trace(exception);
            }
        }
    }
}
