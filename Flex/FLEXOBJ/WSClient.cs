/*
 * Sends text requests to the FLEX_OBJ pipe server of each workspace and reads exactly one reply
 * line for each request. QueryServer serializes the query ID, the message type, an optional
 * session name and the arguments through ObjectSerializer, then blocks on SendQueryAsync. The
 * typed helpers wrap QueryWorkspace and deserialize the reply, mapping an empty reply to null, an
 * empty list or an empty info object. Workspaces are enumerated from the MMFClient flags array,
 * where an index whose value is 1 is an open workspace ID.
 */
using Flex.Hllapi;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace FLEXOBJ
{
    class WSClient
    {
        PipeClientManager m_pipeClientManager;
        /// <summary>
        /// With a count of 1, only one request and reply exchange runs at a time, for all
        /// workspaces, so one caller cannot read another caller's reply line.
        /// </summary>
        private SemaphoreSlim m_mutex = new SemaphoreSlim(1, 1);

        public WSClient()
        {
            m_pipeClientManager = new PipeClientManager();
        }

        public WSClient(PipeClientManager pipeman)
        {
            m_pipeClientManager = pipeman;
        }

        /// <summary>
        /// Reuses the cached client for this workspace; otherwise it adds a new client and starts
        /// it. The async calls are run through Task.Run and waited on with Result so that
        /// synchronous callers can use them.
        /// </summary>
        PipeClient GetObjClient(int nWsId)
        {
            var pipeClient = m_pipeClientManager.GetExisting(FlexService.FLEX_OBJ, nWsId);
            if (pipeClient == null)
            {
                //map to flexobj pipe server
                pipeClient = Task.Run(async () =>
                    await m_pipeClientManager.AddPipeClient(FlexService.FLEX_OBJ, nWsId).ConfigureAwait(false)).Result;

                if (pipeClient != null && (!pipeClient.IsConnected))
                {
                    //start client
                    var blRet = Task.Run(async () => await pipeClient.StartClientPipeAsync().ConfigureAwait(false))
                        .Result;
                    if (blRet == false)
                    {
                        // Dropped from the cache, so the next call adds and starts a fresh client.
                        m_pipeClientManager.RemovePipeClient(pipeClient);
                        pipeClient = null;
                    }
                }
            }

            return pipeClient;
        }


        /// <summary>
        /// Send a query line to the objects server.
        /// </summary>
        /// <param name="sLine">flexobj message.</param>
        /// <returns>result of flexObj process</returns>
        public async Task<string> SendQueryAsync(int nWsId, string sLine)
        {
            PipeClient pipeClient = null;

            var bRetried = false;

            // Makes at most two attempts. After the first IOException, the pipe client is removed
            // from the manager so that GetObjClient builds a new one on the retry. A second
            // IOException, or any other exception, ends the loop and returns null.
            while (true)
            {
                StreamWriter writer = null;
                try
                {
                    await m_mutex.WaitAsync().ConfigureAwait(false);

                    pipeClient = GetObjClient(nWsId);

                    // AutoFlush sends the line immediately, so WaitForPipeDrain then waits until
                    // the server has read it.
                    writer = new StreamWriter(pipeClient.ClientPipeStream) { AutoFlush = true };
                    await writer.WriteLineAsync(sLine).ConfigureAwait(false);
                    pipeClient.ClientPipeStream.WaitForPipeDrain();

                    var _reader = new StreamReader(pipeClient.ClientPipeStream);
                    var retval = await _reader.ReadLineAsync().ConfigureAwait(false);
                    // A null from ReadLineAsync, meaning end of stream, becomes an empty string,
                    // so null is returned only when the loop fails.
                    return retval ?? "";
                }
                catch (IOException)
                {
                    if (!bRetried)
                    {
                        bRetried = true;
                        m_pipeClientManager.RemovePipeClient(pipeClient);
                        continue;
                    }
                    break;
                }
                catch (Exception)
                {
                    break; //other system error
                }
                finally
                {
                    // Runs on every iteration, including the retry path, so the next pass can
                    // acquire the semaphore again.
                    m_mutex.Release();
                }
            }

            return null;
        }

        public string QueryServer(int nWsId, string sSessName, MsgType nQueryType, int nQueryID, params object[] aObjs)
        {
            string sLine;
            // Session-level queries include the session name in the line; workspace-level queries
            // pass null and leave it out.
            if (sSessName != null)
                sLine = ObjectSerializer.ToStr(nQueryID, nQueryType, sSessName, aObjs);
            else
                sLine = ObjectSerializer.ToStr(nQueryID, nQueryType, aObjs);

            // Waits on a thread-pool task so that the synchronous Result does not wait on the
            // caller's own context.
            return Task.Run(async () => await SendQueryAsync(nWsId, sLine).ConfigureAwait(false)).Result;
        }


        internal SystemInfo GetSystemInfo()
        {
            var wsIds = MMFClient.GetWsIds();
            // Returns the info from the first flagged workspace that replies; null if none does.
            for (var nW = 0; nW < wsIds.Length; nW++)
            {
                if (wsIds[nW] == 1)
                {
                    var systemInfo = GetSystemInfo(nW);
                    if (systemInfo != null)
                    {
                        return systemInfo;
                    }
                }
            }

            return null;
        }

        internal void QuitAll()
        {
            // Sends Quit to every workspace whose flag is 1.
            var wsIds = MMFClient.GetWsIds();
            for (var nW = 0; nW < wsIds.Length; nW++)
            {
                if (wsIds[nW] == 1)
                {
                    Quit(nW);
                }
            }
        }

        internal string QueryWorkspace(int wsid, MsgType iQueryType, QIdWorkspace iQueryID, params object[] objs)
        {
            return QueryServer(wsid, null, iQueryType, (int)iQueryID, objs);
        }

        internal List<SessionInfo> FindAllSessions(int wsid)
        {
            List<SessionInfo> retvals = null;
            var resp = QueryWorkspace(wsid, MsgType.Get, QIdWorkspace.FindAllSessions);
            if (!string.IsNullOrEmpty(resp))
            {
                retvals = ObjectSerializer.StringToObject2<SessionInfo>(resp);
            }

            // Never returns null; an empty reply gives an empty list that callers can iterate.
            return retvals ?? new List<SessionInfo>();
        }

        internal SystemInfo GetSystemInfo(int wsid)
        {
            SystemInfo retval = null;
            var resp = QueryWorkspace(wsid, MsgType.Get, QIdWorkspace.GetSystemInfo);
            if (!string.IsNullOrEmpty(resp))
            {
                retval = ObjectSerializer.StringToObject<SystemInfo>(resp);
            }

            return retval;
        }

        internal void Quit(int wsid)
        {
            QueryWorkspace(wsid, MsgType.Set, QIdWorkspace.Quit);
        }

        internal string GetActiveSessionName(int wsid)
        {
            return QueryWorkspace(wsid, MsgType.Get, QIdWorkspace.GetActiveSessionName);
        }

        internal string JumpNext(int wsid)
        {
            return QueryWorkspace(wsid, MsgType.Get, QIdWorkspace.JumpNext);
        }

        internal SessionInfo Open(int wsid, string filename)
        {
            SessionInfo retval = null;
            // Sent as a Get with the path as the only argument; an empty reply returns null.
            var resp = QueryWorkspace(wsid, MsgType.Get, QIdWorkspace.Open, filename);
            if (!string.IsNullOrEmpty(resp))
            {
                retval = ObjectSerializer.StringToObject<SessionInfo>(resp);
            }

            return retval;
        }

        internal FlexOBJWorkspaceInfo GetWorkspaceInfo(int wsid)
        {
            FlexOBJWorkspaceInfo retval = null;
            var resp = QueryWorkspace(wsid, MsgType.Get, QIdWorkspace.GetWorkspaceInfo);
            if (!string.IsNullOrEmpty(resp))
            {
                retval = ObjectSerializer.StringToObject<FlexOBJWorkspaceInfo>(resp);
            }

            // Returns an empty info object rather than null, so callers can read its properties
            // directly.
            return retval ?? new FlexOBJWorkspaceInfo();
        }

        internal SessionInfo Connect(int wsid, string sessionSettings)
        {
            SessionInfo retval = null;
            // The settings string is passed through unchanged; an empty reply returns null.
            var resp = QueryWorkspace(wsid, MsgType.Get, QIdWorkspace.Connect, sessionSettings);
            if (!string.IsNullOrEmpty(resp))
            {
                retval = ObjectSerializer.StringToObject<SessionInfo>(resp);
            }

            return retval;
        }
    }
}
