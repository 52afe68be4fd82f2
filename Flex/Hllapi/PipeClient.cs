using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Threading;

namespace Flex.Hllapi {
    // Wraps a NamedPipeClientStream, that knows how to communicate with a corresponding PipeServer (Thread).
    internal class PipeClient {
        public PipeClient(string serverName) {
            ServerName = serverName;
            ClientPipeStream = null;
            HLLAPIShortName = (char)0;
            RequestType = FlexService.None;
            WsId = 0;
        }

        // This class is responsible entirely for the Pipe "client implementation".

        // Client needs to know server can serve. by name, stream type and wsid(implicitly by cShortName)
        public string ServerName { get; }   // by PipeClientManager

        // Client needs to know if pipe is "connected" and to Close it.
        public NamedPipeClientStream ClientPipeStream { get; private set; }   // by PipeClientManager
        public FlexService RequestType { get; set; }   // by PipeClientManager
        public char HLLAPIShortName { get; set; }  // by PipeClientManager
        public int WsId { get; set; }   // by PipeClientManager

        public bool IsConnected => ClientPipeStream != null && ClientPipeStream.IsConnected;

        /// <summary>
        /// Reports failure as false instead of throwing; callers still test
        /// ClientPipeStream.IsConnected.
        /// </summary>
        public async Task<bool> StartClientPipeAsync() {
            try {
                await RunClientPipeAsync().ConfigureAwait(false);
                return true;
            }
            catch (Exception) { }
            return false;
        }

        public async Task<bool> DisconnectClientPipeAsync() {
            try {
                await DisconnectHelperAsync().ConfigureAwait(false);
                return true;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Any previous stream is closed first so one client never holds two open handles.
        /// </summary>
        private async Task RunClientPipeAsync() {
            if (ClientPipeStream != null)
                ClientPipeStream.Close();
            ClientPipeStream = new NamedPipeClientStream(".", ServerName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Connect blocks for up to one second and throws on timeout.
            ClientPipeStream.Connect(1000);

            const string HELLO = "HELLO";
            var sr = new StreamReader(ClientPipeStream);
            string s = await sr.ReadLineAsync().ConfigureAwait(false);
            // The server must greet with a line starting with HELLO; anything else, or end of
            // stream, counts as a failed connection.
            if (s == null || !s.StartsWith(HELLO))
                throw new InvalidDataException("RunClientPipeAsync: " + ServerName + ", read: \"" + (s ?? "<null>") + "\"");
        }

        public void ClosePipeStream() {
            try {
                ClientPipeStream.Close();
            }
            catch {
            }
            ClientPipeStream = null;
        }

        /// <summary>
        /// Sends BYE, waits for one reply line, then always closes the stream even if the exchange
        /// fails.
        /// </summary>
        private async Task DisconnectHelperAsync() {
            if (ClientPipeStream == null)
                return;
            HLLAPIShortName = (char)0;  // reset all pipe info.
            WsId = 0;
            try {
                var sw = new StreamWriter(ClientPipeStream) { AutoFlush = true };
                var sr = new StreamReader(ClientPipeStream);
                // Send an "end-of-session"-message to the server
                await sw.WriteLineAsync("BYE").ConfigureAwait(false);
                // Wait for the client to read the message.
                ClientPipeStream.WaitForPipeDrain();
                // Without the five-second limit a server that never answers BYE would leave this
                // awaiting forever.
                using (var tsTimeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(5000))) {   // Time-out in case this SessionFactory called back kills calling thread.
                    await sr.ReadLineAsync().WithCancellation(tsTimeout.Token).ConfigureAwait(false);
                }
                sw.Close();
                sr.Close();
            }
            catch {
            }
            // Close the pipe
            ClosePipeStream();
        }
    }
}
