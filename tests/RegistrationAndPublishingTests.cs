/*
 * Integration tests that run TestAgent sub-agents against the UnifyingAgentServer of an
 * AgentBench. They cover registration on the elevated and unelevated pipes, re-registration after
 * a server restart or a refused registration, and the three sources that allow a started plugin to
 * be published: config list, settings allow list and RPM registration. They also cover skipping a
 * plugin already published elsewhere, the older PluginPublisher, and plugin queries by id and by
 * type. The Echo plugins share one implementation and differ only in fixed ids and published
 * interfaces, so each test can allow or block them by id. A separate non-parallel class checks
 * keep-alive pings against a machine-wide service key.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Security;
using Torritix.RPC.Transport;
using Torritix.RPC.Transport.Security;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using StreamJsonRpc;
using Xunit;

namespace Torritix.UnifiedAgent.RemotePlugin.Common.Tests
{
    public interface IEcho
    {
        Task<string> EchoAsync(string text);
    }

    public interface IOpenEcho
    {
        Task<string> ShoutAsync(string text);
    }

    /// <summary>
    /// Empty start and stop hooks, plus one [UnelevatedAccess] member that makes IOpenEcho the
    /// interface an elevated publisher opens to unelevated agents.
    /// </summary>
    public abstract class EchoPlugin : IFrameworkPlugin, IEcho, IOpenEcho
    {
        public void OnStartPlugin()
        {
        }

        public void OnStopPlugin()
        {
        }

        public Task<string> EchoAsync(string text) => Task.FromResult(text);

        [UnelevatedAccess]
        public Task<string> ShoutAsync(string text) => Task.FromResult(text.ToUpperInvariant());
    }

    /// <summary>
    /// The only plugin publishing both interfaces, which the exposed-type and query-by-type checks
    /// rely on.
    /// </summary>
    [Plugin(Id, "One", Version = "1.0")]
    [PublishedInterface(typeof(IEcho), typeof(IOpenEcho))]
    public class PluginOne : EchoPlugin
    {
        /// <summary>
        /// Kept as a string constant so the same id serves both the attribute and the Guid fields
        /// of the tests.
        /// </summary>
        public const string Id = "6f1c1a52-4a55-4c35-9d7e-0c8f3d1a0001";
    }

    [Plugin(Id, "Two", Version = "1.0")]
    [PublishedInterface(typeof(IEcho))]
    public class PluginTwo : EchoPlugin
    {
        public const string Id = "6f1c1a52-4a55-4c35-9d7e-0c8f3d1a0002";
    }

    [Plugin(Id, "Three", Version = "1.0")]
    [PublishedInterface(typeof(IEcho))]
    public class PluginThree : EchoPlugin
    {
        public const string Id = "6f1c1a52-4a55-4c35-9d7e-0c8f3d1a0003";
    }

    [Plugin(Id, "Four", Version = "1.0")]
    [PublishedInterface(typeof(IEcho))]
    public class PluginFour : EchoPlugin
    {
        public const string Id = "6f1c1a52-4a55-4c35-9d7e-0c8f3d1a0004";
    }

    /// <summary>
    /// A plugin as the older PluginPublisher finds it: an IAgentPlugin giving its own id.
    /// </summary>
    [PublishedInterface(typeof(IEcho))]
    public class LegacyPlugin : IAgentPlugin, IEcho
    {
        /// <summary>
        /// A fresh id per instance, reported through GetAgentPluginInfo, so two LegacyPlugin
        /// objects count as two plugins.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();

        public AgentPluginInfo GetAgentPluginInfo() =>
            new AgentPluginInfo { PluginGuid = Id, PluginName = "Legacy", PluginApiVersion = "1.0", PluginVersion = "1.0" };

        public Task<string> EchoAsync(string text) => Task.FromResult(text);
    }

    public class RegistrationAndPublishingTests : AgentBench
    {
        private static readonly Guid One = Guid.Parse(PluginOne.Id), Two = Guid.Parse(PluginTwo.Id),
            Three = Guid.Parse(PluginThree.Id), Four = Guid.Parse(PluginFour.Id);

        [Fact]
        public void AgentRegistersThroughItsPipeAndAgainWithItsPluginsAfterServerRestart()
        {
            // Created unstarted so its handler, publish list and plugin are in place before it
            // connects.
            var elevated = AddAgent(start: false, name: "Elevated");
            int unavailable = 0;
            elevated.RpcSystemUnavailableEvent += (s, e) => Interlocked.Increment(ref unavailable);
            elevated.Config.PluginsToPublish.Add(One);
            // Started before RPC is up: published once the agent has registered.
            elevated.StartPlugins(new PluginOne());
            elevated.Start();
            // Started and waited on for its own registration; it is expected to connect on the
            // unelevated pipe.
            var unelevated = AddAgent(elevated: false, name: "Unelevated");
            // Registrations counts RpcSystemAvailableEvent, so a value of 1 together with the
            // server's record means registration and publishing have both finished.
            WaitFor(() => elevated.Registrations == 1 && Server.Find(One) != null, "the plugin to be published");

            Assert.True(elevated.RpcSystemAvailable);
            Assert.Equal(elevated.Deets, SessionOf(elevated).AgentDeets);
            Assert.Equal(ElevatedPipeName, SessionOf(elevated).PipeName);
            Assert.Equal(UnelevatedPipeName, SessionOf(unelevated).PipeName);

            // Stopping the server is expected to raise one unavailable event on the agent and to
            // drop its published plugin from the server.
            Server.Stop();
            WaitFor(() => unavailable == 1 && !elevated.RpcSystemAvailable && Server.Find(One) == null, "the agent to lose RPC and its plugin");
            Server.Start();
            // After the restart the agent must register a second time, and the server's record
            // must name it as publisher again; the limit here is 25 seconds instead of the default
            // 15.
            WaitFor(() => elevated.Registrations == 2 && Server.Find(One)?.PublishingAgentInformation == elevated.Deets,
                "the agent to register and publish again", 25);
            Assert.True(elevated.RpcSystemAvailable);
        }

        [Fact]
        public async Task PluginsAllowedByConfigSettingsOrRegistrationArePublishedWhenTheyStart()
        {
            // Added and registered first so its handler sees every publish event of the later
            // agent.
            var observer = AddAgent(name: "Observer");
            var seen = new ConcurrentQueue<Guid>();
            observer.RemotePluginPublishedEvent += (s, info) => seen.Enqueue(info.PluginId);
            var agent = AddAgent();
            // Each plugin is allowed by a different source: One by the config list, Two by the
            // settings allow list, Three by an RPM registration, and Four by none.
            agent.Config.PluginsToPublish.Add(One);
            agent.JsonSettings.PublishingAllowList.Add(Two);
            agent.AddRpmRegistration(Three);

            agent.StartPlugins(new PluginOne(), new PluginTwo(), new PluginThree(), new PluginFour());

            // Four is expected to be skipped with a Trace log line instead of being published.
            WaitFor(() => new[] { One, Two, Three }.All(seen.Contains) && agent.Log.Has("Trace", $"Plugin {Four} is not in the"),
                "the allowed plugins to be published");
            Assert.False(await observer.IsPluginAvailableAsync(Four));
            var info = await observer.GetPluginInfoAsync(One);
            Assert.Equal(agent.Deets, info.PublishingAgentInformation);
            // An elevated agent lets unelevated agents use only the interface with an [UnelevatedAccess] member.
            Assert.Equal(new[] { (typeof(IOpenEcho).FullName, true), (typeof(IEcho).FullName, false) },
                info.ExposedTypesInfo.Select(t => (t.ExposedType, t.AllowUnelevated)));
        }

        [Fact]
        public void APluginAlreadyAvailableIsNotPublishedAgain()
        {
            var first = AddAgent(name: "First");
            first.Config.PluginsToPublish.Add(One);
            first.StartPlugins(new PluginOne());
            // The first agent must own the record before the second starts the same plugin.
            WaitFor(() => Server.Find(One) != null, "the plugin to be published");
            var second = AddAgent(name: "Second");
            second.Config.PluginsToPublish.Add(One);

            second.StartPlugins(new PluginOne());

            // The second agent logs that the plugin is already published, and the server's record
            // still names the first agent.
            WaitFor(() => second.Log.Has("Trace", $"Plugin {One} already published."), "the second agent to skip it");
            Assert.Equal(first.Deets, Server.Find(One).PublishingAgentInformation);
        }

        [Fact]
        public void OlderPublisherPublishesListedPluginsWhenRpcComesUpAndOnConfigUpdate()
        {
            // The server is down while the agent starts and the publisher is created, so
            // publishing has to wait until RPC comes up.
            Server.Stop();
            var agent = AddAgent(start: false);
            // Only listed is in the publish list; unlisted is added to the host too, to show that
            // the list filters.
            LegacyPlugin listed = new LegacyPlugin(), unlisted = new LegacyPlugin();
            agent.Config.PluginsToPublish.Add(listed.Id);
            agent.Host.PluginManager.AddPlugin(listed);
            agent.Host.PluginManager.AddPlugin(unlisted);
            agent.Start();
            using var publisher = new PluginPublisher(agent.Host, agent.Management, agent.Log);
            Server.Start();

            WaitFor(() => Server.Find(listed.Id) != null && agent.Log.Has("Trace", $"Plugin {unlisted.Id} is not in the"),
                "the listed plugin to be published");
            Assert.Null(Server.Find(unlisted.Id));

            agent.Config.PluginsToPublish.Add(unlisted.Id);
            // A config update notification makes the publisher look again, now with the extended
            // list.
            agent.Host.RaiseAgentNotification(AgentNotification.AgentConfigUpdated);
            WaitFor(() => Server.Find(unlisted.Id) != null, "the newly listed plugin to be published");

            var late = new LegacyPlugin();
            agent.Config.PluginsToPublish.Add(late.Id);
            agent.Host.PluginManager.AddPlugin(late);
            // A publisher created while RPC is already up publishes listed plugins without waiting
            // for another availability change.
            using var latePublisher = new PluginPublisher(agent.Host, agent.Management, agent.Log);
            WaitFor(() => Server.Find(late.Id) != null, "a publisher made once RPC is up to publish");
        }

        [Fact]
        public void AgentWhoseRegistrationFailsConnectsAndRegistersAgain()
        {
            // The real server is replaced on the elevated pipe by a PipeServer whose registration
            // handler stops it, starts the real server and throws, so the agent's first
            // registration fails.
            Server.Stop();
            JsonRpc refusing = null;
            using var refusingServer = new PipeServer(ElevatedPipeName, new PipeSecuritySettings(new PeAuthenticodeVerifier(), null,
                NamedPipeTransportSecurity.ElevatedClientElevatedServer, new ProcessContext(true, true)), new TraceSource("Refusing"), -1);
            refusingServer.NewConnectionEvent += (sender, connection) =>
            {
                // Kept so the test can dispose the refusing connection at the end.
                refusing = JsonRpcFactories.CreateManagementRpc(connection.Stream.FullDuplexStream, ServerLog);
                refusing.AddLocalRpcMethod("IRemoteManagement:RegisterSubAgentAsync", new Func<AgentDeets, Task>(deets =>
                {
                    // The real server takes the pipe over; this connection stays open.
                    refusingServer.Stop();
                    Server.Start();
                    throw new InvalidOperationException("Registration refused.");
                }));
                refusing.StartListening();
            };
            refusingServer.Start();
            var agent = AddAgent(start: false, name: "Refused");

            agent.Start();

            // The failed attempt raises no availability event, so a count of 1 plus a server
            // session means the agent registered with the real server after the refusal.
            WaitFor(() => agent.Registrations == 1 && SessionOf(agent) != null, "the agent to register after the refusal");
            refusing.Dispose();
        }

        [Fact]
        public async Task QueriesFindPublishedPluginsByIdAndTypeAndRefuseUnknownIds()
        {
            // An agent on pipes that no server listens on.
            using (var lonely = new TestAgent("ua-" + Guid.NewGuid().ToString("N"), "ua-" + Guid.NewGuid().ToString("N")))
            {
                lonely.Start();
                // Assert.Throws matches the exact type and Result would wrap a faulted task's
                // exception in AggregateException, so these expect the queries themselves to throw
                // InvalidOperationException while the agent has no server.
                Assert.Throws<InvalidOperationException>(() => lonely.IsPluginAvailableAsync(One).Result);
                Assert.Throws<InvalidOperationException>(() => lonely.GetPluginInfoAsync(typeof(IEcho)).Result);
            }
            var publisher = AddAgent(name: "Publisher");
            publisher.Config.PluginsToPublish.Add(One);
            publisher.StartPlugins(new PluginOne());
            var asker = AddAgent(name: "Asker");
            WaitFor(() => Server.Find(One) != null, "the plugin to be published");

            Assert.True(await asker.IsPluginAvailableAsync(One));
            // A type query matches any published interface of a plugin; IDisposable is published
            // by none.
            Assert.True(await asker.IsPluginAvailableAsync(typeof(IOpenEcho)));
            Assert.False(await asker.IsPluginAvailableAsync(typeof(IDisposable)));
            var byId = await asker.GetPluginInfoAsync(One);
            // Only PluginOne is published on this bench, so the type query returns one record, and
            // its exposed types resolve back to both interfaces.
            var byType = Assert.Single(await asker.GetPluginInfoAsync(typeof(IEcho)));
            Assert.Equal(publisher.Deets, byId.PublishingAgentInformation);
            Assert.Equal(new[] { typeof(IEcho), typeof(IOpenEcho) }, byType.ToTypes(out _, null).Keys.OrderBy(t => t.Name));
            var unknown = Guid.NewGuid();
            // An unknown id gets false from the availability query but PluginGuidNotFoundException
            // from the info query.
            Assert.False(await asker.IsPluginAvailableAsync(unknown));
            await Assert.ThrowsAsync<PluginGuidNotFoundException>(async () => await asker.GetPluginInfoAsync(unknown));
        }
    }

    /// <summary>
    /// DisableParallelization keeps KeepAliveTests from running beside other test classes.
    /// </summary>
    [CollectionDefinition(nameof(ServiceKeyCollection), DisableParallelization = true)]
    public class ServiceKeyCollection
    {
    }

    /// <summary>
    /// The service key KeepAliveHelper looks for is machine-wide, so this runs alone.
    /// </summary>
    [Collection(nameof(ServiceKeyCollection))]
    public class KeepAliveTests : AgentBench
    {
        [Fact]
        public void KeepAlivePingsRunOnlyWhenTheServiceKeyIsPresent()
        {
            var without = AddAgent(name: "WithoutKey");
            // The keyless agent must have made its decision before the key is written, so it never
            // sends keep-alives.
            WaitFor(() => without.Log.Has("Info", "IsKeepAliveRequired: False"), "the agent to look for the key");
            ((RegistryWrapper)RegistryWrapper.LocalMachine).SetValue(@"SYSTEM\CurrentControlSet\Services\CmgShieldFFE", "Start", 2);
            // With the key's Start value written, a newly added agent is expected to send
            // keep-alives to its server session.
            var with = AddAgent(name: "WithKey");

            // Twenty seconds are allowed for the first keep-alive to arrive.
            WaitFor(() => SessionOf(with).KeepAliveCount > 0, "a keep-alive", 20);
            Assert.Equal(0, SessionOf(without).KeepAliveCount);
        }
    }
}
