// Stand-in for the agent framework's async-flowing data slot (one per T).
using System.Threading;

namespace Torritix.Client.Framework.Common
{
    public class AsyncDataAccessor<T>
    {
        private readonly AsyncLocal<T> _Value = new AsyncLocal<T>();

        public static AsyncDataAccessor<T> Instance { get; } = new AsyncDataAccessor<T>();

        /// <summary>
        /// The value flows to the code this async flow calls next, not back to its caller.
        /// </summary>
        public void Set(T value)
        {
            _Value.Value = value;
        }

        public T Get()
        {
            return _Value.Value;
        }
    }
}
