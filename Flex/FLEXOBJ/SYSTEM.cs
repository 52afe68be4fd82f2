/*
 * Forms the root of the object model, with one WSClient shared by its WORKSPACES and SESSIONS
 * collections, which both receive this object at construction. The active session is found in
 * three steps: the active workspace is found first, its server is asked for the active session
 * name, and that name is looked up in the workspace's session list, which is refreshed when the
 * name is missing. System information is fetched from the first workspace that answers and is then
 * cached. The timeout starts at 30 seconds and cannot be set below 500 ms.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Flex.Hllapi;

namespace FLEXOBJ
{
    [ComVisible(true)]
    [Guid("7068AC34-DBB0-4e40-84A7-C2243355E2D8")]
    [ClassInterface(ClassInterfaceType.None)]
    public class SYSTEM : ISYSTEM
    {
        /// <summary>
        /// 30000 ms, which is 30 seconds; both constructors start TimeoutValue here.
        /// </summary>
        private const int DefaultTimeoutMsec = 30000;

        private readonly SESSIONS m_Sessions;
        internal WORKSPACES m_Workspaces;
        internal WSClient m_WSClient;
        private SystemInfo m_systemInfo;
        private int m_nTimeout;

        public SYSTEM()
        {
            m_WSClient = new WSClient();
            m_Workspaces = new WORKSPACES(this);
            m_Sessions = new SESSIONS(this);
            m_nTimeout = DefaultTimeoutMsec;
        }

        /// <summary>
        /// Works like the public constructor but reuses the given client, so its pipe connections
        /// are shared with whoever supplied it.
        /// </summary>
        internal SYSTEM(WSClient wsClient)
        {
            m_WSClient = wsClient;
            m_Workspaces = new WORKSPACES(this);
            m_Sessions = new SESSIONS(this);
            m_nTimeout = DefaultTimeoutMsec;
        }

        public string Name => "ZalleZa";
        public WORKSPACE ActiveWorkspace => m_Workspaces.ActiveWorkspace;

        public SESSION ActiveSession
        {
            get
            {
                // Returns null when there is no active workspace, or when the server's active name
                // matches no session even after a refresh.
                var workspace = m_Workspaces.ActiveWorkspace;
                SESSION retval = null;
                if (workspace != null)
                {
                    var sessName = m_WSClient.GetActiveSessionName(workspace.WorkspaceID);
                    // The list is built on first use, because m_lsWorkspaceSessions stays null
                    // until a refresh has run.
                    if (workspace.m_lsWorkspaceSessions == null)
                        workspace.RefreshWorkspaceSessions();
                    retval = workspace.m_lsWorkspaceSessions.FirstOrDefault(x => x.SessionName == sessName);
                    if (retval == null)
                    {
                        // A miss usually means the session was opened after the last refresh, so a
                        // single refresh and retry is made before giving up.
                        workspace.RefreshWorkspaceSessions();
                        retval = workspace.m_lsWorkspaceSessions.FirstOrDefault(x => x.SessionName == sessName);
                    }
                }

                return retval;
            }
        }

        public SYSTEM Application => this;
        public SYSTEM Parent => this;

        /// <summary>
        /// A successful result is cached for the life of this object; a null result is stored as
        /// null, so the next caller queries the servers again.
        /// </summary>
        private SystemInfo GetSystemInfo()
        {
            return m_systemInfo ?? (m_systemInfo = m_WSClient.GetSystemInfo());
        }

        public string DefaultFilePath
        {
            get => GetSystemInfo()?.DefaultFilePath;
        }

        public string FullName => GetSystemInfo()?.FullName;
        public string Version => GetSystemInfo()?.Version;
        public string Path => GetSystemInfo()?.Path;
        public SESSIONS Sessions => m_Sessions;

        public int TimeoutValue
        {
            get => m_nTimeout;
            // Clamps low values, so setting 100 stores 500 while 1000 is stored unchanged.
            set => m_nTimeout = Math.Max(value, 500);
        }

        public void Quit()
        {
            // Sends Quit to every workspace whose flag is set. The cached workspace and session
            // objects are left as they are.
            m_WSClient.QuitAll();
        }

        public WORKSPACES Workspaces => m_Workspaces;
    }
}
