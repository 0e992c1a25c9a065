/*
 * These unit tests cover the remote plugin helpers, each test independent of the others. ValidInfo
 * builds a PublishedPluginInfo naming HelperPlugin, which implements IHelperContract; tests then
 * break or extend one field at a time, using IDisposable as an interface that HelperPlugin does
 * not implement. The settings test writes appSettings.json beside the test binaries and reloads
 * the shared SettingsHelper instance, restoring it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Torritix.Client.Framework.Common;
using Torritix.UnifiedAgent.RemotePlugin.Common.Helpers;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Xunit;

namespace Torritix.UnifiedAgent.RemotePlugin.Common.Tests
{
    public interface IHelperContract
    {
        void Run();
    }

    public class HelperPlugin : IHelperContract
    {
        public void Run()
        {
        }
    }

    public class HelperTests
    {
        /// <summary>
        /// Fills every field the validity test relies on, with "1.2" parsing as a version, and
        /// draws a new id on each call so infos never collide.
        /// </summary>
        private static PublishedPluginInfo ValidInfo(params Type[] exposed)
        {
            var info = new PublishedPluginInfo
            {
                PluginId = Guid.NewGuid(),
                PluginName = "Helper",
                AssemblyName = typeof(HelperPlugin).Assembly.FullName,
                ClassName = nameof(HelperPlugin),
                APIVersion = "1.2"
            };
            foreach (var type in exposed)
                info.ExposedTypesInfo.Add(type.GetExposedTypeInfo());
            return info;
        }

        [Fact]
        public void BinderResolvesGenericTypeNameFromAnotherAssemblyVersion()
        {
            var binder = new TypeNameOnlySerializationBinder(new TestLog());
            // The generic argument names an assembly that isn't loaded, but the binder matches by
            // type name, so it still yields List<AgentDeets>.
            string typeName = $"System.Collections.Generic.List`1[[{typeof(AgentDeets).FullName}, OldAssembly]]";

            Assert.Equal(typeof(List<AgentDeets>), binder.BindToType("OldAssembly", typeName));
            // An unknown type name gives null instead of throwing.
            Assert.Null(binder.BindToType("OldAssembly", "No.Such.Type"));
            var parsed = BaseType.TryParse(typeName + ", OldAssembly", new TestLog());
            // Parsed types are equal only when the assembly name matches too: the same string is
            // equal, while NewAssembly differs.
            Assert.True(parsed.Equals(BaseType.TryParse(typeName + ", OldAssembly", new TestLog())));
            Assert.False(parsed.Equals(BaseType.TryParse(typeName + ", NewAssembly", new TestLog())));
            Assert.False(parsed.Equals(null));
        }

        /// <summary>
        /// Only the parts up to the option are compared: for Major, 2 against 2 gives 0 even though
        /// the minor parts differ; for Build, 5 against 0 gives 1; for Patch, 1 against 2 gives -1.
        /// An undefined option gives -1 even for equal versions.
        /// </summary>
        [Theory]
        [InlineData("2.1.5.1", "2.3.0.0", VersionComparionOption.Major, 0)]
        [InlineData("2.3.5.1", "2.3.0.0", VersionComparionOption.Minor, 0)]
        [InlineData("2.3.5.1", "2.3.0.0", VersionComparionOption.Build, 1)]
        [InlineData("2.3.5.1", "2.3.5.2", VersionComparionOption.Patch, -1)]
        [InlineData("2.3.5.1", "2.3.5.1", (VersionComparionOption)42, -1)]
        public void CompareVersionComparesThePartsOfItsOption(string version, string other, VersionComparionOption option, int expected)
        {
            Assert.Equal(expected, new Version(version).CompareVersion(new Version(other), option));
        }

        [Fact]
        public void CompareVersionRefusesVersionsWithoutThePartsItCompares()
        {
            // "1.2" has no build part and "1.2.3" has no revision, so comparing those parts
            // throws; a null other version throws ArgumentNullException.
            Assert.Throws<InvalidOperationException>(() => new Version("1.2").CompareVersion(new Version("1.2.3"), VersionComparionOption.Build));
            Assert.Throws<InvalidOperationException>(() => new Version("1.2.3").CompareVersion(new Version("1.2.3.4"), VersionComparionOption.Patch));
            Assert.Throws<ArgumentNullException>(() => new Version("1.2").CompareVersion(null, VersionComparionOption.Major));
        }

        [Fact]
        public void AgentDeetsGiveRunningModeAndRelease()
        {
            // An elevated agent in session 0 runs in service mode, an elevated agent in another
            // session in elevated user mode, and an agent that isn't elevated in unelevated mode
            // even in session 0.
            Assert.Equal(SubAgentRunningMode.ServiceMode, new AgentDeets { Elevated = true, SessionId = 0 }.GetRunningMode());
            Assert.Equal(SubAgentRunningMode.ElevatedUserMode, new AgentDeets { Elevated = true, SessionId = 2 }.GetRunningMode());
            Assert.Equal(SubAgentRunningMode.UnElevatedUserMode, new AgentDeets { Elevated = false, SessionId = 0 }.GetRunningMode());
            // "1.0.5" counts as the original release, while "1.2" does not.
            Assert.True(new AgentDeets { RPMVersion = "1.0.5" }.IsOriginalRelease());
            Assert.False(new AgentDeets { RPMVersion = "1.2" }.IsOriginalRelease());
        }

        [Fact]
        public void RegistrationKeyGivesItsLastSegment()
        {
            var id = Guid.NewGuid();
            // The id is found despite a trailing backslash, and also with mixed separators.
            Assert.Equal(id, $@"Root\RPMRegistration\{id:B}\".RegKeyToGuidId());
            Assert.Equal(id, Path.Combine("Root/RPMRegistration", id.ToString("B")).RegKeyToGuidId());
            Assert.Equal("NotAGuid", @"Root\RPMRegistration\NotAGuid".RegKeyToStringId());
            // A last segment that isn't a GUID comes back as is in string form but throws
            // FormatException in GUID form.
            Assert.Throws<FormatException>(() => @"Root\RPMRegistration\NotAGuid".RegKeyToGuidId());
        }

        [Fact]
        public void PluginInfoValidityNeedsIdNamesAndVersion()
        {
            // A null log is accepted.
            Assert.True(ValidInfo().IsValid(null));

            var noId = ValidInfo();
            // An empty id, an API version that won't parse, or a whitespace class name each make
            // the info invalid.
            noId.PluginId = Guid.Empty;
            var badVersion = ValidInfo();
            badVersion.APIVersion = "one";
            var noClass = ValidInfo();
            noClass.ClassName = " ";
            Assert.False(noId.IsValid(null));
            Assert.False(badVersion.IsValid(null));
            Assert.False(noClass.IsValid(null));
        }

        [Fact]
        public void PluginInfoFindsInterfacesPublishedEitherWay()
        {
            var byInfo = ValidInfo(typeof(IHelperContract));
            // The second form publishes by assembly-qualified name together with an entry in the
            // implemented-types map, instead of an ExposedTypeInfo.
            var byName = ValidInfo();
            byName.ExposedTypesFQN.Add(typeof(IHelperContract).AssemblyQualifiedName);
            byName.AllImplementedTypes.Add(typeof(IHelperContract).FullName, typeof(IHelperContract).GetAllTypes());

            foreach (var info in new[] { byInfo, byName })
            {
                Assert.True(info.HasInterface(typeof(IHelperContract).FullName));
                Assert.False(info.HasInterface(typeof(IDisposable).FullName));
                // Exactly the one published interface comes back as a key.
                Assert.Equal(new[] { typeof(IHelperContract) }, info.ValidateAndRetrieveTypes(new HelperPlugin(), null).Keys);
            }
            // The name prefix is the plugin id, a colon, the interface's full name, and a closing
            // colon.
            Assert.Equal($"{byInfo.PluginId}:{typeof(IHelperContract).FullName}:", byInfo.GenNameTransform(typeof(IHelperContract)));
        }

        [Fact]
        public void ValidateAndRetrieveTypesRefusesUnknownAndUnimplementedTypes()
        {
            var unknown = ValidInfo();
            unknown.ExposedTypesFQN.Add("No.Such.Interface, NoSuchAssembly");
            var notImplemented = ValidInfo(typeof(IDisposable));

            // An unresolvable name throws TypesNotFoundException, while a resolvable interface the
            // plugin lacks throws TypesNotImplementedException.
            Assert.Throws<TypesNotFoundException>(() => unknown.ValidateAndRetrieveTypes(new HelperPlugin(), null));
            Assert.Throws<TypesNotImplementedException>(() => notImplemented.ValidateAndRetrieveTypes(new HelperPlugin(), null));
        }

        [Fact]
        public void ExposedTypeListMarksUnelevatedTypesAndSkipsNone()
        {
            var list = new List<ExposedTypeInfo>();
            list.AddElevatedTypes(new[] { typeof(IHelperContract) });
            list.AddUnelevatedType(new[] { typeof(IDisposable) });

            // Elevated entries carry the assembly-qualified name and disallow unelevated use;
            // unelevated entries allow it, and ExposedType holds the full name.
            Assert.Equal(typeof(IHelperContract).AssemblyQualifiedName, list[0].ExposedTypeFQN);
            Assert.False(list[0].AllowUnelevated);
            Assert.Equal(typeof(IDisposable).FullName, list[1].ExposedType);
            Assert.True(list[1].AllowUnelevated);
            Assert.Throws<ArgumentNullException>(() => ((IList<ExposedTypeInfo>)null).AddElevatedTypes(new[] { typeof(IDisposable) }));
        }

        [Fact]
        public void SettingsHelperReadsLogModeFromAppSettings()
        {
            // The file sits where LoadCurrentAppSettings reads it.
            string path = Path.Combine(AppContext.BaseDirectory, "appSettings.json");
            try
            {
                File.WriteAllText(path, "{ \"Configuration\": { \"LogMode\": \"debug\" } }");
                SettingsHelper.Instance.LoadCurrentAppSettings();
                // Lower-case "debug" gives Debug, while an unknown value such as "Verbose" falls
                // back to Release.
                Assert.Equal(LogMode.Debug, SettingsHelper.Instance.LogMode);

                File.WriteAllText(path, "{ \"Configuration\": { \"LogMode\": \"Verbose\" } }");
                SettingsHelper.Instance.LoadCurrentAppSettings();
                Assert.Equal(LogMode.Release, SettingsHelper.Instance.LogMode);
            }
            finally
            {
                // Deleting the file and reloading resets the shared singleton, and with no file
                // the mode is Release.
                File.Delete(path);
                SettingsHelper.Instance.LoadCurrentAppSettings();
            }
            Assert.Equal(LogMode.Release, SettingsHelper.Instance.LogMode);
        }

        /// <summary>
        /// The two listeners map levels differently, for example Warning becomes WARNING or VERBOSE
        /// and Information becomes DEBUG or DEBUGX8X8, while Start maps to DEBUGX8X8 in both.
        /// </summary>
        [Theory]
        [InlineData(TraceEventType.Error, "ERROR", "ERROR")]
        [InlineData(TraceEventType.Warning, "WARNING", "VERBOSE")]
        [InlineData(TraceEventType.Information, "DEBUG", "DEBUGX8X8")]
        [InlineData(TraceEventType.Critical, "CRITICAL", "CRITICAL")]
        [InlineData(TraceEventType.Start, "DEBUGX8X8", "DEBUGX8X8")]
        public void TraceListenersMapEventLevelsIntoTheLog(TraceEventType eventType, string customLevel, string jsonRpcLevel)
        {
            var customLog = new TestLog();
            var jsonRpcLog = new TestLog();
            var source = new TraceSource("HelperTests", SourceLevels.All);
            // Clearing the listeners removes the default one, so only the two listeners under test
            // receive the event.
            source.Listeners.Clear();
            source.Listeners.Add(new CustomTraceListener(customLog));
            source.Listeners.Add(new JsonRpcCustomTraceListener(jsonRpcLog));

            // The message is logged as source, event id 7 and the formatted text, as checked
            // below.
            source.TraceEvent(eventType, 7, "message {0}", 1);

            Assert.True(customLog.Has(customLevel, "HelperTests - 7 : message 1"));
            Assert.True(jsonRpcLog.Has(jsonRpcLevel, "HelperTests - 7 : message 1"));
        }
    }
}
