/*
 * Runs a named-pipe server on a background thread that handles one request per connection: it
 * reads a single UTF-8 line, passes it to the protocol and writes back one response line. Start
 * and Stop toggle a running flag under a lock, and the worker checks that flag around each
 * connection. Because WaitForConnection blocks, Stop connects a throwaway client to release it,
 * then waits up to one second for the thread to end. Errors in a request are logged, and the loop
 * carries on with a new pipe instance.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace Calmelia.Velbelix.AutoCAD.Bridge
{
    internal sealed class AutoCADBridgePipeServer : IDisposable
    {
        public const string DefaultPipeName = "velbelix-autocad-bridge";

        private readonly string pipeName;
        private readonly AutoCADBridgeProtocol protocol;
        private readonly object syncRoot = new object();
        private Thread worker;
        /// <summary>
        /// Guarded by syncRoot; the worker reads it through IsRunning so that a Stop from another
        /// thread is seen between connections.
        /// </summary>
        private bool running;

        public bool IsRunning
        {
            get
            {
                lock (syncRoot)
                {
                    return running;
                }
            }
        }

        public AutoCADBridgePipeServer(AutoCADBridgeProtocol protocol)
            : this(DefaultPipeName, protocol)
        {
        }

        public AutoCADBridgePipeServer(string pipeName, AutoCADBridgeProtocol protocol)
        {
            if (string.IsNullOrWhiteSpace(pipeName))
            {
                throw new ArgumentException("AutoCAD bridge pipe name is required.", "pipeName");
            }

            if (protocol == null)
            {
                throw new ArgumentNullException("protocol");
            }

            this.pipeName = pipeName;
            this.protocol = protocol;
        }

        public void Start()
        {
            lock (syncRoot)
            {
                // A second Start while running does nothing, so one instance has at most one
                // worker thread.
                if (running)
                {
                    return;
                }

                running = true;
                worker = new Thread(ServeLoop);
                worker.IsBackground = true;
                worker.Name = "eldenix AutoCAD Bridge pipe server";
                worker.Start();
                AutoCADBridgeDiagnostics.Write("pipe server thread started: " + pipeName);
            }
        }

        public void Stop()
        {
            Thread currentWorker;
            lock (syncRoot)
            {
                if (!running)
                {
                    return;
                }

                // The flag is cleared before unblocking so that the worker, once released by the
                // dummy connection, sees false and returns without calling the protocol.
                running = false;
                currentWorker = worker;
            }

            // Unblocking and joining happen after the lock is released, because the worker must
            // take the same lock in IsRunning to see the stop and exit.
            TryUnblockServer();
            if (currentWorker != null)
            {
                // The join gives up after 1000 ms, for example if a handler call is still running;
                // Stop then returns anyway, and a background thread does not keep the process
                // alive.
                currentWorker.Join(1000);
            }

            AutoCADBridgeDiagnostics.Write("pipe server stop requested: " + pipeName);
        }

        public void Dispose()
        {
            Stop();
        }

        private void ServeLoop()
        {
            while (IsRunning)
            {
                try
                {
                    // Each failure is only logged; the next iteration creates a fresh pipe, so one
                    // broken client does not end the loop.
                    ServeOneRequest();
                }
                catch (IOException)
                {
                    AutoCADBridgeDiagnostics.Write("pipe server IO exception");
                }
                catch (ObjectDisposedException)
                {
                    AutoCADBridgeDiagnostics.Write("pipe server disposed");
                }
                catch (Exception exception)
                {
                    AutoCADBridgeDiagnostics.WriteException("pipe server loop exception", exception);
                }
            }
        }

        private void ServeOneRequest()
        {
            // A fresh single-instance stream per request (net48 has no CurrentUserOnly option).
            using (NamedPipeServerStream serverStream = new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.None))
            {
                AutoCADBridgeDiagnostics.Write("pipe server waiting: " + pipeName);
                serverStream.WaitForConnection();
                AutoCADBridgeDiagnostics.Write("pipe server connected: " + pipeName);

                // A connection made after Stop, such as the one from TryUnblockServer, is dropped
                // without reading or replying.
                if (!IsRunning)
                {
                    return;
                }

                // UTF-8 without a BOM, so the response line is not prefixed with a byte-order
                // mark.
                UTF8Encoding encoding = new UTF8Encoding(false);
                StreamReader reader = new StreamReader(serverStream, encoding);
                StreamWriter writer = new StreamWriter(serverStream, encoding);
                // AutoFlush pushes the response out before the using block disposes the stream.
                writer.AutoFlush = true;
                // Only the first line is read. A client that closes without sending yields null,
                // which becomes empty text that the protocol rejects as invalid JSON.
                string requestJson = reader.ReadLine() ?? string.Empty;
                string responseJson = protocol.HandleRequest(requestJson);
                writer.WriteLine(responseJson);
                AutoCADBridgeDiagnostics.Write("pipe server response written");
            }
        }

        private void TryUnblockServer()
        {
            try
            {
                // Output-only client on the local machine. Connect waits at most 100 ms, and a
                // timeout or any other failure is swallowed below.
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    client.Connect(100);
                    using (StreamWriter writer = new StreamWriter(client, new UTF8Encoding(false)))
                    {
                        writer.AutoFlush = true;
                        // The worker sees running as false and returns before reading this empty
                        // line.
                        writer.WriteLine(string.Empty);
                    }
                }
            }
            catch
            {
                // The server may already have completed this connection.
            }
        }
    }
}
