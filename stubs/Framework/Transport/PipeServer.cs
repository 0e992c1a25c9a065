// Stand-in for the agent framework's named-pipe server transport: System.IO.Pipes server
// instances accepted in a loop (on Unix each pipe is a Unix domain socket). The security
// settings are not applied: pipe ACLs and caller validation are Windows-only.
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft;
using Torritix.RPC.Transport.Interfaces;

namespace Torritix.RPC.Transport
{
    public class PipeServer : IServerTransportStreamController
    {
        private readonly string _PipeName;
        private readonly TraceSource _TraceSource;
        private readonly int _MaxInstances;
        private readonly object _SyncLock = new object();
        private CancellationTokenSource _StopSource;
        private NamedPipeServerStream _Listener;
        private int _ConnectionCount;
        private bool _Disposed;

        /// <param name="maxInstances">Most server instances at once; -1 for no limit.</param>
        public PipeServer(string pipeName, IPipeSecuritySettings pipeSecuritySettings, TraceSource traceSource,
            int maxInstances)
        {
            Requires.NotNullOrEmpty(pipeName, nameof(pipeName));
            Requires.NotNull(pipeSecuritySettings, nameof(pipeSecuritySettings));
            Requires.NotNull(traceSource, nameof(traceSource));

            _PipeName = pipeName;
            _TraceSource = traceSource;
            _MaxInstances = maxInstances;
        }

        public event EventHandler<ConnectionInfo> NewConnectionEvent;

        /// <summary>
        /// The first server instance exists when Start returns, so clients can connect at once.
        /// </summary>
        public void Start()
        {
            lock (_SyncLock)
            {
                Verify.NotDisposed(!_Disposed, this);
                Verify.Operation(_StopSource == null, "The pipe server is already started.");

                _Listener = CreateListener();
                _StopSource = new CancellationTokenSource();
                _ = AcceptLoopAsync(_Listener, _StopSource.Token);
            }

            _TraceSource.TraceEvent(TraceEventType.Information, 0, $"Pipe server '{_PipeName}' started.");
        }

        /// <summary>
        /// Stops accepting. Connections already handed out stay open.
        /// </summary>
        public void Stop()
        {
            lock (_SyncLock)
            {
                if (_StopSource == null)
                {
                    return;
                }

                _StopSource.Cancel();
                _StopSource.Dispose();
                _StopSource = null;
                _Listener.Dispose();
                _Listener = null;
            }

            _TraceSource.TraceEvent(TraceEventType.Information, 0, $"Pipe server '{_PipeName}' stopped.");
        }

        public void Dispose()
        {
            Stop();
            _Disposed = true;
        }

        private NamedPipeServerStream CreateListener() =>
            new NamedPipeServerStream(_PipeName, PipeDirection.InOut, _MaxInstances, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);

        private async Task AcceptLoopAsync(NamedPipeServerStream listener, CancellationToken stopToken)
        {
            try
            {
                while (true)
                {
                    await listener.WaitForConnectionAsync(stopToken).ConfigureAwait(false);
                    NamedPipeServerStream connected = listener;
                    lock (_SyncLock)
                    {
                        if (stopToken.IsCancellationRequested)
                        {
                            connected.Dispose();
                            return;
                        }

                        // The next instance listens before the connection is handed out.
                        listener = _Listener = CreateListener();
                    }

                    RaiseNewConnection(connected, _PipeName + "#" + Interlocked.Increment(ref _ConnectionCount));
                }
            }
            catch (Exception) when (stopToken.IsCancellationRequested)
            {
                // Stop cancelled the wait and disposed the listener.
            }
            catch (Exception e)
            {
                _TraceSource.TraceEvent(TraceEventType.Error, 0, $"Pipe server '{_PipeName}' stopped accepting: {e}");
                lock (_SyncLock)
                {
                    if (!stopToken.IsCancellationRequested)
                    {
                        _Listener?.Dispose();
                        _Listener = null;
                    }
                }
            }
        }

        private void RaiseNewConnection(NamedPipeServerStream connected, string clientIdentifier)
        {
            _TraceSource.TraceEvent(TraceEventType.Information, 0,
                $"Pipe server '{_PipeName}' accepted connection {clientIdentifier}.");

            EventHandler<ConnectionInfo> handler = NewConnectionEvent;
            if (handler == null)
            {
                _TraceSource.TraceEvent(TraceEventType.Warning, 0,
                    $"Pipe server '{_PipeName}' has no connection handler; closing {clientIdentifier}.");
                connected.Dispose();
                return;
            }

            try
            {
                handler(this, new ConnectionInfo(new TransportStream(connected), new TransportContext(clientIdentifier)));
            }
            catch (Exception e)
            {
                // A handler that throws has not taken the connection.
                _TraceSource.TraceEvent(TraceEventType.Error, 0,
                    $"Pipe server '{_PipeName}' connection handler failed for {clientIdentifier}: {e}");
                connected.Dispose();
            }
        }
    }
}
