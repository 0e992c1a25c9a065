/*
 * Declares two nested enums, one naming triggers and one naming states, for a dynamic plugin
 * lifecycle around peer connection, proxy wire-up and remote plugin publication; no transitions
 * are defined here.
 */
namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    internal static class DynamicPluginStateMachineDefinitions
    {
        public enum Triggers
        {
            /// <summary>
            /// None is listed first, so it is the default value of a Triggers variable.
            /// </summary>
            None,
            Initialize,
            ReadyForPluginToIpcSetup,
            PeerConnected,
            PeerDisconnected,
            Running,
            MissingIPluginManagement,
            Restart,
            RemotePluginNotAvailable,
            DynamicProxyWireUpFailure,
            RemotePluginPublished,
            ReconnectToPeer
        }

        public enum DynamicPluginStates
        {
            Start,
            Initialize,
            ConnectToPeer,
            WireDynamicProxyToPlugin,
            WaitingForRemotePlugins,
            Running,
            PeerConnectionLost,
            MissingIRemotePluginManager
        }
    }
}
