/*
 * Represents one workspace, addressed by its service ID, and keeps a cached list of SESSION
 * objects. RefreshWorkspaceSessions reconciles that list with the session records from the server
 * and keeps the system-wide SESSIONS collection in step through InternalAdd and InternalRemove.
 * Most public members refresh the list first and then search it, either by 1-based index, by full
 * path or name, or by SessionName. Open, Close, Quit and Connect send a request through m_WSClient
 * and update both lists so that they keep matching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Flex.Hllapi;

namespace FLEXOBJ
{
    [ComVisible(true)]
    [Guid("7068AC34-DBB0-4e40-84A7-F2243355E2DB")]
    [ClassInterface(ClassInterfaceType.None)]
    public class WORKSPACE : ObjectBase, IWORKSPACE
    {
        /// <summary>
        /// Stays null until the first refresh; SYSTEM.ActiveSession reads and refreshes this list
        /// directly.
        /// </summary>
        protected internal List<SESSION> m_lsWorkspaceSessions;
        protected internal byte m_nServiceID;
        private readonly bool m_bIsReflectionIBM;

        public WORKSPACE(SYSTEM sys, byte serviceID) : base(sys, null)
        {
            m_nServiceID = serviceID;
            // A workspace is its own m_Workspace.
            m_Workspace = this;
        }

        /// <summary>
        /// Differs from the other constructor only by recording m_bIsReflectionIBM and by assigning
        /// m_System explicitly.
        /// </summary>
        public WORKSPACE(bool isReflectionIBM, SYSTEM system, byte serviceID) : base(system, null)
        {
            m_bIsReflectionIBM = isReflectionIBM;
            m_nServiceID = serviceID;
            m_System = system;
            m_Workspace = this;
        }

        /// <summary>
        /// Returns null because a workspace has no session of its own.
        /// </summary>
        internal override string SessionName => null;

        /// <summary>
        /// Refreshes the list first, so the result reflects the server. Only short and int keys are
        /// treated as 1-based indexes, so Item(1) gives the first session while Item(0) or an
        /// out-of-range index gives null. A string containing a backslash is treated as a full path
        /// and gets ".aha" added, so "C:\s\host" is matched as "C:\s\host.aha". Other strings lose
        /// a trailing ".aha" and are compared with Name. Comparisons ignore case under the current
        /// culture, and any other key type gives null.
        /// </summary>
        public SESSION Item(object indexOrKey)
        {
            RefreshWorkspaceSessions();

            SESSION retval = null;
            var t = indexOrKey.GetType();
            if (t == typeof(short) || t == typeof(int))
            {
                var index = -1;
                if (t == typeof(short))
                {
                    index = (short)indexOrKey;
                }
                else if (t == typeof(int))
                {
                    index = (int)indexOrKey;
                }

                if (index > 0 && index <= m_lsWorkspaceSessions.Count)
                {
                    retval = m_lsWorkspaceSessions[index - 1];
                }
            }
            else if (t == typeof(string))
            {
                var filename = (string)indexOrKey;

                if (filename.Contains("\\"))
                {
                    if (!filename.EndsWith(".aha"))
                        filename += ".aha";
                    retval = m_lsWorkspaceSessions
                        .Find(s => filename.Equals(s.FullName, StringComparison.CurrentCultureIgnoreCase));
                }
                else
                {
                    if (filename.EndsWith(".aha"))
                        filename = filename.Substring(0, filename.Length - 4);
                    retval = m_lsWorkspaceSessions
                        .Find(s => filename.Equals(s.Name, StringComparison.CurrentCultureIgnoreCase));
                }
            }

            return retval;
        }

        public SYSTEM Application => m_System;
        public SYSTEM Parent => m_System;
        public int Count => RefreshWorkspaceSessions().Count;

        public void Quit()
        {
            RefreshWorkspaceSessions();

            // Each session is removed from the system collection before the local list is cleared,
            // so SESSIONS keeps no entries for this workspace.
            foreach (var session in m_lsWorkspaceSessions)
            {
                m_System.Sessions.InternalRemove(session);
            }

            m_lsWorkspaceSessions.Clear();
            m_WSClient.Quit(WorkspaceID);
        }

        public SESSION JumpNext()
        {
            // Count refreshes the list, so m_lsWorkspaceSessions is current for the code below.
            var count = Count;
            if (count < 1)
                return null;
            // With exactly one session, the workspace is activated and that session is returned
            // without asking the server which session comes next.
            if (count == 1)
            {
                FlexWorkspaces.ActivateWorkspace(m_nServiceID);
                return m_lsWorkspaceSessions[0];
            }

            FlexWorkspaces.ActivateWorkspace(m_nServiceID);
            var sessName = m_WSClient.JumpNext(m_nServiceID);
            // Returns null if the name the server reports is not in the refreshed list.
            return m_lsWorkspaceSessions.Find(sess => sess.SessionName == sessName);
        }

        public SESSION Open(string filename)
        {
            var session = Item(filename);
            if (session == null)
            {
                // A bare name is joined directly to DefaultFilePath with no separator added, so
                // DefaultFilePath must end with one. For example, "host" becomes DefaultFilePath +
                // "host.aha".
                if (!filename.Contains("\\"))
                    filename = m_System.DefaultFilePath + filename;
                if (!filename.EndsWith(".aha"))
                    filename = filename + ".aha";
                var sessInfo = m_WSClient.Open(m_nServiceID, filename);

                if (sessInfo != null)
                    session = RefreshWorkspaceSessions().Find(x => x.SessionName == sessInfo.SessionName);
            }

            session?.Activate();

            return session;
        }

        public void Close(SESSION session)
        {
            RefreshWorkspaceSessions();

            // The match is made by SessionName rather than by reference, so a SESSION object from
            // an older list still closes the right session.
            var sessionToClose = m_lsWorkspaceSessions.Find(x => x.SessionName == session.SessionName);

            // The server is told to close the session only if the session was found in the list
            // and removed from it locally.
            if ((sessionToClose != null) && (m_lsWorkspaceSessions.Remove(sessionToClose)))
            {
                m_System.Sessions.InternalRemove(sessionToClose);

                m_WSClient.QueryWorkspace(m_nServiceID, MsgType.Set, QIdWorkspace.Close, sessionToClose.SessionName);
            }
        }

        /// <summary>
        /// Gives an empty string when FullName is empty.
        /// </summary>
        public string Name => Path.GetFileNameWithoutExtension(FullName);

        /// <summary>
        /// Queries the server on each access. GetWorkspaceInfo returns an empty info object when
        /// there is no reply, so a missing file name becomes an empty string.
        /// </summary>
        public string FullName => m_WSClient.GetWorkspaceInfo(WorkspaceID)?.WorkspaceFileName ?? string.Empty;

        public string Title => m_WSClient.GetWorkspaceInfo(WorkspaceID)?.Title ?? string.Empty;

        /// <summary>
        /// Compares the ID of the globally active workspace with this workspace's service ID.
        /// </summary>
        public bool IsActive => FlexWorkspaces.GetActiveWorkspaceID() == m_nServiceID;

        public void Activate()
        {
            FlexWorkspaces.ActivateWorkspace(m_nServiceID);
        }

        public bool Visible
        {
            get => QueryGetBool(QIdWorkspace.Visible);
            set => QuerySetBool(QIdWorkspace.Visible, value);
        }

        public WindowState WindowState
        {
            get => (WindowState)QueryGetInt(QIdWorkspace.WindowState);
            set => QuerySet(QIdWorkspace.WindowState, value);
        }

        internal override byte WorkspaceID => m_nServiceID;

        internal List<SESSION> RefreshWorkspaceSessions()
        {
            var workspaceSessions = m_WSClient.FindAllSessions(WorkspaceID);
            // Walks the list backwards so that RemoveAt does not shift entries that have not been
            // visited yet. Each surviving session's server record is removed from
            // workspaceSessions, so only sessions new to the server remain afterwards. For
            // example, a cached list [A, B] compared with server records [B, C] drops A, updates B
            // and then adds C, which gives [B, C].
            if (m_lsWorkspaceSessions != null && m_lsWorkspaceSessions.Count > 0)
            {
                for (var i = m_lsWorkspaceSessions.Count - 1; i >= 0; i--)
                {
                    var session = m_lsWorkspaceSessions[i];
                    var sess = workspaceSessions.FirstOrDefault(x => x.SessionName == session.SessionName);
                    if (sess == null)
                    {
                        m_System.Sessions.InternalRemove(session);
                        m_lsWorkspaceSessions.RemoveAt(i);
                    }
                    else
                    {
                        // A surviving session keeps its SESSION object but gets fresh info,
                        // stamped with this workspace's ID.
                        session.SessionInfo = new SessionInfo(sess);
                        session.SessionInfo.Wsid = WorkspaceID;
                        workspaceSessions.Remove(sess);
                    }
                }
            }
            else
                m_lsWorkspaceSessions = new List<SESSION>();

            foreach (var work in workspaceSessions)
            {
                var session = new SESSION(m_System, this, work);
                m_lsWorkspaceSessions.Add(session);
                m_System.Sessions.InternalAdd(session);
            }

            return m_lsWorkspaceSessions;
        }

        /// <summary>
        /// A session created here is added to this workspace list and to the system session
        /// collection.
        /// </summary>
        internal SESSION Connect(string connectionSettings)
        {
            // Refreshing first lets a session that already exists under the returned name be
            // reused rather than added a second time.
            RefreshWorkspaceSessions();

            var sessInfo = m_WSClient.Connect(m_nServiceID, connectionSettings);
            if (sessInfo == null)
                return null;

            var session = m_lsWorkspaceSessions.Find(item => item.SessionName == sessInfo.SessionName);
            if (session == null)
            {
                session = new SESSION(m_System, this, sessInfo);
                m_lsWorkspaceSessions.Add(session);
                m_System.Sessions.InternalAdd(session);
            }

            return session;
        }
    }
}
