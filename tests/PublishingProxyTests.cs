/*
 * Exercises PublishingPluginProxyGenerator, which turns one published plugin object into a
 * separate proxy for each calling agent. The tests build a PublishedPluginInfo exposing
 * IProxyGreeter and IProxyCounter over a ProxyPlugin, then ask CreateInstance for proxies with an
 * AgentDeets and an ICallerContext. They check that calls, the caller context and the Greeted
 * event pass through the proxy, and which members an unelevated agent may reach on an elevated
 * publisher. They also check that ContextSwitch members go through impersonation, and that
 * disposing a proxy unhooks it and frees its cache slot, also under concurrent requests.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Xunit;

namespace Torritix.UnifiedAgent.RemotePlugin.Common.Tests
{
    public interface IProxyGreeter
    {
        event EventHandler<string> Greeted;

        string Greet(string name);

        string Whisper(string name);
    }

    public interface IProxyCounter
    {
        int Add(int amount);

        string Impersonated();
    }

    /// <summary>
    /// Its null Identity makes the impersonation path observable: a ContextSwitch call cannot
    /// impersonate and is expected to fail on the missing identity.
    /// </summary>
    public class TestCallerContext : ICallerContext
    {
        public WindowsIdentity Identity => null;
    }

    /// <summary>
    /// This attribute opens all of IProxyCounter to unelevated agents of an elevated publisher, so
    /// Add works for them, while on IProxyGreeter only the [UnelevatedAccess] member Whisper does.
    /// </summary>
    [PublishedUnelevatedInterface(typeof(IProxyCounter))]
    public class ProxyPlugin : IProxyGreeter, IProxyCounter
    {
        private int _Total;

        public event EventHandler<string> Greeted;

        public ICallerContext LastCaller { get; private set; }

        public string Greet(string name)
        {
            // Records the ambient caller context, which the proxy is expected to set from the
            // context passed to CreateInstance before forwarding the call.
            LastCaller = AsyncDataAccessor<ICallerContext>.Instance.Get();
            // Handlers attached through a proxy receive this event with the proxy, not the plugin,
            // as sender.
            Greeted?.Invoke(this, name);
            return "Hello " + name;
        }

        [UnelevatedAccess]
        public string Whisper(string name) => "psst " + name;

        /// <summary>
        /// Returns the running total after adding, so a first Add(5) on a fresh plugin returns 5.
        /// </summary>
        public int Add(int amount) => _Total += amount;

        [ContextSwitch]
        public string Impersonated() => throw new InvalidOperationException("Ran without impersonation");
    }

    /// <summary>
    /// Its Greeted event is inherited from ProxyPlugin.
    /// </summary>
    public class DerivedProxyPlugin : ProxyPlugin
    {
    }

    public class PublishingProxyTests
    {
        /// <summary>
        /// elevatedPublisher sets the publishing agent's Elevated flag, which decides whether
        /// member gating applies to unelevated callers; both interfaces are exposed whatever plugin
        /// is passed.
        /// </summary>
        private static PublishingPluginProxyGenerator Generator(object plugin, bool elevatedPublisher)
        {
            var info = new PublishedPluginInfo
            {
                PluginId = Guid.NewGuid(),
                PluginName = "Proxied",
                ClassName = nameof(ProxyPlugin),
                AssemblyName = typeof(ProxyPlugin).Assembly.FullName,
                PublishingAgentInformation = new AgentDeets { Name = "publisher", Elevated = elevatedPublisher }
            };
            info.ExposedTypesInfo.Add(typeof(IProxyGreeter).GetExposedTypeInfo());
            info.ExposedTypesInfo.Add(typeof(IProxyCounter).GetExposedTypeInfo());
            return new PublishingPluginProxyGenerator(info, plugin, new TestLog());
        }

        /// <summary>
        /// A new Id on each call makes every result a distinct agent for the generator's per-agent
        /// cache.
        /// </summary>
        private static AgentDeets Agent(string name, bool elevated) => new AgentDeets { Id = Guid.NewGuid(), Name = name, Elevated = elevated };

        [Fact]
        public void EachAgentGetsItsProxyWhichForwardsCallsContextAndEvents()
        {
            var plugin = new ProxyPlugin();
            var generator = Generator(plugin, elevatedPublisher: false);
            var agent = Agent("a", false);
            var context = new TestCallerContext();
            var proxy = (IProxyGreeter)generator.CreateInstance(agent, context);
            var other = generator.CreateInstance(Agent("b", false), new TestCallerContext());
            object sender = null;
            string greeted = null;
            proxy.Greeted += (s, e) => (sender, greeted) = (s, e);

            // A repeat request by the same agent returns the cached proxy even with a different
            // context, while another agent gets its own instance of the same generated type.
            Assert.Same(proxy, generator.CreateInstance(agent, new TestCallerContext()));
            Assert.NotSame(proxy, other);
            Assert.Same(proxy.GetType(), other.GetType());
            Assert.Equal("Hello x", proxy.Greet("x"));
            // The context given at creation, not the one from the later repeat request, reaches
            // the plugin.
            Assert.Same(context, plugin.LastCaller);
            Assert.Equal((proxy, "x"), (sender, greeted));
            Assert.Equal(5, ((IProxyCounter)other).Add(5));
        }

        [Fact]
        public void UnelevatedAgentOfElevatedPublisherReachesOnlyWhatIsMarkedForIt()
        {
            var generator = Generator(new ProxyPlugin(), elevatedPublisher: true);
            var unelevated = (IProxyGreeter)generator.CreateInstance(Agent("user", false), new TestCallerContext());
            var elevated = (IProxyGreeter)generator.CreateInstance(Agent("service", true), new TestCallerContext());
            int unelevatedEvents = 0, elevatedEvents = 0;
            unelevated.Greeted += (s, e) => unelevatedEvents++;
            elevated.Greeted += (s, e) => elevatedEvents++;

            // With an elevated publisher, an unelevated caller is refused unmarked members with
            // UnauthorizedAccessException, and its proxy receives no Greeted events, giving the
            // (0, 1) counts.
            Assert.Throws<UnauthorizedAccessException>(() => unelevated.Greet("x"));
            Assert.Equal("psst x", unelevated.Whisper("x"));
            Assert.Equal(2, ((IProxyCounter)unelevated).Add(2));
            Assert.Equal("Hello x", elevated.Greet("x"));
            Assert.Equal((0, 1), (unelevatedEvents, elevatedEvents));
        }

        [Fact]
        public void ContextSwitchMethodRunsThroughImpersonation()
        {
            var proxy = (IProxyCounter)Generator(new ProxyPlugin(), elevatedPublisher: false).CreateInstance(Agent("a", false), new TestCallerContext());

            // The proxy rejects the null Identity of TestCallerContext with an
            // ArgumentNullException named "Identity", which shows the call went through
            // impersonation instead of reaching the plugin's own throw.
            Assert.Equal("Identity", Assert.Throws<ArgumentNullException>(() => proxy.Impersonated()).ParamName);
        }

        [Fact]
        public void DisposedProxyIsUnwiredAndDroppedAndForeignPluginIsRefused()
        {
            var generator = Generator(new ProxyPlugin(), elevatedPublisher: false);
            var agent = Agent("a", false);
            var disposed = (IProxyGreeter)generator.CreateInstance(agent, new TestCallerContext());
            var kept = (IProxyGreeter)generator.CreateInstance(Agent("b", false), new TestCallerContext());
            int disposedEvents = 0, keptEvents = 0;
            disposed.Greeted += (s, e) => disposedEvents++;
            kept.Greeted += (s, e) => keptEvents++;

            ((IDisposable)disposed).Dispose();
            // Only the kept proxy's handler fires, so disposal unhooked the other proxy from the
            // plugin's event.
            kept.Greet("x");

            Assert.Equal((0, 1), (disposedEvents, keptEvents));
            // The disposed proxy was dropped from the cache, so the same agent now gets a new one.
            Assert.NotSame(disposed, generator.CreateInstance(agent, new TestCallerContext()));
            // A plugin object that lacks the exposed interfaces is refused when the generator is
            // built.
            Assert.Throws<InvalidCastException>(() => Generator(new object(), elevatedPublisher: false));
        }

        [Fact]
        public async Task AgentAskingTwiceAtOnceGetsOneProxyAndItsDisposeUnwiresAnInheritedEvent()
        {
            var plugin = new DerivedProxyPlugin();
            var generator = Generator(plugin, elevatedPublisher: false);
            int forwarded = 0;

            // Twenty rounds, each with a fresh agent and a two-party Barrier releasing both tasks
            // together, give the concurrent requests many chances to race on the cache.
            for (int round = 0; round < 20; round++)
            {
                var agent = Agent("a" + round, false);
                var start = new Barrier(2);
                var proxies = await Task.WhenAll(Enumerable.Range(0, 2).Select(_ => Task.Run(() =>
                {
                    start.SignalAndWait();
                    return generator.CreateInstance(agent, new TestCallerContext());
                })));
                Assert.Same(proxies[0], proxies[1]);
                ((IProxyGreeter)proxies[0]).Greeted += (s, e) => forwarded++;
                ((IDisposable)proxies[0]).Dispose();
            }
            // Greeted is declared on ProxyPlugin and inherited here; raising it after every proxy
            // was disposed must reach no handler, so each dispose unhooked the inherited event.
            plugin.Greet("x");

            Assert.Equal(0, forwarded);
        }
    }
}
