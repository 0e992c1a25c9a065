/*
 * Tests RPMRegistrations against registrations written the way an installer writes them, under a
 * random root in the local machine registry, with real temporary files as agent executables and
 * plugin assemblies. They check that valid entries load, that entries with a bad plugin id or a
 * missing executable are refused, that ReloadRegistrations picks up later writes, and that path
 * queries find registrations written after construction.
 */
using System;
using System.IO;
using Torritix.Client.Framework.Common;
using Torritix.UnifiedAgent.RemotePlugin.Common.PluginRegistrations;
using Xunit;

namespace Torritix.UnifiedAgent.RemotePlugin.Common.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and registry
    /// root; Dispose deletes the folder.
    /// </summary>
    public class RegistrationTests : IDisposable
    {
        private readonly string _Folder = Directory.CreateTempSubdirectory("rpm").FullName;
        /// <summary>
        /// The random root keeps tests apart from each other and from real registrations.
        /// </summary>
        private readonly string _Root = @"SOFTWARE\Tests\" + Guid.NewGuid().ToString("N");
        private readonly RegistryWrapper _Registry = (RegistryWrapper)RegistryWrapper.LocalMachine;

        public void Dispose() => Directory.Delete(_Folder, true);

        private string NewFile(string name)
        {
            var path = Path.Combine(_Folder, name);
            File.WriteAllText(path, name);
            return path;
        }

        /// <summary>
        /// Agent ids appear in brace ("B") format, under RPMRegistration below the root.
        /// </summary>
        private string AgentKey(Guid agentId) => $@"{_Root}\RPMRegistration\{agentId:B}";

        /// <summary>
        /// Writes what an installer writes: the agent's executable path and one value per plugin.
        /// </summary>
        private Guid Register(string executablePath, Guid? agentId = null, params (string Id, string Assembly)[] plugins)
        {
            var id = agentId ?? Guid.NewGuid();
            _Registry.SetValue(AgentKey(id), "ExecutablePath", executablePath);
            foreach (var (pluginId, assembly) in plugins)
            {
                // The value name is the plugin id and its data is the assembly path.
                _Registry.SetValue(AgentKey(id) + @"\PublishingAssemblies", pluginId, assembly);
            }
            return id;
        }

        [Fact]
        public void LoadsValidRegistrationsAndDropsInvalidOnes()
        {
            var plugin = Guid.NewGuid();
            // One valid plugin value and one whose name is not a Guid; the second agent's
            // executable file is never created.
            var agent = Register(NewFile("agent"), null, (plugin.ToString("B"), NewFile("plugin.dll")), ("not-a-guid", NewFile("other.dll")));
            var missingExecutable = Register(Path.Combine(_Folder, "missing"), null, (Guid.NewGuid().ToString("B"), NewFile("plugin2.dll")));

            var registrations = new RPMRegistrations(_Registry, _Root, new TestLog());

            Assert.True(registrations.IsPluginRegisteredForAgent(agent, plugin));
            Assert.True(registrations.GetAgentExecutablePath(agent, out var executable));
            Assert.Equal(Path.Combine(_Folder, "agent"), executable);
            Assert.True(registrations.GetPluginExecutablePath(agent, plugin, out var assembly));
            Assert.Equal(Path.Combine(_Folder, "plugin.dll"), assembly);
            // An agent whose executable is missing counts as unregistered, as does an id that was
            // never written.
            Assert.False(registrations.GetAgentExecutablePath(missingExecutable, out _));
            Assert.False(registrations.GetAgentExecutablePath(Guid.NewGuid(), out _));
            // The loader is expected to have deleted the not-a-guid value from the registry,
            // leaving only the valid plugin.
            var values = _Registry.GetEnumeratedValues(AgentKey(agent) + @"\PublishingAssemblies", ExceptionCheckBehavior.LogTraceAndSuppress, null);
            Assert.Equal(new[] { plugin.ToString("B") }, values.Keys);
        }

        [Fact]
        public void ReloadRegistrationsPicksUpALaterRegistration()
        {
            var registrations = new RPMRegistrations(_Registry, _Root, new TestLog());
            var plugin = Guid.NewGuid();
            var agent = Register(NewFile("agent"), null, (plugin.ToString("B"), NewFile("plugin.dll")));
            // The registration was written after construction, so the loaded set lacks it until
            // the reload.
            Assert.False(registrations.IsPluginRegisteredForAgent(agent, plugin));

            registrations.ReloadRegistrations();

            Assert.True(registrations.IsPluginRegisteredForAgent(agent, plugin));
        }

        [Fact]
        public void PathQueriesLoadALaterRegistration()
        {
            var registrations = new RPMRegistrations(_Registry, _Root, new TestLog());
            var agent = Register(NewFile("agent"), null, (Guid.NewGuid().ToString("B"), NewFile("plugin.dll")));

            // The path query finds an agent written after construction without an explicit reload.
            Assert.True(registrations.GetAgentExecutablePath(agent, out var executable));
            Assert.Equal(Path.Combine(_Folder, "agent"), executable);

            var laterPlugin = Guid.NewGuid();
            // Adds a plugin under the same agent key after it was read once; the path query finds
            // it, and after that the registration check does too.
            Register(executable, agent, (laterPlugin.ToString("B"), NewFile("later.dll")));
            Assert.True(registrations.GetPluginExecutablePath(agent, laterPlugin, out var assembly));
            Assert.Equal(Path.Combine(_Folder, "later.dll"), assembly);
            Assert.True(registrations.IsPluginRegisteredForAgent(agent, laterPlugin));
        }
    }
}
