/*
 * These tests cover direct links between agents. An asker reads a publisher's AgentDeets from
 * plugin info, asks to connect to that peer, and once linked gets an RPC proxy for the plugin's
 * published interface. AddPublisher starts a plugin in a new agent and waits for the server to
 * list it, and Connect requests a link and waits until it is up. Further tests cover two agents
 * connecting to each other at once and a publisher being disposed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Xunit;

namespace Torritix.UnifiedAgent.RemotePlugin.Common.Tests
{
    public interface IChime
    {
        event EventHandler<string> Chimed;

        Task<string> ChimeAsync(string tune);
    }

    [Plugin(Id, "Chime", Version = "1.0")]
    [PublishedInterface(typeof(IChime))]
    public class ChimePlugin : IFrameworkPlugin, IChime
    {
        public const string Id = "6f1c1a52-4a55-4c35-9d7e-0c8f3d1a0005";

        public event EventHandler<string> Chimed;

        public void OnStartPlugin()
        {
        }

        public void OnStopPlugin()
        {
        }

        public Task<string> ChimeAsync(string tune)
        {
            Chimed?.Invoke(this, tune);
            // The "ding " prefix sets the return value apart from the event argument.
            return Task.FromResult("ding " + tune);
        }
    }

    public class PeerTests : AgentBench
    {
        private static readonly Guid Chime = Guid.Parse(ChimePlugin.Id);

        private TestAgent AddPublisher(string name, object plugin, Guid pluginId)
        {
            var agent = AddAgent(name: name);
            agent.Config.PluginsToPublish.Add(pluginId);
            agent.StartPlugins(plugin);
            WaitFor(() => Server.Find(pluginId) != null, $"{name} to publish");
            return agent;
        }

        private static void Connect(TestAgent agent, AgentDeets peer)
        {
            agent.RequestConnectToPeer(peer, CancellationToken.None);
            WaitFor(() => agent.IsPeerConnected(peer), "the peer link");
        }

        [Fact]
        public async Task ConnectingToThePublisherRegistersBothSidesAndReportsThePeer()
        {
            var publisher = AddPublisher("Publisher", new ChimePlugin(), Chime);
            var asker = AddAgent(name: "Asker");
            var info = await asker.GetPluginInfoAsync(Chime);
            (object Sender, AgentDeets Peer) seenByAsker = default, seenByPublisher = default;
            // Handlers go on before the request, so neither side's report can be missed.
            asker.PeerConnectedEvent += (s, peer) => seenByAsker = (s, peer);
            publisher.PeerConnectedEvent += (s, peer) => seenByPublisher = (s, peer);
            Assert.False(asker.IsPeerConnected(info.PublishingAgentInformation));

            asker.RequestConnectToPeer(info.PublishingAgentInformation, CancellationToken.None);

            WaitFor(() => seenByAsker.Peer != null && seenByPublisher.Peer != null, "both sides to report the link");
            // Each side reports itself as the sender and the other agent's Deets as the peer.
            Assert.Equal((asker, publisher.Deets), seenByAsker);
            Assert.Equal((publisher, asker.Deets), seenByPublisher);
            Assert.True(asker.IsPeerConnected(publisher.Deets) && publisher.IsPeerConnected(asker.Deets));
        }

        [Fact]
        public async Task PeerInterfaceIsOneProxyReachingThePluginItsEventAndOnlyItsInterfaces()
        {
            AddPublisher("Publisher", new ChimePlugin(), Chime);
            var asker = AddAgent(name: "Asker");
            var info = await asker.GetPluginInfoAsync(Chime);
            // Asking for the interface before any link exists throws.
            await Assert.ThrowsAsync<InvalidOperationException>(async () => await asker.GetInterfaceAsync(typeof(IChime), info));
            Connect(asker, info.PublishingAgentInformation);

            var chime = (IChime)await asker.GetInterfaceAsync(typeof(IChime), info);
            string heard = null;
            chime.Chimed += (s, tune) => heard = tune;

            Assert.Equal("ding a", await chime.ChimeAsync("a"));
            WaitFor(() => heard == "a", "the plugin's event");
            // A repeated request returns the same proxy, and ChimePlugin publishes only IChime, so
            // any other interface is refused.
            Assert.Same(chime, await asker.GetInterfaceAsync(typeof(IChime), info));
            await Assert.ThrowsAsync<DynamicInterfaceProxyException>(async () => await asker.GetInterfaceAsync(typeof(IEcho), info));
        }

        [Fact]
        public void AgentsConnectingToEachOtherAtOnceKeepOneLink()
        {
            var one = AddPublisher("One", new ChimePlugin(), Chime);
            var two = AddPublisher("Two", new PluginTwo(), Guid.Parse(PluginTwo.Id));
            // The two agents are ordered by their Deets ids to tell which side should log the
            // denial.
            var (greater, lower) = one.Deets.Id.CompareTo(two.Deets.Id) > 0 ? (one, two) : (two, one);
            int connected = 0;
            one.PeerConnectedEvent += (s, peer) => Interlocked.Increment(ref connected);
            two.PeerConnectedEvent += (s, peer) => Interlocked.Increment(ref connected);

            one.RequestConnectToPeer(two.Deets, CancellationToken.None);
            two.RequestConnectToPeer(one.Deets, CancellationToken.None);

            // The lower side logs the denial with the ThrowingPeer of the exception that crossed.
            WaitFor(() => one.IsPeerConnected(two.Deets) && two.IsPeerConnected(one.Deets) &&
                lower.Log.Has("Info", $"Registration denied due to simultaneous connection to \"{greater.Deets.Name}\""),
                "one link and the denial of the other");
            // The denied link is never reported as connected.
            Assert.False(SpinWait.SpinUntil(() => Volatile.Read(ref connected) > 2, TimeSpan.FromMilliseconds(500)));
            // There is one event on each side for the single link, so the count is exactly 2.
            Assert.Equal(2, connected);
        }

        [Fact]
        public async Task DisposedPublisherIsReportedLostAndAPluginIdIsPublishedOnce()
        {
            var publisher = AddPublisher("Publisher", new ChimePlugin(), Chime);
            var asker = AddAgent(name: "Asker");
            var info = await asker.GetPluginInfoAsync(Chime);
            Connect(asker, publisher.Deets);
            AgentDeets lost = null;
            asker.PeerDisconnectedEvent += (s, peer) => lost = peer;

            // Publishing an id that is already listed throws PluginAlreadyPublishedException.
            await Assert.ThrowsAsync<PluginAlreadyPublishedException>(async () => await publisher.Management.PublishPluginAsync(info, new ChimePlugin()));
            // Disposing the publisher closes its links, so the asker reports it lost and is no
            // longer connected.
            publisher.Dispose();

            WaitFor(() => lost != null, "the peer to be reported lost");
            Assert.Equal(publisher.Deets, lost);
            Assert.False(asker.IsPeerConnected(publisher.Deets));
        }
    }
}
