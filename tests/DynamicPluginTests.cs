/*
 * These tests check how a host agent reaches a plugin that another agent publishes, through a
 * generated type whose calls and events run on the remote plugin, and how that type follows the
 * publisher leaving and coming back. Most tests first call Publish, which starts CounterPlugin in
 * a new agent and waits for the bench's Server to list that agent as its publisher. Other agents
 * then get the plugin by interface type or by id and read its state name. FlakyManagement and
 * FlakyAccessor build a host whose plugin management can fail availability queries and whose
 * peer-lost event the test raises itself. HandWrittenCounter goes through the same states with its
 * proxy field written by hand.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Host;
using Torritix.Client.Framework.Interfaces;
using Torritix.UnifiedAgent.RemotePlugin.Common.PluginConditions;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Xunit;
using States = Torritix.UnifiedAgent.RemotePlugin.Common.DynamicPluginStateMachineDefinitions.DynamicPluginStates;

namespace Torritix.UnifiedAgent.RemotePlugin.Common.Tests
{
    /// <summary>
    /// CounterPlugin publishes this interface, and both the result and the event carry the running
    /// total, so tests can check calls and forwarded events.
    /// </summary>
    public interface ICounter
    {
        event EventHandler<int> Counted;

        Task<int> CountAsync(int by);
    }

    /// <summary>
    /// No plugin here implements this interface, so a request for it by type can never be met.
    /// </summary>
    public interface INeverPublished
    {
    }

    [Plugin(Id, "Counter", Version = "2.1")]
    [Publisher(Name = "Counter Works", Website = "https://counter.example", Support = "help@counter.example")]
    [PublishedInterface(typeof(ICounter))]
    public class CounterPlugin : IFrameworkPlugin, ICounter
    {
        /// <summary>
        /// HandWrittenCounter uses the same id, so it targets the published counter.
        /// </summary>
        public const string Id = "5d0c9a4e-3b1f-4f57-8f3e-2a9d6c7b0001";
        /// <summary>
        /// One total per instance, shared by every caller of that instance.
        /// </summary>
        private int _Total;

        public event EventHandler<int> Counted;

        public void OnStartPlugin()
        {
        }

        public void OnStopPlugin()
        {
        }

        public Task<int> CountAsync(int by)
        {
            // Interlocked.Add returns the new total, so each call gets its own running value: on a
            // fresh plugin, CountAsync(2) gives 2 and then CountAsync(3) gives 5.
            var total = Interlocked.Add(ref _Total, by);
            Counted?.Invoke(this, total);
            return Task.FromResult(total);
        }
    }

    /// <summary>
    /// A dynamic plugin written by hand: its proxy field has the name ProxyFieldNameFromType gives ICounter.
    /// </summary>
    [Plugin(CounterPlugin.Id, "Counter")]
    public class HandWrittenCounter : AgentDynamicPlugin, IFrameworkPlugin, ICounter
    {
        /// <summary>
        /// The name is an underscore followed by ICounter's full name with its dots dropped. This
        /// class never assigns the field, yet the last test gets 6 back from CountAsync(6) once the
        /// plugin has started.
        /// </summary>
        private readonly ICounter _TorritixUnifiedAgentRemotePluginCommonTestsICounter = null;

        public HandWrittenCounter(IAgent agent) : base(agent)
        {
        }

        /// <summary>
        /// Add and remove do nothing, so handlers attached through this class never fire; the tests
        /// use only its calls.
        /// </summary>
        public event EventHandler<int> Counted { add { } remove { } }

        public Task<int> CountAsync(int by)
        {
            // This guard runs first, so an unavailable plugin fails before the proxy field is
            // used.
            ThrowIfPluginUnavailable();
            return _TorritixUnifiedAgentRemotePluginCommonTestsICounter.CountAsync(by);
        }
    }

    /// <summary>
    /// A host's management that forwards to an agent's, but whose plugin availability query can be
    /// made to fail, and whose PeerDisconnectedEvent the test can raise.
    /// </summary>
    public class FlakyManagement : DispatchProxy
    {
        /// <summary>
        /// Every call is passed straight to this instance, so it must be set before the proxy is
        /// used.
        /// </summary>
        public IPluginManagement Inner { get; set; }

        /// <summary>
        /// When true, only IsPluginAvailableAsync throws; every other method is still forwarded.
        /// </summary>
        public bool AvailabilityFails { get; set; }

        /// <summary>
        /// Holds each handler subscribed through the proxy so the test can invoke them directly. It
        /// goes back to null once all of them are removed.
        /// </summary>
        public EventHandler<AgentDeets> PeerDisconnected { get; private set; }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            // The check compares only the method name, and the throw is synchronous rather than a
            // faulted task.
            if (AvailabilityFails && method.Name == nameof(IPluginManagement.IsPluginAvailableAsync))
                throw new InvalidOperationException("RPC API not available until client is registered with manager.");
            // Event subscriptions arrive here as add_ and remove_ calls; after being recorded they
            // are still forwarded to Inner below.
            if (method.Name == "add_" + nameof(IPluginManagement.PeerDisconnectedEvent))
                PeerDisconnected += (EventHandler<AgentDeets>)args[0];
            if (method.Name == "remove_" + nameof(IPluginManagement.PeerDisconnectedEvent))
                PeerDisconnected -= (EventHandler<AgentDeets>)args[0];
            try
            {
                return method.Invoke(Inner, args);
            }
            catch (TargetInvocationException e)
            {
                // MethodInfo.Invoke wraps the target's exception, so this rethrows the inner one
                // with its original stack and callers see the same type Inner threw. The throw
                // that follows only gives the method an exit on every path and is never reached.
                ExceptionDispatchInfo.Throw(e.InnerException);
                throw;
            }
        }
    }

    /// <summary>
    /// Hands a given management to a host as its IRemotePluginManager, so the host talks through
    /// FlakyManagement.
    /// </summary>
    public class FlakyAccessor : RemoteManagementAccessor, IRemotePluginManager
    {
        public FlakyAccessor(IPluginManagement management) => PluginManagement = management;
    }

    public class DynamicPluginTests : AgentBench
    {
        private static readonly Guid Id = Guid.Parse(CounterPlugin.Id);

        /// <summary>
        /// The wait compares the publishing agent rather than testing for non-null, so it ends only
        /// once this agent's publish is listed.
        /// </summary>
        private TestAgent Publish()
        {
            var publisher = AddAgent(name: "Publisher");
            publisher.Config.PluginsToPublish.Add(Id);
            publisher.StartPlugins(new CounterPlugin());
            WaitFor(() => Server.Find(Id)?.PublishingAgentInformation == publisher.Deets, "the counter to be published");
            return publisher;
        }

        /// <summary>
        /// The result is compared with nameof of the States values, so state names and enum names
        /// must match.
        /// </summary>
        private static string State(object plugin) => ((IAgentPlugin)plugin).GetAgentPluginInfo().PluginState;

        /// <summary>
        /// Unavailable means both that a call throws InvalidOperationException and that the current
        /// condition is PluginUnavailableCondition.
        /// </summary>
        private static async Task AssertUnavailableAsync(object plugin)
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => ((ICounter)plugin).CountAsync(1));
            Assert.IsType<PluginUnavailableCondition>(await ((IFrameworkPluginConditionNotification)plugin).CurrentConditionAsync());
        }

        [Fact]
        public async Task HostResolvesByTypeAndByIdAGeneratedPluginRunningTheRemoteOne()
        {
            Publish();
            // Separate askers are used, one asking by type and one by id.
            var byType = await AddAgent(name: "ByType").Host.PluginManager.GetPluginAsync(typeof(ICounter));
            var byId = await AddAgent(name: "ById").Host.PluginManager.GetPluginAsync(Id);

            foreach (var plugin in new[] { byType, byId })
            {
                var type = plugin.GetType();
                var attribute = type.GetCustomAttribute<PluginAttribute>();
                Assert.Equal(typeof(BaseDynamicAgentPlugin), type.BaseType);
                // The generated type copies the id attribute in braced "B" form, along with the
                // name and version.
                Assert.Equal((Id.ToString("B"), "Counter", "2.1"), (attribute.Id, attribute.Name, attribute.Version));
                Assert.Equal("help@counter.example", type.GetCustomAttribute<PublisherAttribute>().Support);
                Assert.Contains(typeof(ICounter), type.GetInterfaces());
                // The version reported is the server's FileVersion for the plugin, not the
                // attribute's "2.1".
                Assert.Equal(("Running", Server.Find(Id).FileVersion), (State(plugin), ((IAgentPlugin)plugin).GetAgentPluginInfo().PluginVersion));
                Assert.IsType<PluginAvailableCondition>(await ((IFrameworkPluginConditionNotification)plugin).CurrentConditionAsync());
            }
            // Only byType gets a handler, yet both counts reach the same remote counter, so the
            // total of 5 from the byId call is also seen with byType as sender.
            var counted = new ConcurrentQueue<(object, int)>();
            ((ICounter)byType).Counted += (sender, total) => counted.Enqueue((sender, total));
            // The totals are 2 and then 2+3=5, which shows both generated plugins drive one remote
            // instance.
            Assert.Equal(2, await ((ICounter)byType).CountAsync(2));
            Assert.Equal(5, await ((ICounter)byId).CountAsync(3));
            // Events arrive asynchronously, so the test polls for them.
            WaitFor(() => counted.Contains((byType, 2)) && counted.Contains((byType, 5)), "the remote plugin's events");
        }

        [Fact]
        public async Task PluginIsUnavailableBeforeRunningAndWhileItsPublisherIsGoneThenRunsAgain()
        {
            var publisher = Publish();
            var asker = AddAgent(name: "Asker");
            var plugin = await asker.Host.PluginManager.GetPluginAsync(Id);
            var states = new ConcurrentQueue<States>();
            ((BaseDynamicAgentPlugin)plugin).StateChangedEvent += (sender, state) => states.Enqueue(state);
            // This is a fresh instance of the generated type that was never started, checked
            // before it has run.
            await AssertUnavailableAsync(Activator.CreateInstance(plugin.GetType(), asker.Host));

            // The publisher's connection closes, so the server drops the plugin and the asker's
            // plugin should pass through PeerConnectionLost and then wait.
            publisher.Dispose();
            WaitFor(() => State(plugin) == nameof(States.WaitingForRemotePlugins) && Server.Find(Id) == null, "the plugin to lose its publisher");
            Assert.Contains(States.PeerConnectionLost, states);
            await AssertUnavailableAsync(plugin);

            // A new agent with a new CounterPlugin publishes, so the same generated plugin runs
            // again and its total restarts: 0+4=4.
            Publish();
            WaitFor(() => State(plugin) == nameof(States.Running), "the plugin to run again");
            Assert.Equal(4, await ((ICounter)plugin).CountAsync(4));
        }

        [Fact]
        public async Task PeerLostWhileAvailabilityCannotBeAskedLeadsToWaitingAndDisposedPluginsLeaveTheManager()
        {
            var publisher = Publish();
            var asker = AddAgent(name: "Asker");
            var type = (await asker.Host.PluginManager.GetPluginAsync(Id)).GetType();
            var management = DispatchProxy.Create<IPluginManagement, FlakyManagement>();
            var flaky = (FlakyManagement)(object)management;
            flaky.Inner = asker.Management;
            // The registry path is unique to each test, so hosts don't share settings.
            var host = new Agent(Path.GetTempPath(), @"SOFTWARE\Tests\" + Guid.NewGuid(), new UnifiedAgentConfig { WaitTimeForDynamicPluginStart = 10 });
            host.PluginManager.AddPlugin(new FlakyAccessor(management));
            var generated = (BaseDynamicAgentPlugin)Activator.CreateInstance(type, host);
            var handWritten = new HandWrittenCounter(host);
            generated.OnStartPlugin();
            handWritten.OnStartPlugin();
            // Both plugins are Running as soon as OnStartPlugin returns.
            Assert.Equal((nameof(States.Running), nameof(States.Running)), (State(generated), State(handWritten)));

            flaky.AvailabilityFails = true;
            // The availability query now fails while peer loss is raised, and both plugins must
            // still drop back to waiting.
            flaky.PeerDisconnected(this, publisher.Deets);

            WaitFor(() => State(generated) == nameof(States.WaitingForRemotePlugins) && State(handWritten) == nameof(States.WaitingForRemotePlugins),
                "both plugins to wait for their remote plugin");
            generated.Dispose();
            handWritten.Dispose();
            // A null value shows that disposal removed every handler both plugins had attached.
            Assert.Null(flaky.PeerDisconnected);
        }

        [Fact]
        public async Task WithoutRemotePluginManagerStartReturnsInTheMissingState()
        {
            Publish();
            var type = (await AddAgent(name: "Asker").Host.PluginManager.GetPluginAsync(Id)).GetType();
            // No IRemotePluginManager is added to this host.
            var bareHost = new Agent(Path.GetTempPath(), @"SOFTWARE\Tests\" + Guid.NewGuid(), new UnifiedAgentConfig { WaitTimeForDynamicPluginStart = 60 });

            var plugin = (BaseDynamicAgentPlugin)Activator.CreateInstance(type, bareHost);

            try
            {
                // The start must return within 10 seconds instead of waiting for a manager that
                // will never be added.
                Assert.True(Task.Run(plugin.OnStartPlugin).Wait(TimeSpan.FromSeconds(10)));
                Assert.Equal(nameof(States.MissingIRemotePluginManager), State(plugin));
            }
            finally
            {
                plugin.Dispose();
            }
        }

        [Fact]
        public async Task RequestsMadeWhileRpcIsDownAreAnnouncedOnceItIsUp()
        {
            // Stopping the server first keeps the asker's RPC down when it starts.
            Server.Stop();
            var asker = AddAgent(start: false, name: "Asker");
            asker.Start();
            var announced = new ConcurrentQueue<DynamicPluginFoundEventArgs>();
            asker.Generator.MissingDynamicPluginFound += (sender, e) => announced.Enqueue(e);
            var unknown = Guid.NewGuid();

            // Both requests return null at once rather than blocking, and nothing is announced
            // yet.
            Assert.Null(await asker.Host.PluginManager.GetPluginAsync(unknown));
            Assert.Null(await asker.Host.PluginManager.GetPluginAsync(typeof(INeverPublished)));
            Assert.Empty(announced);
            Server.Start();

            // Once the server is back, both requests, by id and by type, are announced.
            WaitFor(() => announced.OfType<DynamicPluginFoundByIdEventArgs>().Any(e => e.PluginId == unknown)
                && announced.OfType<DynamicPluginFoundByTypeEventArgs>().Any(e => e.InterfaceType == typeof(INeverPublished)),
                "the requests to be announced", 25);
        }

        [Fact]
        public async Task GeneratedAssemblyIsSavedWhenTheRegistryFlagIsSet()
        {
            Publish();
            // The flag is set under the host's product key before the plugin is requested.
            var asker = AddAgent(name: "Saver");
            ((RegistryWrapper)RegistryWrapper.LocalMachine).SetValue($@"{asker.Host.RegPathAppProduct}\DebugDynamicPlugin", "SaveDynamicPlugins", 1);
            var file = Path.Combine(asker.Host.AgentDataDirectory, Server.Find(Id).AssemblyName + ".dny");
            // Deleting the file first means the later check proves that this request wrote it.
            File.Delete(file);

            var plugin = (ICounter)await asker.Host.PluginManager.GetPluginAsync(typeof(ICounter));

            // GetAssemblyName throws unless the file is a readable assembly.
            Assert.NotNull(AssemblyName.GetAssemblyName(file));
            Assert.Equal(3, await plugin.CountAsync(3));
            File.Delete(file);
        }

        [Fact]
        public async Task HandWrittenAgentDynamicPluginRunsThroughTheSameMachine()
        {
            Publish();
            var asker = AddAgent(name: "Asker");
            var plugin = new HandWrittenCounter(asker.Host);

            // The hand-written plugin is Running right after start, and 6 comes from a fresh
            // publisher's total.
            asker.StartPlugins(plugin);

            Assert.Equal(nameof(States.Running), State(plugin));
            Assert.Equal(6, await plugin.CountAsync(6));
        }
    }
}
