/*
 * Answers condition queries and condition-change events for the plugin. Until the remote condition
 * proxy is wired, answers come from local flags; once it is wired, queries are forwarded and the
 * remote change event is re-raised as this plugin's own.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.PluginConditions;
using Torritix.UnifiedAgent.RemotePlugin.Common.PluginConditions;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    public partial class BaseDynamicAgentPlugin
    {
        #region Implementation of IFrameworkPluginConditionNotification
        /// <summary>
        /// Checks run in order. If the plugin is unavailable, the result is
        /// PluginUnavailableCondition. If the remote proxy is wired, the call is forwarded to the
        /// proxy. Otherwise the result is PluginAvailableCondition. Task.Run only wraps the
        /// constant conditions in a task.
        /// </summary>
        public Task<PluginCondition> CurrentConditionAsync()
        {
            if (_PluginUnavailable)
            {
                return Task.Run(() =>
                {
                    return new PluginUnavailableCondition() as PluginCondition;
                });
            }

            if (_WiredUpIFrameworkPluginConditionNotification)
            {
                ThrowIfPluginUnavailable();
                return _IFrameworkPluginConditionNotification.CurrentConditionAsync();
            }
            return Task.Run(() =>
            {
                return new PluginAvailableCondition() as PluginCondition;
            });
        }

        public event EventHandler PluginConditionChangeHandler;

        /// <summary>
        /// WireUpEvent finds this handler by the name InterfaceName_EventName. If the method is
        /// renamed, the remote event is not hooked and only a warning is logged.
        /// </summary>
        private void IFrameworkPluginConditionNotification_PluginConditionChangeHandler(object sender, EventArgs e)
        {
            _Log?.Info($"IFrameworkPluginConditionNotification_PluginConditionChangeHandler - Event being raised");
            PluginConditionChangeHandler?.Invoke(this, EventArgs.Empty);
        }
        #endregion Implementation of IFrameworkPluginConditionNotification
    }
}
