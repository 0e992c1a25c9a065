/*
 * Runs a demo of one plugin called across agents. Main makes a temporary data directory, runs
 * RunAsync in it, and deletes the directory even when the run fails. RunAsync starts a unifying
 * agent server on two freshly named pipes. It starts agent A, which publishes GreeterPlugin, and
 * waits for that publication. It then starts agent B, waits for its RPC system, gets an IGreeter
 * from B's host, calls it, and waits for the Greeted event. Every wait is bounded by Timeout. The
 * using declarations dispose B, then A, then the server when RunAsync ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.UnifyingAgent;

namespace Torritix.UnifiedAgent.RemotePlugin.Example
{
    /// <summary>
    /// The host's part: a unifying agent, agent A publishing <see cref="GreeterPlugin"/>, and agent
    /// B asking its host for <see cref="IGreeter"/> and calling it. Its own lines start with ">>>".
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// WaitAsync throws TimeoutException once this passes, so a stuck step fails after 20
        /// seconds instead of hanging.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        public static async Task<int> Main(string[] args)
        {
            // Both agents get this same directory.
            var dataDirectory = Directory.CreateTempSubdirectory("remote-plugin-example-").FullName;
            try
            {
                // The first command-line argument is the name to greet; with no arguments it is
                // "world".
                await RunAsync(args.Length > 0 ? args[0] : "world", dataDirectory);
            }
            finally
            {
                // Deletes recursively. By this point RunAsync has returned or thrown, so its
                // agents and server are already disposed.
                Directory.Delete(dataDirectory, true);
            }
            // Reached only when RunAsync succeeded; otherwise the exception leaves Main after the
            // finally block.
            Say("Agents and server disposed.");
            return 0;
        }

        private static async Task RunAsync(string name, string dataDirectory)
        {
            var greeterId = Guid.Parse(GreeterPlugin.Id);
            // New pipe names on each run. The server and both agents get the same pair, which is
            // how they find each other.
            var elevatedPipeName = "example-" + Guid.NewGuid().ToString("N");
            var unelevatedPipeName = "example-" + Guid.NewGuid().ToString("N");

            using var server = new UnifyingAgentServer(elevatedPipeName, unelevatedPipeName, new Log("UnifyingAgent"));
            server.Start();

            // Agent A: its host starts the plugin; the agent publishes it once registered.
            using var agentA = new ExampleAgent("AgentA", elevatedPipeName, unelevatedPipeName, dataDirectory, new List<Guid> { greeterId });
            // The handler is attached before Start so the publication cannot be missed.
            // TrySetResult ignores any repeat.
            var published = new TaskCompletionSource();
            agentA.RemotePluginPublishedEvent += (sender, info) =>
            {
                if (info.PluginId == greeterId)
                {
                    published.TrySetResult();
                }
            };
            // The plugin is added and the host's plugins are started before the agent connects, so
            // the Greeter exists when the agent publishes.
            agentA.Host.PluginManager.AddPlugin(new GreeterPlugin());
            agentA.Host.PluginManager.StartPlugins();
            agentA.Start();
            await published.Task.WaitAsync(Timeout);
            Say("AgentA published the Greeter plugin.");

            // Agent B: only its own subclass; its host gets IGreeter through the dynamic plugin generator.
            using var agentB = new ExampleAgent("AgentB", elevatedPipeName, unelevatedPipeName, dataDirectory, new List<Guid>());
            var available = new TaskCompletionSource();
            // Subscribed before Start for the same reason as the publication handler.
            agentB.RpcSystemAvailableEvent += (sender, e) => available.TrySetResult();
            agentB.Start();
            await available.Task.WaitAsync(Timeout);

            // If the host returns null, the cast gives null and the ?? turns it into an
            // InvalidOperationException.
            var greeter = (IGreeter)await agentB.Host.PluginManager.GetPluginAsync(typeof(IGreeter))
                ?? throw new InvalidOperationException("AgentB's host could not get an IGreeter.");
            var type = greeter.GetType();
            // IsDynamic is true when the type was emitted at run time rather than loaded from a
            // compiled assembly.
            Say($"AgentB's host gave {type.Name} (generated: {type.Assembly.IsDynamic}) for IGreeter.");
            var greeted = new TaskCompletionSource<string>();
            // Subscribed before GreetAsync, because the event from A's plugin may arrive during or
            // after the call.
            greeter.Greeted += (sender, e) => greeted.TrySetResult(e);
            Say($"GreetAsync(\"{name}\") returned \"{await greeter.GreetAsync(name)}\".");
            Say($"Greeted event from AgentA's plugin: \"{await greeted.Task.WaitAsync(Timeout)}\".");
        }

        /// <summary>
        /// The "&gt;&gt;&gt;" prefix keeps the demo's own lines apart from the agents' log output.
        /// </summary>
        private static void Say(string line) => Console.WriteLine(">>> " + line);
    }
}
