/*
 * Specializes the base dynamic plugin generator for the agent. It reports AgentDynamicPlugin as
 * the generated plugin's base type. Through the class-body builder, it describes a public
 * constructor that takes an IAgent and calls the AgentDynamicPlugin constructor. The generator's
 * settings come from the supplied agent: its plugin manager, registry product path and data
 * directory.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.UnifiedAgent.Common.Extensions;
using Torritix.UnifiedAgent.DynamicObjectGenerator;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using System;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    public sealed class DynamicAgentPluginGenerator : DynamicPluginGenerator
    {
        public DynamicAgentPluginGenerator(IAgent agent, IPluginManagement pluginManagement, AgentDeets agentDeets, ILog log, string saveAssemblyRegistryKey = "DebugAgentDynamicPlugin") :
            base(agent.ValidateAgent().PluginManager, pluginManagement, agentDeets, agent.RegPathAppProduct, agent.AgentDataDirectory, saveAssemblyRegistryKey, log)
        {
        }

        protected override Type GetPluginType()
        {
            return typeof (AgentDynamicPlugin);
        }

        protected override IClassBodyCreator SetupConstructor(IClassBodyCreator classBodyCreator, PublishedPluginInfo publishedPluginInfo)
        {
            // The chain first declares the generated constructor's single IAgent parameter. It
            // then emits the base constructor call, forwarding that parameter and passing
            // publishedPluginInfo.FileVersion as a value taken when the type is generated, not at
            // construction. Finally it emits the return.
            return classBodyCreator.CreateConstructor().PublicConstructor().HideBySignature()
                                        .AddParameter(typeof(IAgent), "agent")
                                    .Produce()
                                    .CallConstructor(typeof(AgentDynamicPlugin))
                                    .PublicMethod().InstanceMethod()
                                        .AddMethodParameterFromParameter(typeof(IAgent), "agent")
                                    .AddMethodParameterFromObject(publishedPluginInfo.FileVersion)
                                    .Produce()
                                    .ReturnFromMethod()
                                    .Produce();
        }
    }
}
