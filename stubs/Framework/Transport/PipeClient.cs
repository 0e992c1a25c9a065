// Stand-in for the agent framework's named-pipe client transport: NamedPipeClientStream (on
// Unix a Unix domain socket). The security settings are not applied: server validation is
// Windows-only.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft;
using Torritix.RPC.Transport.Interfaces;

namespace Torritix.RPC.Transport
{
    public class PipeClient : IClientTransportStreamController
    {
        private readonly string _PipeName;
        private readonly TraceSource _TraceSource;

        public PipeClient(string pipeName, IPipeSecuritySettings pipeSecuritySettings, TraceSource traceSource)
        {
            Requires.NotNullOrEmpty(pipeName, nameof(pipeName));
            Requires.NotNull(pipeSecuritySettings, nameof(pipeSecuritySettings));
            Requires.NotNull(traceSource, nameof(traceSource));

            _PipeName = pipeName;
            _TraceSource = traceSource;
        }

        public string ServerIdentifier => _PipeName;

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// True while a server instance of the pipe exists. Checking does not connect, so it takes
        /// no connection from the server.
        /// </summary>
        public bool IsServerAvailable()
        {
            Verify.NotDisposed(this);
            if (OperatingSystem.IsWindows())
            {
                return Array.IndexOf(Directory.GetFiles(@"\\.\pipe\"), @"\\.\pipe\" + _PipeName) >= 0;
            }

            // .NET keeps a Unix pipe's socket file at this path while a server instance exists.
            string socketPath = Path.IsPathRooted(_PipeName)
                ? _PipeName
                : Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + _PipeName);
            return File.Exists(socketPath);
        }

        /// <exception cref="TimeoutException">No server accepted within <paramref name="timeout"/> ms.</exception>
        public async Task<ConnectionInfo> ConnectAsync(CancellationToken cancellationToken, int timeout)
        {
            Verify.NotDisposed(this);
            var client = new NamedPipeClientStream(".", _PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await client.ConnectAsync(timeout, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                client.Dispose();
                _TraceSource.TraceEvent(TraceEventType.Information, 0,
                    $"Connecting to pipe '{_PipeName}' failed: {e.GetType().Name}: {e.Message}");
                throw;
            }

            _TraceSource.TraceEvent(TraceEventType.Information, 0, $"Connected to pipe '{_PipeName}'.");
            return new ConnectionInfo(new TransportStream(client), new TransportContext(_PipeName));
        }

        /// <summary>
        /// Connections already made belong to their receivers and stay open.
        /// </summary>
        public void Dispose()
        {
            IsDisposed = true;
        }
    }
}
