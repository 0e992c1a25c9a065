/*
 * Wraps one published plugin for one asking agent, holding the plugin's published info, the
 * asker's details, the caller context and the generator that created it. Callers can check
 * elevation, run a function under the caller's Windows identity, or put the caller context into
 * async-flowing storage. Disposing hands the instance back to the generator.
 */
using Torritix.Client.Framework.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Microsoft;
using System;
using System.Security.Principal;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    public class BasePublishingPluginProxy : IDisposableObservable
    {
        private readonly AgentDeets _AskingAgentInfo;
        private readonly ICallerContext _CallerContext;
        private readonly PublishingPluginProxyGenerator _Generator;

        public PublishedPluginInfo PublishedPluginInfo { get; }

        public BasePublishingPluginProxy(PublishedPluginInfo publishedPluginInfo, AgentDeets askingAgentInfo, ICallerContext callerContext, PublishingPluginProxyGenerator generator)
        {
            Requires.NotNull(publishedPluginInfo, nameof(publishedPluginInfo));
            Requires.NotNull(askingAgentInfo, nameof(askingAgentInfo));
            Requires.NotNull(callerContext, nameof(callerContext));
            Requires.NotNull(generator, nameof(generator));

            PublishedPluginInfo = publishedPluginInfo;
            _AskingAgentInfo = askingAgentInfo;
            _CallerContext = callerContext;
            _Generator = generator;
        }

        public void ThrowAccessDeniedException()
        {
            // Only an elevated publisher paired with an unelevated asker is rejected; every other
            // combination returns without effect.
            if (PublishedPluginInfo.PublishingAgentInformation.Elevated && !_AskingAgentInfo.Elevated)
            {
                throw new UnauthorizedAccessException("The invoker is not authorized to call this method!");
            }
        }

        public T InvokeImpersonatingWindowsIdentity<T>(Func<T> function)
        {
            ThrowIfWindowsIdentityIsNull();
            // RunImpersonated runs the function on the caller's access token and returns its
            // value; the check above makes a missing identity fail before any impersonation.
            return WindowsIdentity.RunImpersonated(_CallerContext.Identity.AccessToken, function);
        }

        private void ThrowIfWindowsIdentityIsNull()
        {
            Requires.NotNull(_CallerContext.Identity, nameof(_CallerContext.Identity));
        }

        public void SetCallingContext()
        {
            if (_CallerContext != null)
            {
                // Later code on the same async flow can read the caller context from the shared
                // accessor.
                AsyncDataAccessor<ICallerContext>.Instance.Set(_CallerContext);
            }
        }

        public bool IsDisposed { get; private set; }

        protected virtual void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    // Only an explicit Dispose notifies the generator, and IsDisposed makes any
                    // later call do nothing.
                    _Generator.DisposeInstance(this);
                }

                IsDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
