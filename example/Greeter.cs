using System;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;

namespace Torritix.UnifiedAgent.RemotePlugin.Example
{
    /// <summary>
    /// The contract agent A publishes and agent B uses.
    /// </summary>
    public interface IGreeter
    {
        event EventHandler<string> Greeted;

        Task<string> GreetAsync(string name);
    }

    /// <summary>
    /// Agent A's plugin: answers a greeting and raises <see cref="Greeted"/> for it.
    /// </summary>
    [Plugin(Id, "Greeter", Version = "1.0")]
    [PublishedInterface(typeof(IGreeter))]
    public class GreeterPlugin : IFrameworkPlugin, IGreeter
    {
        public const string Id = "3b0e6a3e-9c57-4f3a-a8a4-2f5d8e7c1a01";

        public event EventHandler<string> Greeted;

        public void OnStartPlugin()
        {
        }

        public void OnStopPlugin()
        {
        }

        public Task<string> GreetAsync(string name)
        {
            Greeted?.Invoke(this, name);
            return Task.FromResult($"Hello, {name}!");
        }
    }
}
