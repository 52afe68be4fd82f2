/*
 * Wraps one emulator session as a COM object, and gathers sessions into a collection that scripts
 * can index and enumerate. A SESSION keeps the SessionInfo it was created with. It asks the server
 * about itself through ObjectBase's queries, addressed by its workspace's id and its session name.
 * SESSIONS only holds the list that InternalAdd and InternalRemove fill, so Count and Item show
 * what has been added and not yet removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace FLEXOBJ
{
    /// <summary>
    /// One emulator session of a workspace, known by its session name.
    /// </summary>
    [ComVisible(true)]
    [Guid("7068AC34-DBB0-4e40-84A7-B2243355E2D8")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class SESSION : ObjectBase
    {
        internal SESSION(SYSTEM system, WORKSPACE workspace, SessionInfo info) : base(system, workspace)
        {
            SessionInfo = info;
        }

        public SessionInfo SessionInfo { get; set; }
        public SYSTEM Application => m_System;
        public WORKSPACE Parent => m_Workspace;
        public string FullName => SessionInfo.FullName ?? string.Empty;
        public string Name => System.IO.Path.GetFileNameWithoutExtension(FullName);

        internal override string SessionName => SessionInfo.SessionName;
        internal override byte WorkspaceID => m_Workspace.WorkspaceID;

        public void Activate()
        {
            // The workspace is activated first; then the server is told which of its sessions to
            // bring forward, with the session name as both the address and the value.
            m_Workspace.Activate();
            QuerySet(QIdWorkspace.ActivateSession, SessionName);
        }
    }

    /// <summary>
    /// The sessions of all workspaces, as the workspaces found them.
    /// </summary>
    [ComVisible(true)]
    [Guid("7068AC34-DBB0-4e40-84A7-A2243355E2D8")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class SESSIONS : IEnumerable<SESSION>
    {
        private readonly SYSTEM m_System;
        private readonly List<SESSION> m_lsSessions = new List<SESSION>();

        internal SESSIONS(SYSTEM system)
        {
            m_System = system;
        }

        public SYSTEM Application => m_System;
        public SYSTEM Parent => m_System;
        public int Count => m_lsSessions.Count;

        /// <summary>
        /// A 1-based index or a session name; null when there is no such session.
        /// </summary>
        public SESSION Item(object indexOrKey)
        {
            // Only int and short count as indexes: index 1 gives the first session, while 0 or
            // Count+1 give null. Any other numeric type falls through to the name lookup, where
            // "as string" yields null and so no session matches.
            if (indexOrKey is int || indexOrKey is short)
            {
                int index = Convert.ToInt32(indexOrKey);
                return index > 0 && index <= m_lsSessions.Count ? m_lsSessions[index - 1] : null;
            }
            var name = indexOrKey as string;
            // Matches against Name, the file name of FullName without folder or extension,
            // ignoring case; the first match wins.
            return m_lsSessions.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.CurrentCultureIgnoreCase));
        }

        internal void InternalAdd(SESSION session) => m_lsSessions.Add(session);
        internal void InternalRemove(SESSION session) => m_lsSessions.Remove(session);

        public IEnumerator GetNewEnum() => m_lsSessions.GetEnumerator();
        public IEnumerator<SESSION> GetEnumerator() => m_lsSessions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => m_lsSessions.GetEnumerator();
    }
}
