// Stand-in for the agent framework's parameter annotation (documentation only; nothing checks it).
using System;

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public class NotNullOrWhiteSpaceAttribute : Attribute
    {
    }
}
