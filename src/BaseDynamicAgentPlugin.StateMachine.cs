using System;
using System.Collections.Concurrent;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common.PluginConditions;
using Torritix.Client.Framework.Interfaces;
using Torritix.UnifiedAgent.Common;
using Torritix.UnifiedAgent.RemotePlugin.Common.PluginConditions;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Stateless;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    public partial class BaseDynamicAgentPlugin
    {
        /// <summary>
        /// Thread body. Each wake drains the queue and fires one trigger at a time, so entry
        /// actions never overlap. The loop checks _PluginStopped between triggers, and triggers
        /// still queued at stop are never fired.
        /// </summary>
        private void StateMachineMain()
        {
            try
            {
                while (!_PluginStopped)
                {
                    // Wait for something to do
                    DynamicPluginStateMachineDefinitions.Triggers trigger = DynamicPluginStateMachineDefinitions.Triggers.None;
                    int numInQueue = 0;
                    _StateMachineTrigger.WaitOne();
                    do
                    {
                        // Sail through the queue as quickly as possible
                        lock (_StateMachineTriggerQueue)
                        {
                            if (_StateMachineTriggerQueue.Count > 0)
                            {
                                trigger = _StateMachineTriggerQueue.Dequeue();
                                numInQueue = _StateMachineTriggerQueue.Count;
                            }
                        }

                        // Our state machine should not throw exceptions.
                        // If it does the exception must be handled by the attached code.
                        // We will catch the exception here to keep the state machine
                        // going, but that is bad behavior...
                        try
                        {
                            if (trigger != DynamicPluginStateMachineDefinitions.Triggers.None)
                            {
                                _StateMachine.Fire(trigger);
                            }
                        }
                        catch (Exception e)
                        {
                            _Log?.Error($"StateMachineMain - Exception while handling state machine trigger {trigger} {e}");
                            _Log?.Trace(e.ToString());
                        }

                    }
                    while (numInQueue > 0 && !_PluginStopped);
                }
            }
            catch (Exception e)
            {
                _Log?.Error($"StateMachineMain - Exception while running StateMachineMain main loop {e}");
                // Rethrown after logging, so the exception is unhandled on this thread.
                throw;
            }
        }
    }
}
