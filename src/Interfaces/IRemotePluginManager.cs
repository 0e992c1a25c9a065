namespace Torritix.UnifiedAgent.RemotePlugin.Interfaces
{
    /// <summary>
    /// Marks the plugin that gives dynamic plugins access to remote plugins; they find it in the
    /// host by this type.
    /// </summary>
    public interface IRemotePluginManager
    {
    }
}
