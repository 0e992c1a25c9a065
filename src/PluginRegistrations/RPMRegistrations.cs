/*
 * Keeps an in-memory list of agent registrations read from the registry under the product path
 * plus RPMRegistration, where each agent subkey named by a GUID holds an ExecutablePath value and
 * a PublishingAssemblies subkey that maps plugin GUIDs to assembly paths. The constructor loads
 * every agent once; lookups check that cached list first and, on a miss, read the single agent
 * from the registry and store the result. ReloadRegistrations rebuilds the whole list through a
 * quieter loading variant. The list is immutable and is only replaced as a whole under a lock, so
 * a reader holding a snapshot never sees it change.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Immutable;
using Microsoft;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.Security.Interfaces;
using System.IO;
using System.Collections.ObjectModel;

namespace Torritix.UnifiedAgent.RemotePlugin.Common.PluginRegistrations
{
    /// <summary>
    /// Provides methods to work with RPM registrations
    /// </summary>
    public sealed class RPMRegistrations : IRPMRegistrations
    {
        #region Constants
        /// <summary>
        /// Subkey name appended to the product path to form the registration root.
        /// </summary>
        private const string RPMRegistrationKey = "RPMRegistration";
        #endregion Constants

        private readonly IRegistryWrapper _RegistryWrapper;
        private readonly string _RegistrationKeyPath;
        private readonly ILog _Log;
        /// <summary>
        /// Starts empty so lookups still work, by falling back to the registry, when the initial
        /// load fails or finds nothing.
        /// </summary>
        private ImmutableList<IRPMRegistrationInfo> _Registrations = ImmutableList<IRPMRegistrationInfo>.Empty;
        /// <summary>
        /// Guards reads of _Registrations and every replacement of it.
        /// </summary>
        private readonly object _RegistrationsSyncLock = new object();
        private readonly IProcessValidationHelper _ProcessValidationHelper;

        /// <summary>
        /// Instantiates an instance of <see cref="RPMRegistrations"/>
        /// </summary>
        /// <param name="registryWrapper">registry wrapper</param>
        /// <param name="regPathAppProduct">connection path</param>
        /// <param name="log">logger instance</param>
        public RPMRegistrations(IRegistryWrapper registryWrapper, string regPathAppProduct, ILog log)
        {
            Requires.NotNull(registryWrapper, nameof(registryWrapper));
            // Throws for null or empty, since the registration root is built from this path.
            Requires.NotNullOrEmpty(regPathAppProduct, nameof(regPathAppProduct));
            Requires.NotNull(log, nameof(log));

            _Log = log;

            _RegistryWrapper = registryWrapper;
            // On Windows Path.Combine inserts a backslash, giving a registry-style path such as
            // Product\RPMRegistration.
            _RegistrationKeyPath = Path.Combine(regPathAppProduct, RPMRegistrationKey);
            // Must be created before InitRegistrations, because loading validates executable and
            // assembly paths through this helper.
            _ProcessValidationHelper = new ProcessValidationHelper(_Log);
            // InitRegistrations logs and swallows its exceptions, so construction succeeds even
            // when the registry cannot be read; the list then stays empty.
            InitRegistrations();
        }

        #region Methods
        /// <inheritdoc cref="IRPMRegistrations.GetAgentExecutablePath(Guid, out string)"/>
        public bool GetAgentExecutablePath(Guid agentId, out string agentExecutablePath)
        {
            // Callers receive an empty string on every false return.
            agentExecutablePath = string.Empty;
            IRPMRegistrationInfo agentRegistration = null;
            // Access Exclusion
            lock (_RegistrationsSyncLock)
            {
                // Takes the first cached entry with this id.
                agentRegistration = _Registrations.FirstOrDefault(ri => ri.RegistrationId == agentId);
            }
            // agentRegistration exists in the exisiting plugin info
            if (agentRegistration != null)
            {
                agentExecutablePath = agentRegistration.ExecutablePath;
                _Log?.Info($"{nameof(GetAgentExecutablePath)} - Found agent {agentId} RPM registration.");
                // A cached entry whose ExecutablePath is empty or whitespace still counts as not
                // found.
                return !string.IsNullOrWhiteSpace(agentExecutablePath);
            }
            // agentRegistration doesn't exists in the exisiting plugin info
            // Load the agent registry information
            // From the registry and add it to plugin info
            try
            {
                // The "B" format gives the braced GUID form that has to match the agent's subkey
                // name. Loading throws InvalidOperationException when the agent's
                // PublishingAssemblies subkey yields no values.
                agentRegistration = LoadAgentRegistrationInfo(agentId.ToString("B"));
            }
            catch (InvalidOperationException)
            {
                // No PublishingAssemblies values: the agent is not registered.
            }
            if (agentRegistration != null)
            {
                _Log?.Info($"{nameof(GetAgentExecutablePath)} - Found agent {agentId} new RPM registration.");
                // The entry is cached even when its ExecutablePath is empty, so later calls return
                // false from the cached branch without reading the registry again.
                agentExecutablePath = agentRegistration.ExecutablePath;

                // Access Exclusion
                lock (_RegistrationsSyncLock)
                {
                    _Registrations = _Registrations.Add(agentRegistration);
                }
            }
            else
            {
                _Log?.Info($"{nameof(GetAgentExecutablePath)} - Agent {agentId} RPM registration was not found.");
            }
            // As in the cached branch, an empty executable path counts as not found.
            return !string.IsNullOrWhiteSpace(agentExecutablePath);
        }

        /// <inheritdoc cref="IRPMRegistrations.GetPluginExecutablePath(Guid, Guid, out string)"/>
        public bool GetPluginExecutablePath(Guid agentId, Guid pluginId, out string pluginExecutablePath)
        {
            pluginExecutablePath = string.Empty;

            IRPMRegistrationInfo agentRegistration = null;
            string registrationExecutablePath = null;
            IRPMRegistrationInfo loadedAgentRegistration;
            // to keep track of agent registration
            if (!GetAgentExecutablePath(agentId, out _))
            {
                return false;
            }
            lock (_RegistrationsSyncLock)
            {
                // Read again because the call above may just have added the agent.
                agentRegistration = _Registrations.FirstOrDefault(ri => ri.RegistrationId == agentId);
            }
            // should prove it has no stale publishing assemblies
            if (agentRegistration != null && agentRegistration.PublishingAssemblies.TryGetValue(pluginId, out registrationExecutablePath))
            {
                _Log.Trace($"{nameof(GetPluginExecutablePath)} - Plugin {pluginId} RPM registration was found in {agentId}.");
                pluginExecutablePath = registrationExecutablePath;

                return true;
            }

            // check out the agent entry from the registry
            // pluginId was not found in any of the publishing assemblies
            // we need to search the agent registry keys for the new assemblies
            // if we don't find the pluginId in the registry, then it really doesn't exist
            try
            {
                // Reads the registry again so that plugins added after the agent was cached are
                // found. For example, if the cache lists plugin A and the registry now also lists
                // B, a request for B misses the cache, loads A and B here, and replaces the cached
                // entry.
                loadedAgentRegistration = LoadAgentRegistrationInfo(agentId.ToString("B"));
            }
            catch (InvalidOperationException)
            {
                // No PublishingAssemblies values left for the agent.
                return false;
            }
            // Null when the agent key is not a GUID, the executable path is invalid, or no valid
            // publishing assembly remains.
            if (loadedAgentRegistration == null)
            {
                return false;
            }

            if (!loadedAgentRegistration.PublishingAssemblies.TryGetValue(pluginId, out registrationExecutablePath))
            {
                _Log.Trace($"{nameof(GetPluginExecutablePath)} - Plugin {pluginId} RPM registration was not found in {agentId}.");
                return false;
            }
            lock (_RegistrationsSyncLock)
            {
                // The agent's current entry, which a reload may have swapped in the meantime,
                // gives way to the loaded one.
                _Registrations = _Registrations.RemoveAll(ri => ri.RegistrationId == agentId).Add(loadedAgentRegistration);
            }
            pluginExecutablePath = registrationExecutablePath;
            return true;
        }
        /// <inheritdoc cref="IRPMRegistrations.IsPluginRegisteredForAgent(Guid, Guid)"/>
        public bool IsPluginRegisteredForAgent(Guid agentId, Guid pluginId)
        {
            // Looks only at the cache, never at the registry, so a plugin added to the registry
            // after loading reports false until GetPluginExecutablePath or ReloadRegistrations
            // refreshes the entry.
            return _Registrations.Any(registration => registration.RegistrationId == agentId && registration.PublishingAssemblies.ContainsKey(pluginId));
        }

        public void ReloadRegistrations()
        {
            // The reload variant neither logs per-agent problems nor deletes bad plugin values
            // from the registry.
            LoadRPMRegistrations(reload:true);
        }

        /// <summary>
        /// Checks if the registration key exists
        /// </summary>
        private void InitRegistrations()
        {
            // Any exception is logged here and not rethrown, which leaves _Registrations empty.
            try
            {
                // Read the registry key 
                // There will be a key with the Agent's Guid for each key we find
                CheckRegistrationsKey();
                // Load the registry key
                // Loads all RPM registrations from the registry
                // There will be a key with the Agent's Guid for each key we find
                // For each key, we'll expect the agent's executable path entry.
                // If loading an agent fails, we record and proceed with the next
                // agent key.
                LoadRPMRegistrations();
            }
            catch (InvalidOperationException opex)
            {
                _Log?.Error(opex, "InitRegistrations - Invalid Operation thrown while checking for RMP Registrations.");
            }
            catch (Exception ex)
            {
                _Log?.Error(ex, "InitRegistrations - Unexpected error was thrown while checking for RMP Registrations.");
            }
        }

        /// <summary>
        /// Reads the registry wrapper key
        /// </summary>
        private void CheckRegistrationsKey()
        {
            // Only logs; a missing key does not stop LoadRPMRegistrations, which then finds no
            // subkeys or catches the failure.
            _Log?.Info("CheckRegistrationsKey - Checking registry key path: " + _RegistrationKeyPath);

            // ReadBasePath
            if (!_RegistryWrapper.SubKeyExists(_RegistrationKeyPath))
            {
                _Log?.Info("CheckRegistrationsKey - Key path: " + _RegistrationKeyPath + " does not exist. This will cause some publishing to be rejected.");
            }
            _Log?.Verbose("CheckRegistrationsKey - Registration Path: " + _RegistrationKeyPath);
        }

        /// <summary>
        /// Loads the RPM Registration info 
        /// </summary>
        /// <param name="reload">if <see langword="true"/>, indicates if it should reload or not</param>
        private void LoadRPMRegistrations(bool reload = false)
        {
            string[] agents;
            ImmutableList<IRPMRegistrationInfo> agentRegistrations;
            try
            {
                // Subkey names are expected to be agent GUIDs.
                agents = _RegistryWrapper.GetSubKeys(_RegistrationKeyPath);

                // Returning here leaves _Registrations unchanged, so a failed or empty reload
                // keeps the previous list.
                if (agents == null || !agents.Any())
                {
                    _Log?.Info($"{nameof(LoadRPMRegistrations)} - Unable to get RPM registrations.");
                    return;
                }
            }
            catch (Exception ex)
            {
                _Log?.Error(ex, $"{nameof(LoadRPMRegistrations)} - Exception while loading RPM registrations.");
                return;
            }
            // Built in a local list and assigned only at the end, so readers never see a partly
            // loaded list.
            agentRegistrations = ImmutableList<IRPMRegistrationInfo>.Empty;
            foreach (var agent in agents)
            {
                try
                {
                    // The first load uses the validating variant that also removes bad plugin
                    // value names; a reload uses the quieter variant.
                    var registrationInfo = reload ? ReLoadAgentRegistrationInfo(agent) : LoadAgentRegistrationInfo(agent);
                    // Agents are deduplicated by executable path, ignoring case. If two agent keys
                    // point to C:\Agent\a.exe and c:\agent\A.EXE, only the one listed first by
                    // GetSubKeys is kept.
                    if (registrationInfo != null && !agentRegistrations.Exists(r => r.ExecutablePath.Equals(registrationInfo.ExecutablePath, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        agentRegistrations = agentRegistrations.Add(registrationInfo);
                        _Log?.Info($"{nameof(LoadRPMRegistrations)} - RPM registration information for \"{registrationInfo.RegistrationId}\" was accepted.");
                    }
                }
                catch (InvalidOperationException opexception)
                {
                    // On reload an agent without publishing values is dropped silently; on the
                    // first load it is logged as an error.
                    if(!reload)
                    {
                        _Log?.Error(opexception, $"{nameof(LoadRPMRegistrations)} - Exception thrown while loading RPM registrations in " + agent + ".");
                    }
                }
                catch (Exception exception)
                {
                    _Log?.Error(exception, $"{nameof(LoadRPMRegistrations)} - Exception thrown while loading RPM registrations in " + agent + ".");
                }
            }
            lock (_RegistrationsSyncLock)
            {
                // A single assignment swaps in the whole new list.
                _Registrations = agentRegistrations;
            }
        }

        /// <summary>
        /// Loads the agent registration information
        /// </summary> 
        /// <param name="agentId">agent ID</param> 
        /// <returns>IRPMRegistrationInfo</returns>
        private IRPMRegistrationInfo LoadAgentRegistrationInfo(string agentId)
        {
            // The agent's subkey name is appended to the registration root.
            var agentRegistryPath = Path.Combine(_RegistrationKeyPath, agentId);
            return LoadRegistrationInfoFromRegistry(_RegistryWrapper, agentRegistryPath);
        }

        private IRPMRegistrationInfo ReLoadAgentRegistrationInfo(string agentId)
        {
            var agentRegistryPath = Path.Combine(_RegistrationKeyPath, agentId);
            return ReLoadRegistrationInfoFromRegistry(_RegistryWrapper, agentRegistryPath);
        }
        /// <summary>
        /// Gets the a valid registration
        /// </summary>
        /// <param name="registryWrapper"><see cref="IRegistryWrapper"/> wrapper</param>
        /// <param name="agentRegistryPath">agent registry path</param>
        /// <returns>IRegistrationInfo</returns>
        private IRPMRegistrationInfo LoadRegistrationInfoFromRegistry(IRegistryWrapper registryWrapper, string agentRegistryPath)
        {
            // Read registry 

            var agentRegistryKeyPath = agentRegistryPath.TrimEnd('\\', '/');
            // The last path segment must parse as a GUID; otherwise the agent is logged and
            // skipped by returning null.
            Guid possibleRegistrationId;
            try
            {
                possibleRegistrationId = agentRegistryKeyPath.RegKeyToGuidId();
            }
            catch (Exception ex)
            {
                _Log.Error(ex, "LoadRegistrationInfoFromRegistry failed to load registration from " + agentRegistryPath);
                return null;
            }
            _Log.Trace("LoadRegistrationInfoFromRegistry - Loading registration info from: \"" + agentRegistryKeyPath + "\"");

            // Load RPM Registration Info
            IReadOnlyDictionary<string, object> enumeratedValues =
                registryWrapper.GetEnumeratedValues(agentRegistryKeyPath, ExceptionCheckBehavior.LogTraceAndSuppress, _Log);
            // RPM Registartion path for agent
            var rpmRegistartionPathKey = @"ExecutablePath";
            string executablePath = string.Empty;
            // The enumeration may return null instead of throwing, which leaves the executable
            // path empty.
            if (enumeratedValues != null)
            {
                if (!enumeratedValues.ContainsKey(rpmRegistartionPathKey))
                {
                    _Log.Warning($"{nameof(LoadRegistrationInfoFromRegistry)} - " + rpmRegistartionPathKey + " key was not found.");
                }
                else
                {
                    // A value that is not a string becomes null, which the IsNullOrEmpty check
                    // below also covers.
                    executablePath = enumeratedValues[rpmRegistartionPathKey] as string;
                }
            }
            else
            {
                _Log.Trace($"{nameof(LoadRegistrationInfoFromRegistry)} - No values found at " + agentRegistryKeyPath + ".");
            }
            // Create new instance of RPM Reg Info and assign vlaue

            var rpmRegInfo = new RPMRegistrationInfo(possibleRegistrationId, executablePath);

            // A missing path only warns and the entry is still built, while a present but invalid
            // path rejects the whole agent.
            if (string.IsNullOrEmpty(rpmRegInfo.ExecutablePath))
            {
                _Log.Warning($"{nameof(LoadRegistrationInfoFromRegistry)} - Could not retrieve agent's " + rpmRegistartionPathKey + " from registry.");
            }
            else if (!_ProcessValidationHelper.IsValidFilePath(rpmRegInfo.ExecutablePath))
            {
                _Log.Warning($"{nameof(LoadRegistrationInfoFromRegistry)} - Invalid executable name: " + rpmRegistartionPathKey + ".");
                return null;
            }

            // Load Publishing Assemblies - Info
            var publishingAssembliesKeyPath = @"PublishingAssemblies";
            // Publishing assemblies live in a child subkey of the agent key.
            var publishingAssemblyDictionaryRegistryPath = Path.Combine(agentRegistryPath, publishingAssembliesKeyPath);
            var publishingAssembliesValues =
                registryWrapper.GetEnumeratedValues(publishingAssemblyDictionaryRegistryPath, ExceptionCheckBehavior.LogTraceAndSuppress, _Log);
            // Throws InvalidOperationException when the subkey yields no values; callers catch
            // that type to mean the agent is not registered.
            Verify.Operation(publishingAssembliesValues != null, "No plugin RPM registration values found for \"" + publishingAssemblyDictionaryRegistryPath + "\"!!");


            // Removed invalid plugin ids
            var validPublishingAssembliesValues = ValidateRegistryAssemblies(registryWrapper, publishingAssemblyDictionaryRegistryPath, publishingAssembliesValues);

            // Paths are validated here, and entries with unusable values are dropped.
            var publishingAssemblies = ExtractPublishingAssemblies(validPublishingAssembliesValues);

            // An agent without at least one usable plugin is rejected.
            if (publishingAssemblies.Count == 0)
            {
                _Log.Warning($"{nameof(LoadRegistrationInfoFromRegistry)} - No valid publishing assembly were found in " + publishingAssemblyDictionaryRegistryPath + ".");
                return null;
            }
            // Wrapped read-only so consumers cannot change the cached mapping.
            rpmRegInfo.PublishingAssemblies = new ReadOnlyDictionary<Guid, string>(publishingAssemblies);
            return rpmRegInfo;
        }

        /// <summary>
        /// Rewrites each value name as the GUID parsed from its last path segment, so a braced name
        /// comes out in the lowercase hyphenated Guid.ToString() form. Two names that parse to the
        /// same GUID collapse into one entry, and the later one wins.
        /// </summary>
        private Dictionary<string, object> ValidateRegistryAssemblies(IRegistryWrapper registryWrapper, string publishingAssembliesKeyPath, IReadOnlyDictionary<string, object> publishingAssembliesValues)
        {
            var validPublishingAssembliesValues = new Dictionary<string, object>();
            _Log.Info($"{nameof(ValidateRegistryAssemblies)} - Started");

            foreach (var publishingAssemblyKeyValue in publishingAssembliesValues)
            {
                var key = publishingAssemblyKeyValue.Key;
                // An empty value name cannot be a plugin id and is removed from the registry.
                if (string.IsNullOrEmpty(key))
                {
                    _Log.Warning($"{nameof(ValidateRegistryAssemblies)} - Empty plugin id.");
                    TryDeleteRegistryKey(registryWrapper, publishingAssembliesKeyPath, key);
                }

                else
                {
                    try
                    {
                        var plguinId = key.RegKeyToGuidId();
                        validPublishingAssembliesValues[plguinId.ToString()] = publishingAssemblyKeyValue.Value;
                    }
                    catch
                    {
                        _Log.Warning($"{nameof(ValidateRegistryAssemblies)} - Invalid plugin id: {key} in {publishingAssembliesKeyPath}.");
                        // Names that do not parse as GUIDs are deleted from the registry as well
                        // as skipped.
                        TryDeleteRegistryKey(registryWrapper, publishingAssembliesKeyPath, key);
                    }
                    
                }
            }

            return validPublishingAssembliesValues;
        }

        /// <summary>
        /// Deletes a registry value; a failure is logged and swallowed so that one bad entry does
        /// not stop validation of the rest.
        /// </summary>
        private void TryDeleteRegistryKey(IRegistryWrapper registryWrapper, string keyPath, string key)
        {
            try
            {
                registryWrapper.DeleteValue(keyPath, key, true);
                _Log.Warning($"Deleted invalid plugin id: {key} in {keyPath}.");
            }
            catch (Exception ex)
            {
                // Handle any exceptions related to deleting the registry key
                _Log.Error("Failed to delete invalid registry key: " + key + ". Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Follows the same steps as LoadRegistrationInfoFromRegistry, but without logging, without
        /// removing bad value names, and without warning on a missing ExecutablePath.
        /// </summary>
        private IRPMRegistrationInfo ReLoadRegistrationInfoFromRegistry(IRegistryWrapper registryWrapper, string agentRegistryPath)
        {
            // Read registry 

            var agentRegistryKeyPath = agentRegistryPath.TrimEnd('\\', '/');
            Guid possibleRegistrationId;
            try
            {
                // A subkey name that is not a GUID is skipped silently.
                possibleRegistrationId = agentRegistryKeyPath.RegKeyToGuidId();
            }
            catch
            {               
                return null;
            }
            // Load RPM Registration Info
            IReadOnlyDictionary<string, object> enumeratedValues =
                registryWrapper.GetEnumeratedValues(agentRegistryKeyPath, ExceptionCheckBehavior.LogTraceAndSuppress, _Log);
            // RPM Registartion path for agent
            var rpmRegistartionPathKey = @"ExecutablePath";
            string executablePath = string.Empty;
            if (enumeratedValues != null)
            {
                if (enumeratedValues.ContainsKey(rpmRegistartionPathKey))
                {
                    executablePath = enumeratedValues[rpmRegistartionPathKey] as string;
                }
            }
            // Create new instance of RPM Reg Info and assign vlaue

            var rpmRegInfo = new RPMRegistrationInfo(possibleRegistrationId, executablePath);

            // An empty path is accepted; only a non-empty path that fails validation rejects the
            // agent.
            if (!string.IsNullOrEmpty(rpmRegInfo.ExecutablePath) && !_ProcessValidationHelper.IsValidFilePath(rpmRegInfo.ExecutablePath))
            {               
                return null;
            }

            // Load Publishing Assemblies - Info
            var publishingAssembliesKeyPath = @"PublishingAssemblies";
            var publishingAssemblyDictionaryRegistryPath = Path.Combine(agentRegistryPath, publishingAssembliesKeyPath);
            var publishingAssembliesValues =
                registryWrapper.GetEnumeratedValues(publishingAssemblyDictionaryRegistryPath, ExceptionCheckBehavior.LogTraceAndSuppress, _Log);
            // The InvalidOperationException thrown here is swallowed by LoadRPMRegistrations
            // during a reload.
            Verify.Operation(publishingAssembliesValues != null, "No plugin RPM registration values found for \"" + publishingAssemblyDictionaryRegistryPath + "\"!!");

            // Raw value names are passed straight on; names that fail GUID parsing are skipped
            // inside ExtractPublishingAssemblies.
            var publishingAssemblies = ExtractPublishingAssemblies(publishingAssembliesValues);

            if (publishingAssemblies.Count == 0)
            {
                return null;
            }
            rpmRegInfo.PublishingAssemblies = new ReadOnlyDictionary<Guid, string>(publishingAssemblies);
            return rpmRegInfo;
        }

        /// <summary>
        /// Extracts the key/value for publishing assemblies
        /// </summary>
        /// <param name="publishingAssembliesValues">publishing assemblies key/value</param>
        /// <returns></returns>
        private Dictionary<Guid, string> ExtractPublishingAssemblies(IReadOnlyDictionary<string, object> publishingAssembliesValues)
        {
            // Builds the plugin GUID to assembly path map, skipping any entry that cannot be used.
            var results = new Dictionary<Guid, string>();
            foreach (var publishingAssemblyKeyValue in publishingAssembliesValues)
            {
                try
                {
                    if (string.IsNullOrEmpty(publishingAssemblyKeyValue.Key))
                    {
                        _Log.Trace($"{nameof(ExtractPublishingAssemblies)} - Invalid plugin id: " + publishingAssemblyKeyValue.Key);
                        continue;
                    }
                    // The Guid constructor throws FormatException on a malformed name, which the
                    // catch below turns into a skipped entry.
                    Guid pluginId = new Guid(publishingAssemblyKeyValue.Key);
                    string publishingAssembly = publishingAssemblyKeyValue.Value as string;
                    // Non-string or empty values are skipped.
                    if (string.IsNullOrEmpty(publishingAssembly))
                    {
                        _Log.Warning($"{nameof(ExtractPublishingAssemblies)} - Could not retrieve publishing assembly for {pluginId:B}.");
                        continue;
                    }
                    // A path already in the results has already passed validation, so it is not
                    // checked again. For example, plugins A and B both mapping to X.dll validate
                    // X.dll once. The comparison is ordinal, so x.dll and X.dll are each
                    // validated.
                    if (!results.Any(k => k.Value == publishingAssembly))
                    {
                        if (!_ProcessValidationHelper.IsValidFilePath(publishingAssembly))
                        {
                            // Log information that an assembly by this name was rejected
                            _Log.Warning($"{nameof(ExtractPublishingAssemblies)} - Invalid publishing assembly: {publishingAssembly} for {pluginId:B}.");
                            continue;
                        }
                    }
                    // The indexer overwrites, so a later duplicate plugin GUID replaces an earlier
                    // one.
                    results[pluginId] = publishingAssembly;
                }
                catch (Exception ex)
                {
                    // A failing entry is logged and skipped, and the loop goes on with the
                    // remaining values.
                    _Log?.Warning($"{nameof(ExtractPublishingAssemblies)} received an exception for id {publishingAssemblyKeyValue.Key}. Reason: {ex.Message}.");
                }
            }
            return results;
        }

        #endregion Methods
    }
}
