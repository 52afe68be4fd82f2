/*
 * Sends requests to per-workstation named-pipe services and keeps a list of PipeClient entries
 * keyed by service type, short name and workstation id. A query looks up the workstation id in
 * shared memory when needed and builds the pipe name from the current user name and that id. It
 * then connects, writes one Base64 request line, reads one reply line and runs the disconnect
 * handshake. QueryAllPipeServices repeats this for every workstation flagged in shared memory and
 * merges the replies. AddPipeClient first asks a service for a pipe name, then records a new
 * PipeClient under it, replacing any entry with the same key.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using static Flex.Hal.MMF.FSS;


namespace Flex.Hllapi {
    internal class PipeClientManager {
        private static string m_sUsername;

        /// <summary>
        /// Cached after the first call: an account name in DOMAIN\name form is cut to the part
        /// after the backslash and upper-cased, giving NAME.
        /// </summary>
        private static string GetUsername() {
            if (m_sUsername == null)
                m_sUsername = WindowsIdentity.GetCurrent().Name.Split('\\')[1].ToUpper();
            return m_sUsername;
        }

        public async Task<string> QueryPipeServiceAsync(FlexService nType, char cShortName, int nWsId) {
            return await QueryPipeServerHelper(nType, cShortName, nWsId).ConfigureAwait(false);
        }

        public async Task<string> InvokePipeFuncAsync(FunctionCode func, char cShortName, params object[] aObjs) {
            return await QueryPipeServerHelper(func, cShortName, 0, aObjs).ConfigureAwait(false);
        }

        /// <summary>
        /// With nWsId 0, the workstation id comes from the short-name record in shared memory and
        /// the short name goes into the request; a known id sends only the type and the arguments.
        /// Returns "e1" when no record matches, and an empty string when the pipe doesn't connect.
        /// </summary>
        private async Task<string> QueryPipeServerHelper(object oType, char cShortName, int nWsId, params object[] aObjs) {
            string sQuery;
            if (nWsId == 0) {
                nWsId = GetServiceName(cShortName);
                if (nWsId == 0)
                    return "e1"; // RC_Not_Found
                sQuery = ObjectSerializer.ToStr(oType, cShortName, aObjs);
            }
            else
                sQuery = ObjectSerializer.ToStr(oType, aObjs);

            // For example, user NAME and workstation 3 give the pipe Flex-HLLAPI-Service_NAME3.
            var pipe = new PipeClient(@"Flex-HLLAPI-Service_" + GetUsername() + nWsId);
            // The Boolean result is ignored; the IsConnected check below decides whether a request
            // is sent.
            await pipe.StartClientPipeAsync().ConfigureAwait(false);
            string sReply = string.Empty;
            if (pipe.ClientPipeStream.IsConnected) {
                var stream = pipe.ClientPipeStream;
                var sw = new System.IO.StreamWriter(stream) { AutoFlush = true };
                await sw.WriteLineAsync(sQuery).ConfigureAwait(false);
                // Wait for the client to read the message.
                stream.WaitForPipeDrain();
                var sr = new System.IO.StreamReader(stream);
                // A closed pipe gives null here, which is returned as it is.
                sReply = await sr.ReadLineAsync().ConfigureAwait(false);
                await pipe.DisconnectClientPipeAsync().ConfigureAwait(false);
            }
            else
                pipe.ClosePipeStream();
            return sReply;
        }

        /// <summary>
        /// Index i of the shared table is workstation i, and a byte of 1 marks a service to query.
        /// The first two characters of each reply are dropped and the rest is appended after "0=",
        /// so replies "0=ab" and "0=cd" give "0=abcd".
        /// </summary>
        internal async Task<string> QueryAllPipeServices(FunctionCode fcode, params object[] aObjs) {
            string sQueryResponse = "0=";
            byte[] aWsIds = MMFClient.GetWsIds();
            for (int nWsId = 0; nWsId < aWsIds.Length; ++nWsId) {
                if (aWsIds[nWsId] == 1) {
                    var pipe = new PipeClient(@"Flex-HLLAPI-Service_" + GetUsername() + nWsId);
                    await pipe.StartClientPipeAsync().ConfigureAwait(false);
                    if (pipe.ClientPipeStream.IsConnected) {
                        var stream = pipe.ClientPipeStream;
                        var sw = new System.IO.StreamWriter(stream) { AutoFlush = true };
                        var sr = new System.IO.StreamReader(stream);
                        string sQuery = ObjectSerializer.ToStr(fcode, aObjs);
                        await sw.WriteLineAsync(sQuery).ConfigureAwait(false);
                        // Wait for the client to read the message.
                        stream.WaitForPipeDrain();
                        var sResponse = await sr.ReadLineAsync().ConfigureAwait(false) ?? "";
                        if (sResponse.Length >= 2)
                            sQueryResponse += sResponse.Substring(2);
                    }
                    await pipe.DisconnectClientPipeAsync().ConfigureAwait(false);
                    // Blocks the calling thread for 250 ms between services.
                    Thread.Sleep(250);
                }
            }
            return sQueryResponse;
        }

            /// <summary>
            /// Registered clients; AddPipeClient replaces any earlier entry with the same type,
            /// short name and workstation id.
            /// </summary>
            private readonly List<PipeClient> m_lsPipes = new List<PipeClient>();

        /// <summary>
        /// Returns 0, which callers treat as not found, unless the record read back carries this
        /// character and is marked used.
        /// </summary>
        private byte GetServiceName(char cShortName) {
            ShortName shName = MMFClient.GetShortnameInfo(cShortName);
            if (shName.shortName == cShortName && shName.used == 1)
                return shName.wsid;
            return 0;
        }

        /// <summary>
        /// Walks backwards so RemoveAt doesn't shift entries not yet visited. The disconnect
        /// handshakes run in the background and aren't awaited, so the list is emptied before they
        /// finish.
        /// </summary>
        public void CloseAll() {
            for (int i = m_lsPipes.Count - 1; i >= 0; --i) {
                var pipe = m_lsPipes[i];
                if (pipe.IsConnected) {
                    // Task.Run side-steps deadlocks with cancellation and sync calls.
                    Task.Run(async () => await pipe.DisconnectClientPipeAsync().ConfigureAwait(false));
                }
                m_lsPipes.RemoveAt(i);
            }
        }

        // Caller must handle NULL

        public PipeClient GetExisting(FlexService nType, char cShortName, int nWsId = 0) => m_lsPipes.FindLast(x => (x.RequestType == nType) && (x.HLLAPIShortName == cShortName) && (x.WsId == nWsId));

        /// <summary>
        /// A short name of (char)0 selects entries that were added by workstation id alone.
        /// </summary>
        public PipeClient GetExisting(FlexService nType, int nWsId) => GetExisting(nType, (char)0, nWsId);

        public async Task<PipeClient> AddPipeClient(FlexService nType, int nWsId) => await AddPipeClient(nType, (char)0, nWsId).ConfigureAwait(false);

        public async Task<PipeClient> AddPipeClient(FlexService nType, char cShortName, int nWsId = 0) {
            PipeClient pipe = null;
            // The service's reply is taken as the name of the pipe to record, and .Result blocks
            // here until the query finishes.
            string sPipeName = Task.Run(async () => await QueryPipeServiceAsync(nType, cShortName, nWsId).ConfigureAwait(false)).Result;
            // An empty or "Error" reply registers nothing, and the method returns null.
            if (!string.IsNullOrEmpty(sPipeName) && sPipeName != "Error") {
                pipe = GetExisting(nType, cShortName, nWsId);
                if (pipe != null) {
                    await pipe.DisconnectClientPipeAsync().ConfigureAwait(false);
                    m_lsPipes.Remove(pipe);
                }
                pipe = new PipeClient(sPipeName);
                pipe.HLLAPIShortName = cShortName;
                pipe.RequestType = nType;
                pipe.WsId = nWsId;
                m_lsPipes.Add(pipe);
            }
            return pipe;
        }

        /// <summary>
        /// Only drops the entry from the list; the pipe itself isn't closed here.
        /// </summary>
        public void RemovePipeClient(PipeClient client) => m_lsPipes.Remove(client);
    }
}
