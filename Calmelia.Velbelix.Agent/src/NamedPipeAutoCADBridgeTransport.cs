/*
 * Sends one JSON request over a local named pipe and reads back one reply line. Each Send opens a
 * fresh client connection, writes the request as a single UTF-8 line and reads a single line back.
 * The pipe is closed when the using block ends, and the pipe name is fixed at construction.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class NamedPipeAutoCADBridgeTransport : IAutoCADBridgeTransport
    {
        public const string DefaultPipeName = "velbelix-autocad-bridge";

        private readonly string pipeName;

        public NamedPipeAutoCADBridgeTransport()
            : this(DefaultPipeName)
        {
        }

        public NamedPipeAutoCADBridgeTransport(string pipeName)
        {
            if (string.IsNullOrWhiteSpace(pipeName))
            {
                throw new System.ArgumentException("AutoCAD bridge pipe name is required.", "pipeName");
            }

            this.pipeName = pipeName;
        }

        public string Send(string requestJson, int timeoutMilliseconds)
        {
            // Non-positive timeouts become 3000 ms; for example, 0 and -1 both give 3000, while
            // 500 stays 500.
            var timeout = timeoutMilliseconds > 0 ? timeoutMilliseconds : 3000;
            using (var client = new System.IO.Pipes.NamedPipeClientStream(
                ".",
                pipeName,
                System.IO.Pipes.PipeDirection.InOut,
                System.IO.Pipes.PipeOptions.None))
            {
                client.Connect(timeout);
                ApplyTimeoutsIfSupported(client, timeout);

                // Passing false turns off the byte-order mark, so the request line begins with the
                // JSON itself.
                var encoding = new System.Text.UTF8Encoding(false);
                var writer = new System.IO.StreamWriter(client, encoding);
                var reader = new System.IO.StreamReader(client, encoding);
                writer.AutoFlush = true;
                writer.WriteLine(requestJson ?? string.Empty);
                // If the pipe closes without a reply, ReadLine yields null, which is returned as
                // an empty string.
                return reader.ReadLine() ?? string.Empty;
            }
        }

        private static void ApplyTimeoutsIfSupported(System.IO.Stream stream, int timeout)
        {
            // Streams that can't time out are left alone, and the catches below keep a refused
            // setting from failing the request.
            if (stream == null || !stream.CanTimeout)
            {
                return;
            }

            try
            {
                stream.ReadTimeout = timeout;
                stream.WriteTimeout = timeout;
            }
            catch (System.InvalidOperationException)
            {
            }
            catch (System.NotSupportedException)
            {
            }
        }
    }
}
