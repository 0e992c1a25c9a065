/*
 * Builds one runtime proxy class per plugin object and hands out one instance of it per asking
 * agent. The class derives from BasePublishingPluginProxy, implements every published interface
 * the plugin implements, and forwards calls and events to the plugin. Construction runs
 * CreateType, which passes a class body builder through fields, constructor, methods and events,
 * each step returning the builder the next one uses. CreateInstance calls the produced
 * constructor, wires the plugin's events to the proxy's forwarding methods, and caches the proxy
 * in an immutable dictionary guarded by _synLock. DisposeInstance unwires those handlers and drops
 * the cache entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common.Extensions;
using Torritix.UnifiedAgent.Common;
using Torritix.UnifiedAgent.DynamicObjectGenerator;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Microsoft;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    public class PublishingPluginProxyGenerator
    {
        /// <summary>
        /// Supplies the class name, the interface list and the publishing agent's elevation. It is
        /// also passed to every proxy constructor.
        /// </summary>
        public readonly PublishedPluginInfo PluginInfo;
        /// <summary>
        /// The object that every generated method and forwarded event reaches. Each proxy stores
        /// this same object once per published interface field.
        /// </summary>
        private readonly object _originalPlugin;
        /// <summary>
        /// Computed once in the constructor and used as the assembly name whether or not the
        /// assembly is saved.
        /// </summary>
        private readonly string _proxyAssemblyName;
        /// <summary>
        /// Set at the end of CreateType during construction. CreateInstance checks it before
        /// building instances.
        /// </summary>
        private Type _proxyType;
        /// <summary>
        /// Replaced in CreateType and never changed afterwards. The constructor builder, the field
        /// builder, CreateInstance and DisposeInstance all iterate this same set, so the
        /// constructor's extra parameters line up with the arguments CreateInstance supplies.
        /// </summary>
        private HashSet<Type> _implementingInterfaceTypes;
        /// <summary>
        /// Guards every read and replacement of _agentToInstanceDict, and the unwiring in
        /// DisposeInstance.
        /// </summary>
        private readonly object _synLock = new object();
        /// <summary>
        /// Holds one proxy per asking agent. It is replaced whole under _synLock rather than
        /// changed in place, so a reference read earlier never sees a partial update.
        /// </summary>
        private ImmutableDictionary<AgentDeets, BasePublishingPluginProxy> _agentToInstanceDict = ImmutableDictionary<AgentDeets, BasePublishingPluginProxy>.Empty;
        private readonly ILog _log;
        /// <summary>
        /// Appended to the file name only when ShouldSaveAssembly is set.
        /// </summary>
        private const string SavedAssemblyExtension = ".dny";
        /// <summary>
        /// Read only by SetupAssemblyCreator, which runs during construction. Changing
        /// ShouldSaveAssembly afterwards has no effect on the type already built.
        /// </summary>
        internal readonly string AssemblySaveDirectory;
        internal bool ShouldSaveAssembly;

        /// <summary>
        /// Builds the proxy type eagerly, so every failure of CreateType surfaces here. A null
        /// pluginInfo or plugin is rejected before anything is built, and interfaces the plugin
        /// does not implement raise InvalidCastException.
        /// </summary>
        internal PublishingPluginProxyGenerator(PublishedPluginInfo pluginInfo, object plugin, ILog log,
            bool shouldSaveAssembly, string assmeblySaveLocation)
        {
            Requires.NotNull(pluginInfo, nameof(pluginInfo));
            Requires.NotNull(plugin, nameof(plugin));

            this.PluginInfo = pluginInfo;
            this._originalPlugin = plugin;
            this._log = log;
            this._implementingInterfaceTypes = new HashSet<Type>();
            this.ShouldSaveAssembly = shouldSaveAssembly;
            this.AssemblySaveDirectory = assmeblySaveLocation;

            // Must be set before CreateType, because SetupAssemblyCreator reads it.
            this._proxyAssemblyName = this.PluginInfo.AssemblyName.AddGuidToAssemblyName();

            // Runs last, because it reads every field assigned above.
            this.CreateType();
        }

        /// <summary>
        /// Builds an in-memory assembly only: no saving and an empty save directory.
        /// </summary>
        public PublishingPluginProxyGenerator(PublishedPluginInfo pluginInfo, object plugin, ILog log) : this(pluginInfo, plugin, log, false, string.Empty)
        {
                    
        }

        /// <summary>
        /// Uses a check–build–recheck pattern. The cache is checked under the lock, then the slow
        /// reflection work of constructing and wiring runs outside it, then the cache is checked
        /// again under the lock before adding. A cached proxy is returned as is, so a later call's
        /// callerContext is not applied to it.
        /// </summary>
        public object CreateInstance(AgentDeets askingAgentDeets, ICallerContext callerContext)
        {
           

            if (this._proxyType == null)
            {
                throw new InvalidOperationException("Proxy type has not been created!");
            }

            lock (this._synLock)
            {
                // Cache hit: the instance built for this agent earlier is reused.
                if (this._agentToInstanceDict.TryGetValue(askingAgentDeets, out var baseProxy))
                {
                    this._log?.Trace($"{nameof(PublishingPluginProxyGenerator)}->{nameof(this.CreateInstance)}: Found an existing proxy instance for {askingAgentDeets.Name}");
                    return baseProxy;
                }
            }

            // The order must match SetupConstructor: info, agent, context, generator, then one
            // argument per published interface. For a plugin publishing two interfaces this makes
            // six arguments, and the last two are both the plugin object.
            var parameters = new List<object> { this.PluginInfo, askingAgentDeets, callerContext, this };
            foreach (var _ in this._implementingInterfaceTypes)
            {
                parameters.Add(this._originalPlugin);
            }

            // The constructor is found from the runtime types of the arguments, so each plugin
            // argument is matched by the plugin's concrete type.
            var instance = this._proxyType.GetConstructor(
                        parameters.Select(p => p?.GetType()).ToArray())
                    .Invoke(parameters.ToArray());

            // hook up the events for all the interfaces implemented by this type
            foreach (var publishedInterfaceType in this._implementingInterfaceTypes)
            {
                // The field name comes from ProxyFieldNameFromType, the same name the field
                // builder and CreateMethod use. The events come from the plugin's concrete type
                // for this interface.
                var field = this._proxyType.GetField(publishedInterfaceType.ProxyFieldNameFromType(), BindingFlags.Instance | BindingFlags.NonPublic);
                var events = this._originalPlugin.GetType().GetAllEvents(publishedInterfaceType).ToList();
                // Handlers are attached to the plugin object. The plugin therefore holds a
                // reference to this proxy until DisposeInstance unwires it.
                this.WireUpEvents(instance, field!, events, publishedInterfaceType, askingAgentDeets);
            }

            lock (this._synLock)
            {
                // Another call made this agent's proxy in the meantime: this one is unwired and
                // that one handed out.
                if (this._agentToInstanceDict.TryGetValue(askingAgentDeets, out var existingProxy))
                {
                    // CreateInstance already holds _synLock here. C# lock is re-entrant on the
                    // same thread, so this call does not block. The losing instance is not in the
                    // dictionary, so only its handlers are removed.
                    this.DisposeInstance(instance as BasePublishingPluginProxy);
                    return existingProxy;
                }

                // Add throws on a duplicate key, but the check just above, under the same lock,
                // rules that out.
                this._agentToInstanceDict = this._agentToInstanceDict.Add(askingAgentDeets, instance as BasePublishingPluginProxy);
            }

            this._log?.Info($"{nameof(PublishingPluginProxyGenerator)}->{nameof(this.CreateInstance)}: Created a proxy instance for class {this.PluginInfo.ClassName} to {askingAgentDeets.Name}");
            return instance;
        }

        /// <summary>
        /// Removes the inbound handlers for every published interface, then removes the proxy from
        /// the cache by reference. The proxy is found by reference because the dictionary is keyed
        /// by agent, not by proxy.
        /// </summary>
        public void DisposeInstance(BasePublishingPluginProxy proxyInstance)
        {
            lock (this._synLock)
            {
                foreach (var publishedInterfaceType in this._implementingInterfaceTypes)
                {
                    var field = this._proxyType.GetField(publishedInterfaceType.ProxyFieldNameFromType(), BindingFlags.Instance | BindingFlags.NonPublic);
                    // Uses the interface's own events, not the plugin type's GetAllEvents list
                    // that WireUpEvents used. UnWireEvents finds handlers by forwarding-method
                    // name rather than by the original list.
                    this.UnWireEvents(proxyInstance, field!, publishedInterfaceType.GetEvents(), publishedInterfaceType);
                }

                // remove reference to proxy
                AgentDeets foundCallerContext = null;
                // A linear scan over all entries. It stops at the first entry whose value is this
                // exact proxy.
                foreach (var (key, value) in this._agentToInstanceDict)
                {
                    if (proxyInstance != value)
                    {
                        continue;
                    }

                    foundCallerContext = key;
                    break;
                }

                // Stays null for a proxy that was never cached, such as the loser of a
                // CreateInstance race. In that case the dictionary is left unchanged.
                if (foundCallerContext != null)
                {
                    this._agentToInstanceDict = this._agentToInstanceDict.Remove(foundCallerContext);
                }
            }
        }

        /// <summary>
        /// Sets up all the dynamic things and then creates the type. Note that this is the expensive call.
        /// </summary>
        private void CreateType()
        {
            // A HashSet, so any type listed twice after filtering is kept only once.
            var interestingTypes = new HashSet<Type>();
            // notFound collects the interface names PluginInfo lists that could not be resolved.
            var implementedTypes = this.PluginInfo.GetExposedInterfaceTypes(out var notFound, this._log);
            var publishedInterfaceTypes = implementedTypes.RemoveTypesThatAreInherited();
            publishedInterfaceTypes.Sort(TypeSorter.CompareTypesByFullName);
            // Unresolved names are only logged. The type is still built from the interfaces that
            // were found.
            if (notFound.Any())
            {
                this._log?.Warning("PublishingPluginProxyGenerator - The type " + string.Join(", ", notFound.ToArray()) + " were not found");
            }

            foreach (var type in publishedInterfaceTypes)
            {
                interestingTypes.Add(type);
            }
            
            // invalid if not all the types are of the current plugin type
            if(interestingTypes.Any(i => !i.IsInstanceOfType(this._originalPlugin)))
            {
                throw new InvalidCastException("The plugin info does nt represent the plugin object.");
            }

            // Assigned only after the check, so every builder step below sees the final set.
            this._implementingInterfaceTypes = interestingTypes;

            // Order matters. Fields must exist before the constructor stores into them and before
            // generated methods call through them. Produce at the end closes the type, after which
            // no members can be added.
            var assemblyCreator = this.SetupAssemblyCreator();
            var classBodyCreator = this.SetupClassAndInheritance(assemblyCreator);
            classBodyCreator = this.SetupFieldsForInterfacePassthrough(classBodyCreator);
            classBodyCreator = this.SetupConstructor(classBodyCreator);
            classBodyCreator = this.SetupMethods(classBodyCreator);
            classBodyCreator = this.SetupEvents(classBodyCreator);
            this._proxyType = classBodyCreator.Produce();
            this._log?.Trace($"{nameof(PublishingPluginProxyGenerator)}->{nameof(this.CreateInstance)}: Created the proxy type of plugin {this.PluginInfo.PluginName}");
        }

        /// <summary>
        /// Sets up an Assembly Creator that will give us a method to create the assembly type.
        /// </summary>
        /// <returns></returns>
        private IAssemblyCreator SetupAssemblyCreator()
        {
            // Saving writes the assembly, with symbols, under the proxy assembly name (the plugin
            // assembly name with its Guid) plus ".dny" into AssemblySaveDirectory.
            if (this.ShouldSaveAssembly)
            {
                this._log?.Info($"{nameof(PublishingPluginProxyGenerator)}->{nameof(this.SetupAssemblyCreator)} - Creating assembly that can be saved");
                return AssemblyCreator.CreateAndSaveWithSymbolsAssemblyCreator(this._proxyAssemblyName, this._proxyAssemblyName + SavedAssemblyExtension, this.AssemblySaveDirectory);
            }

            this._log?.Trace($"{nameof(PublishingPluginProxyGenerator)}->{nameof(this.SetupAssemblyCreator)} - Creating assembly that cannot be saved");
            return AssemblyCreator.CreateAssemblyCreator(this._proxyAssemblyName);
        }

        /// <summary>
        /// The class that we are creating; what is it called ?; does it need to inherits another class;
        /// </summary>
        /// <param name="assemblyCreator"></param>
        /// <returns></returns>
        private IClassBodyCreator SetupClassAndInheritance(IAssemblyCreator assemblyCreator)
        {
            // The generated class takes the plugin's class name and is public. It derives from
            // BasePublishingPluginProxy, which supplies the base constructor and helper calls the
            // generated code invokes.
            this._log?.Verbose($"{nameof(PublishingPluginProxyGenerator)}->{nameof(this.SetupClassAndInheritance)}: Setting up the class for {this.PluginInfo.ClassName}");
            var classCreator = assemblyCreator
                .CreateClass(this.PluginInfo.ClassName)
                .PublicClass()
                .InheritsFrom(typeof(BasePublishingPluginProxy))
                .Produce()
                .BeforeFieldInit();
            // Each interface added here is satisfied by the methods and events that SetupMethods
            // and SetupEvents add later.
            foreach (var type in this._implementingInterfaceTypes)
            {
                classCreator.ImplementsInterface(type);
            }

            return classCreator.Produce();
        }

        /// <summary>
        /// Sets up the fields needed to call into the original plugin methods.
        /// </summary>
        /// <param name="classBodyCreator"></param>
        /// <returns></returns>
        private IClassBodyCreator SetupFieldsForInterfacePassthrough(IClassBodyCreator classBodyCreator)
        {
            this._log?.Verbose($"{nameof(PublishingPluginProxyGenerator)}->{nameof(this.SetupFieldsForInterfacePassthrough)}: Setting up the Fields for passthrough for {this.PluginInfo.ClassName}");
            // Creates one private read-only field per interface, typed as that interface. Its name
            // from ProxyFieldNameFromType is how the constructor, CreateMethod, CreateInstance and
            // DisposeInstance find it.
            foreach (var type in this._implementingInterfaceTypes)
            {
                try
                {
                    classBodyCreator
                        .CreateField(type, type.ProxyFieldNameFromType())
                        .PrivateField()
                        .ReadOnlyField()
                        .Produce();
                }
                catch (DuplicateNameException e)
                {
                    // An existing field of that name is logged at trace level, and the loop
                    // continues with the next interface.
                    this._log?.Trace(e, "Exception received in SetupFieldsForInterfacePassthrough");
                }
            }

            return classBodyCreator;
        }

        /// <summary>
        /// Sets up constructor for the proxy type. We need to bring in the plugin info and any interfaces it implements. 
        /// </summary>
        /// <param name="classBodyCreator"></param>
        /// <returns></returns>
        private IClassBodyCreator SetupConstructor(IClassBodyCreator classBodyCreator)
        {
            this._log?.Verbose($"{nameof(PublishingPluginProxyGenerator)}->{nameof(this.SetupConstructor)}: Setting up constructor class for {this.PluginInfo.ClassName}");
            // The first four parameters are fixed and are forwarded unchanged to the
            // BasePublishingPluginProxy constructor below.
            var constructorCreator = classBodyCreator.CreateConstructor()
                .PublicConstructor()
                .HideBySignature()
                .AddParameter(typeof(PublishedPluginInfo), "pluginInfo", ParameterAttributes.None, null)
                .AddParameter(typeof(AgentDeets), "askingAgentDeets", ParameterAttributes.None, null)
                .AddParameter(typeof(ICallerContext), "callerContext", ParameterAttributes.None, null)
                .AddParameter(typeof(PublishingPluginProxyGenerator), "generator", ParameterAttributes.None, null);

            foreach (var type in this._implementingInterfaceTypes)
            {
                // Each parameter is named "OG_" plus the interface's simple name.
                // StoreParameterInField below finds the parameter by exactly this name.
                constructorCreator.AddParameter(type, "OG_" + type.Name, ParameterAttributes.None, null);
            }

            var constructorBodyCreator = constructorCreator
                .Produce()
                .CallConstructor(typeof(BasePublishingPluginProxy))
                .PublicMethod()
                .InstanceMethod()
                .AddMethodParameterFromParameter(typeof(PublishedPluginInfo), "pluginInfo")
                .AddMethodParameterFromParameter(typeof(AgentDeets), "askingAgentDeets")
                .AddMethodParameterFromParameter(typeof(ICallerContext), "callerContext")
                .AddMethodParameterFromParameter(typeof(PublishingPluginProxyGenerator), "generator")
                .Produce();

            foreach (var type in this._implementingInterfaceTypes)
            {
                // Copies each OG_ parameter into its interface field. In every instance from
                // CreateInstance, each field therefore holds the original plugin.
                constructorBodyCreator.StoreParameterInField("OG_" + type.Name, type.ProxyFieldNameFromType());
            }

            return constructorBodyCreator.ReturnFromMethod().Produce();
        }

        /// <summary>
        /// Set up the methods for the proxy class. Calls into the respective methods for the fields.
        /// </summary>
        /// <param name="classBodyCreator"></param>
        /// <returns></returns>
        private IClassBodyCreator SetupMethods(IClassBodyCreator classBodyCreator)
        {
            this._log?.Verbose($"{nameof(PublishingPluginProxyGenerator)}->{nameof(this.SetupFieldsForInterfacePassthrough)}: Setting up the methods for {this.PluginInfo.ClassName}");
            // Methods come from the plugin's concrete type per interface, not from the interface
            // declaration alone.
            foreach (var publishedInterfaceType in this._implementingInterfaceTypes)
            {
                var allMethods = this._originalPlugin.GetType().GetAllMethods(publishedInterfaceType);
                foreach (var methodResult in allMethods)
                {                 
                    this.CreateMethod(ref classBodyCreator, methodResult, publishedInterfaceType);
                }
            }

            return classBodyCreator;
        }

        /// <summary>
        /// Emits one public method whose body first calls SetCallingContext. It may then call
        /// ThrowAccessDeniedException, and finally forwards the call to the interface field, either
        /// directly or through InvokeImpersonatingWindowsIdentity, returning its result.
        /// </summary>
        private void CreateMethod(ref IClassBodyCreator classBodyCreator, GetMethodsResult methodInfo, Type interfaceType)
        {
            try
            {
                // ignore method with a compiler generated attribute. These might be weird setting methods that an interface has defined.
                if (methodInfo.MethodInfo.CustomAttributes.Any(c => c.AttributeType == typeof(CompilerGeneratedAttribute)))
                {
                    return;
                }

                // Explicit interface implementations have dotted names such as "Ns.IFoo.Run".
                // Taking the last segment gives "Run", so the generated public method uses the
                // short name.
                var fullMethodName = methodInfo.MethodInfo.Name.Split('.').Last();
                
                // find all the attributes
                var methods = this._originalPlugin.GetType().GetAllMethods(interfaceType).ToList();
                if (!methods.Any())
                {
                    return;
                }

                // Matches either the plain name or DeclaringType.FullName plus "." plus the name,
                // with equal parameters. Since methodInfo comes from this same list it matches at
                // least itself. Single throws if two entries match, and that exception is not
                // caught below, so it escapes CreateType.
                var customAttributeDatas =
                    methods.Single(method => (method.MethodInfo.Name == methodInfo.MethodInfo.Name || method.MethodInfo.Name == methodInfo.DeclaringType.FullName + "." + methodInfo.MethodInfo.Name) &&
                                             MethodInfoComparer.ParametersMatch(method.MethodInfo, methodInfo.MethodInfo as MethodInfo)).MethodInfo.CustomAttributes.ToList();

                // The return type is copied from the plugin method.
                var methodCreator = classBodyCreator.CreateMethod(fullMethodName, methodInfo.MethodInfo.ReturnType).HideBySignature();

                // set up the attribute
                foreach (var attributeData in customAttributeDatas)
                {
                    IMethodAttributeCreator creator = null;
                   
                    if (attributeData.AttributeType != null)
                    {
                        creator = methodCreator.AddMethodAttribute(attributeData.AttributeType);

                        // Only positional constructor arguments are passed to the copied
                        // attribute. Named arguments on the attribute data are not read.
                        foreach (var arg in attributeData.ConstructorArguments)
                        {
                            creator = creator.AddConstructorParameter(arg.Value);
                        }

                        methodCreator = creator.Produce();
                    }
                }

                // Public, final, new-slot and virtual is the attribute set the runtime uses for a
                // sealed implicit interface implementation.
                var methodBodyCreator =
                  methodCreator
                        .PublicMethod()
                      .FinalMethod()
                      .NewSlot()
                      .VirtualMethod();
                // Each parameter's type, name, attributes and default value are copied, so callers
                // see the same signature as the plugin method.
                foreach(var parameter in methodInfo.MethodInfo.GetParameters())
                {
                    methodBodyCreator.AddParameter(parameter.ParameterType, parameter.Name, parameter.Attributes, parameter.DefaultValue);
                }

                var methodAttributeData = methodBodyCreator.Produce();

                // we can merge all the attributes since validation is middleware and the plugin has this data on the check before executing the method
                customAttributeDatas.AddRange(this._originalPlugin.GetType().CustomAttributes.Where(x =>
                    x.AttributeType == typeof(UnelevatedAccessAttribute) ||
                    x.AttributeType == typeof(ContextSwitchAttribute) ||
                    x.AttributeType == typeof(PublishedUnelevatedInterfaceAttribute)));

                methodAttributeData
                 .CallMethod(null, "SetCallingContext")
                 .PublicMethod()
                 .InstanceMethod()
                 .Produce();

                // The access-denied call is emitted unless the merged attributes make
                // HasUnelevatedAccessAttribute true. For example, UnelevatedAccessAttribute on
                // either the method or the plugin class leaves it out.
                if (!this.HasUnelevatedAccessAttribute(customAttributeDatas, methodInfo.DeclaringType))
                {
                    methodAttributeData
                  .CallMethod(null, nameof(BasePublishingPluginProxy.ThrowAccessDeniedException))
                  .PublicMethod()
                  .InstanceMethod()
                  .Produce();           
                }

                // By default the body calls the same-named method on the interface field.
                var methodBodyCreatorPostCall = methodAttributeData.CallMethodOnField(interfaceType.ProxyFieldNameFromType(), fullMethodName);

                // A ContextSwitchAttribute on the method or the plugin class replaces the
                // forwarding builder with one that wraps the field call as a lambda passed to
                // InvokeImpersonatingWindowsIdentity.
                if (HasContextSwitchAttribute(customAttributeDatas))
                {
                    var mi = typeof(BasePublishingPluginProxy).GetMethod(nameof(BasePublishingPluginProxy.InvokeImpersonatingWindowsIdentity), 
                        BindingFlags.Instance | BindingFlags.Public);
                    methodBodyCreatorPostCall = methodAttributeData.CallMethodAsLambdaOnField(interfaceType.ProxyFieldNameFromType(), fullMethodName, mi);
                }

                var methodParameterCreator = methodBodyCreatorPostCall.PublicMethod().InstanceMethod();
                // The generated method's own parameters are passed through in declared order.
                foreach (var parameter in methodInfo.MethodInfo.GetParameters())
                {
                    methodParameterCreator.AddMethodParameterFromParameter(parameter.ParameterType, parameter.Name);
                }

                // Reassigned through ref, so the next CreateMethod call continues from this
                // builder.
                classBodyCreator = methodParameterCreator
                  .Produce()
                  .ReturnFromMethod()
                  .Produce();
            }
            catch (DuplicateNameException e)
            {
                // A DuplicateNameException from the builder skips this method. Any other exception
                // propagates out of CreateType.
                this._log?.Trace(e);
            }
        }

        /// <summary>
        /// Finds the typed field created and sets up the events for all the events
        /// </summary>
        /// <param name="classBodyCreator"></param>
        /// <returns></returns>
        private IClassBodyCreator SetupEvents(IClassBodyCreator classBodyCreator)
        {
            this._log?.Verbose($"{nameof(PublishingPluginProxyGenerator)}->{nameof(this.SetupEvents)}: Setting up the events for {this.PluginInfo.ClassName}");
            foreach (var publishedInterfaceType in this._implementingInterfaceTypes)
            {
                // Events come from the plugin's concrete type per interface.
                var allEvents = this._originalPlugin.GetType().GetAllEvents(publishedInterfaceType);
                foreach (var eventResult in allEvents)
                {
                    this.CreateEvent(ref classBodyCreator, eventResult, publishedInterfaceType);
                }
            }

            return classBodyCreator;
        }

        /// <summary>
        /// Creates an event for the classBodyCreator based on the eventInfo of the plugin
        /// <para></para>
        /// Params:
        ///     classBodyCreator - the current class body creator to add the event to
        /// <para></para>
        ///     eventInfo - the class containing the plugin info that will be created in the proxy
        /// <para></para>
        ///     interface type of the plugin the event is being registered from
        /// </summary>
        private void CreateEvent(ref IClassBodyCreator classBodyCreator, GetEventsResult eventInfo, Type parentInterfaceType)
        {
            try
            {
                // The public event uses the plugin event's handler type, so the proxy exposes the
                // same event signature.
                classBodyCreator.CreateEvent(eventInfo.EventInfo.EventHandlerType!.UnderlyingSystemType, eventInfo.EventInfo.Name).PublicEvent().Produce();

                // The forwarding method is named interface simple name, underscore, event name,
                // for example IPluginSettings_NewSettings. WireUpEvents and UnWireEvents rebuild
                // exactly this name to find it.
                var eventForwardMethodName = parentInterfaceType.Name + '_' + eventInfo.EventInfo.Name;

                // for this method to work, the delegate type for the event can only have two parameters and the second one must be eventargs based.
                var eventArgType = typeof(EventArgs);
                if (eventInfo.EventInfo.EventHandlerType.IsGenericType)
                {
                    // For EventHandler<SettingsEventArgs> the argument type becomes
                    // SettingsEventArgs. A non-generic handler type keeps EventArgs.
                    eventArgType = eventInfo.EventInfo.EventHandlerType.GenericTypeArguments[0];
                }

                // this method below will be hooked up to the original plugin's event. It will forward it to the event defined above
                this._log?.Trace($"{nameof(PublishingPluginProxyGenerator)}->{nameof(this.CreateEvent)} - Creating event named {eventForwardMethodName} in current Type");
                // The private forwarding method raises the proxy's event only when it has
                // subscribers, passing the proxy itself as sender in place of the plugin.
                classBodyCreator.CreateMethod(eventForwardMethodName, null)
                      .AddParameter(typeof(object), "sender", ParameterAttributes.None, null)
                      .AddParameter(eventArgType, "e", ParameterAttributes.None, null)
                      .PrivateMethod()
                      .HideBySignature()
                      .Produce()
                  .CallMethodOnField(eventInfo.EventInfo.Name, "Invoke")
                  .CheckForNullBeforeCall()
                  .InstanceMethod()
                  .PublicMethod()
                  .AddMethodParameterFromParameter(typeof(object), "this")
                  .AddMethodParameterFromParameter(eventArgType, "e")
                  .Produce()
                  .ReturnFromMethod()
                  .Produce();
            }
            catch (DuplicateNameException e)
            {
                this._log?.Trace(e);
            }
        }

        /// <summary>
        /// This sets up the proxy events with the instance provided. For example
        /// <para></para>
        /// public class proxy : BasePublishingPluginProxy
        /// <para></para>
        /// {
        /// <para></para>
        ///     public proxy(blah, blah)
        /// <para></para>
        ///     {
        /// <para></para>
        ///        this.TypedField.NewSettings += this.IPluginSettings_NewSettings;
        /// <para></para>
        ///     }
        /// <para></para>
        ///     private void IPluginSettings_NewSettings(object sender, SettingsEventArgs e)
        /// <para></para>
        ///     {
        /// <para></para>
        ///         this.NewSettings?.invoke(this, e);
        /// <para></para>
        ///     }
        /// <para></para>
        ///     
        /// <para></para>
        ///     public event EventHandler<SettingsEventArgs> NewSettings;        
        /// <para></para>
        /// }
        /// </summary>
        private void WireUpEvents(object instance, FieldInfo fieldInfo, IList<GetEventsResult> eventInfos, Type pluginInterface, AgentDeets askingAgentDeets)
        {
            // A null or empty list, or a null interface, returns here without logging.
            if (!IsValid(eventInfos, pluginInterface))
            {
                return;
            }

            if (eventInfos.Count == 0)
            {
                this._log?.Warning($"{nameof(PublishingPluginProxyGenerator)}->{nameof(this.WireUpEvents)} - There are no events does not exist in the plugin {pluginInterface}");
                return;
            }

            foreach (var eventInfo in eventInfos)
            {
                // Looks up the event's own attributes with the same name rules CreateMethod uses
                // for methods. The event matches at least itself in the list.
                var customAttributeDatas =
                    eventInfos
                        .Single(e => (e.EventInfo.Name == eventInfo.EventInfo.Name || e.EventInfo.Name == eventInfo.DeclaringType.FullName + "." + eventInfo.EventInfo.Name) && EventInfoComparer.ParametersMatch(e.EventInfo, eventInfo.EventInfo as EventInfo)).EventInfo.CustomAttributes.ToList();

                // Class-level access attributes are merged in, so a class-wide
                // UnelevatedAccessAttribute covers every event.
                customAttributeDatas.AddRange(this._originalPlugin.GetType().CustomAttributes.Where(x =>
                    x.AttributeType == typeof(UnelevatedAccessAttribute) ||
                    x.AttributeType == typeof(ContextSwitchAttribute) ||
                    x.AttributeType == typeof(PublishedUnelevatedInterfaceAttribute)));

                // if the plugin is elevated, the proxy unelevated, the caller unelevated and the method does not have an unelevated access attribute don't hook the event
                if (this.PluginInfo.PublishingAgentInformation.Elevated
                    && !askingAgentDeets.Elevated
                    && !this.HasUnelevatedAccessAttribute(customAttributeDatas, eventInfo.DeclaringType))
                {
                    this._log?.Trace($"{nameof(PublishingPluginProxyGenerator)}->{nameof(this.WireUpEvents)} - The agent \"{askingAgentDeets.Name}\" is not authorized to have access to the event \"{eventInfo.EventInfo.Name}\"");
                    continue;
                }

                MethodInfo eventForwardMethodInfo = null;

                // find the event hander function in this proxy (which should have been created)
                var methodType = this._proxyType;
                this._log?.Trace($"{nameof(PublishingPluginProxyGenerator)}->{nameof(this.WireUpEvents)} - Wiring to event named {pluginInterface.Name}_{eventInfo.EventInfo.Name} in current Type");
                // Looks up the forwarding method CreateEvent emitted, as a private instance method
                // of the proxy type.
                eventForwardMethodInfo = methodType.GetMethod(pluginInterface.Name + '_' + eventInfo.EventInfo.Name, BindingFlags.Instance | BindingFlags.NonPublic);
                if (eventForwardMethodInfo == null)
                {
                    // If the method is missing, this event is skipped and the rest are still
                    // wired.
                    this._log?.Warning($"{nameof(PublishingPluginProxyGenerator)}->{nameof(this.WireUpEvents)} - The {nameof(eventForwardMethodInfo)} containing event {eventInfo.EventInfo.Name} does not exist in the plugin");
                    continue;
                }

                // connected them up
                var inboundDelegate = Delegate.CreateDelegate(eventInfo.EventInfo.EventHandlerType!, instance, eventForwardMethodInfo);
                // The field holds the plugin object stored by the constructor. Adding the handler
                // there means each time the plugin raises the event, this proxy re-raises it.
                var realObjectField = fieldInfo.GetValue(instance);
                eventInfo.EventInfo.AddEventHandler(realObjectField, inboundDelegate);
                this._log?.Trace($"{nameof(PublishingPluginProxyGenerator)}->{nameof(this.WireUpEvents)} - Hooked up event {eventInfo.EventInfo.Name}");
            }
        }

        /// <summary>
        /// Rebuilds the delegates WireUpEvents added and removes them from the plugin object. It
        /// then repeats the work for inherited interfaces that are not published themselves.
        /// </summary>
        private void UnWireEvents(object instance, FieldInfo fieldInfo, EventInfo[] eventInfos, Type pluginInterface)
        {
            var realObjectField = fieldInfo.GetValue(instance);

            // Each EventInfo is wrapped in a GetEventsResult only so IsValid can be reused.
            if (IsValid(eventInfos.Select(x => new GetEventsResult() { EventInfo = x }), pluginInterface))
            {
                foreach (var eventInfo in eventInfos)
                {
                    // remove the inbound handlers WireUpEvents made for the event: a forwarding
                    // method named <published interface>_<event> bound to this proxy
                    foreach (var handler in this._implementingInterfaceTypes
                                 .Select(type => this._proxyType.GetMethod(type.Name + '_' + eventInfo.Name, BindingFlags.Instance | BindingFlags.NonPublic))
                                 .Where(method => method != null)
                                 .Select(method => Delegate.CreateDelegate(eventInfo.EventHandlerType!, instance, method, false))
                                 .Where(created => created != null))
                    {
                        eventInfo.RemoveEventHandler(realObjectField, handler);
                        this._log?.Trace($"{nameof(PublishingPluginProxyGenerator)}->{nameof(this.UnWireEvents)} - unwired the event {eventInfo.Name}");
                    }
                }
            }

            // go through all the base type interfaces and disconnect they inbound event handlers too
            var parentInterfaces = pluginInterface.GetInterfaces();
            foreach (var parentInterface in parentInterfaces)
            {
                // skip an interface if it's one we implement as 
                if (!this._implementingInterfaceTypes.Contains(parentInterface))
                {
                    this.UnWireEvents(instance, fieldInfo, parentInterface.GetEvents(), parentInterface);
                }
            }
        }

        /// <summary>
        /// Returns true when any attribute is UnelevatedAccessAttribute. It also returns true for
        /// PublishedUnelevatedInterfaceAttribute when the plugin class's attribute lists a type
        /// assignable to declaringType. For example, listing IFooEx, which extends IFoo, admits a
        /// member declared on IFoo.
        /// </summary>
        private bool HasUnelevatedAccessAttribute(IEnumerable<CustomAttributeData> customAttributeDatas, Type declaringType)
        {
            return customAttributeDatas.Any(attr => {
                if (attr.AttributeType == typeof(UnelevatedAccessAttribute))
                {
                    return true;
                }
                else if (attr.AttributeType == typeof(PublishedUnelevatedInterfaceAttribute))
                {
                    // Reads the attribute from the plugin class itself, not from the member, with
                    // inherit set to false.
                    var publishedUnelevatedInterfaceAttribute = this._originalPlugin.GetType().GetAttribute<PublishedUnelevatedInterfaceAttribute>(false);
                    return publishedUnelevatedInterfaceAttribute != null && publishedUnelevatedInterfaceAttribute.PublishedUnelevatedInterfaceTypes.Any( arg =>  declaringType.IsAssignableFrom(arg));
                }

                return false;
            });
        }

        private static bool HasContextSwitchAttribute(List<CustomAttributeData> customAttributeDatas)
        {
            // A ContextSwitchAttribute on the member or on the plugin class both count, because
            // the list passed in already includes class-level attributes.
            return customAttributeDatas.Any(attr => attr.AttributeType == typeof(ContextSwitchAttribute));
        }

        private static bool IsValid(IEnumerable<GetEventsResult> eventInfos, Type pluginInterface)
        {
            if (eventInfos == null)
            {
                return false;
            }

            // Count() enumerates the sequence. For UnWireEvents this runs the Select projection
            // once just for the check.
            if (eventInfos.Count() <= 0)
            {
                return false;
            }

            if (pluginInterface == null)
            {
                return false;
            }

            return true;
        }
    }
}
