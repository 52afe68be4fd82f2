using Flex.Hllapi;

namespace FLEXOBJ
{
    /// <summary>
    /// The workspaces running now: their ids from the shared space, and the requests that
    /// activate and open them, sent to the workspaces' object servers.
    /// </summary>
    internal static class FlexWorkspaces
    {
        private static readonly WSClient m_WSClient = new WSClient();

        /// <summary>
        /// Indexed by workspace id; 1 marks a workspace that runs.
        /// </summary>
        public static byte[] GetWsIds() => MMFClient.GetWsIds();

        /// <summary>
        /// The id of the workspace that says it is active, or 0 when none does.
        /// </summary>
        public static byte GetActiveWorkspaceID()
        {
            var wsIds = GetWsIds();
            for (var nW = 1; nW < wsIds.Length; nW++)
            {
                if (wsIds[nW] == 1 && m_WSClient.QueryWorkspace(nW, MsgType.Get, QIdWorkspace.IsActive) == "1")
                    return (byte)nW;
            }
            return 0;
        }

        public static void ActivateWorkspace(byte nWsID)
        {
            m_WSClient.QueryWorkspace(nWsID, MsgType.Set, QIdWorkspace.Activate);
        }

        /// <summary>
        /// A running workspace opens the file; the reply is the new workspace's id, 0 when none
        /// runs or the open failed.
        /// </summary>
        public static byte OpenWorkspace(string filename)
        {
            var wsIds = GetWsIds();
            for (var nW = 1; nW < wsIds.Length; nW++)
            {
                if (wsIds[nW] == 1)
                {
                    byte.TryParse(m_WSClient.QueryWorkspace(nW, MsgType.Set, QIdWorkspace.OpenWorkspace, filename), out byte nWsID);
                    return nWsID;
                }
            }
            return 0;
        }
    }
}
