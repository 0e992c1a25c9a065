// Stand-in for the unified agent's settings file section.
using System;
using System.Collections.Generic;

namespace Torritix.UnifiedAgent.Common
{
    public class UnifiedAgentJsonSettings
    {
        public List<Guid> PublishingAllowList { get; set; }
    }
}
