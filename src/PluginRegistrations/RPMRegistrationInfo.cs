using System;
using System.Collections.Generic;

namespace Torritix.UnifiedAgent.RemotePlugin.Common.PluginRegistrations
{
    /// <summary>
    /// PublishingAssemblies stays null until the loader assigns it. The loader returns only
    /// instances whose map holds at least one entry.
    /// </summary>
    internal class RPMRegistrationInfo : IRPMRegistrationInfo
    {
        #region Properties
        /// <inheritdoc cref="IRPMRegistrationInfo.RegistrationId"/>
        public Guid RegistrationId { get; }

        /// <inheritdoc cref="IRPMRegistrationInfo.ExecutablePath"/>
        public string ExecutablePath { get; private set; }

        /// <inheritdoc cref="IRPMRegistrationInfo.PublishingAssemblies"/>
        public IReadOnlyDictionary<Guid, string> PublishingAssemblies { get; set; }
        #endregion Properties

        #region Constructors
        /// <summary>
        /// Instantiates an instance of <see cref="RPMRegistrationInfo"/>
        /// </summary>
        /// <param name="registrationId">Agent Guid</param>
        /// <param name="executablePath">Agent executable path</param>
        internal RPMRegistrationInfo(Guid registrationId, string executablePath)
        {
            RegistrationId = registrationId;
            // May be empty or null when the registry has no ExecutablePath value. That value is
            // stored as it was read.
            ExecutablePath = executablePath;
        }
        #endregion Constructors
    }
}
