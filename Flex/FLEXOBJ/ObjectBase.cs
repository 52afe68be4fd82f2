using System;

namespace FLEXOBJ
{
    /// <summary>
    /// What workspace and session objects share: their system, workspace and client, and the
    /// property queries that name the object by its workspace id and session name.
    /// </summary>
    public abstract class ObjectBase
    {
        protected internal SYSTEM m_System;
        protected internal WORKSPACE m_Workspace;
        internal WSClient m_WSClient;

        protected ObjectBase(SYSTEM system, WORKSPACE workspace)
        {
            m_System = system;
            m_Workspace = workspace;
            m_WSClient = system.m_WSClient;
        }

        internal abstract string SessionName { get; }
        internal abstract byte WorkspaceID { get; }

        /// <summary>
        /// A reply is the value as ObjectSerializer writes it: numbers in decimal, true as 1.
        /// </summary>
        internal int QueryGetInt(QIdWorkspace id)
        {
            int.TryParse(m_WSClient.QueryServer(WorkspaceID, SessionName, MsgType.Get, (int)id), out int value);
            return value;
        }

        internal bool QueryGetBool(QIdWorkspace id) => QueryGetInt(id) != 0;

        internal void QuerySet(QIdWorkspace id, object value)
        {
            m_WSClient.QueryServer(WorkspaceID, SessionName, MsgType.Set, (int)id, value);
        }

        internal void QuerySetBool(QIdWorkspace id, bool value) => QuerySet(id, value);
    }
}
