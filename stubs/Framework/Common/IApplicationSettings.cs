// Stand-in for the agent framework's application settings contract.
namespace Torritix.Client.Framework.Common
{
    public interface IApplicationSettings
    {
        /// <summary>
        /// The settings object of type <typeparamref name="T"/>, or default when there is none.
        /// </summary>
        T GetSettings<T>();
    }
}
