// Stand-in for the agent framework's plugin categories.
namespace Torritix.Client.Framework.Common.Annotations
{
    public enum Category
    {
        Other
    }
}
