// Stand-in for the agent framework's application settings: a set of settings objects found by type.
using System.Collections.Generic;
using System.Linq;
using Torritix.Client.Framework.Common;

namespace Torritix.Client.Framework.Host
{
    public class ApplicationSettings : IApplicationSettings
    {
        private readonly List<object> _Settings;

        public ApplicationSettings(params object[] settings)
        {
            _Settings = settings.Where(s => s != null).ToList();
        }

        public T GetSettings<T>()
        {
            return _Settings.OfType<T>().FirstOrDefault();
        }
    }
}
