/*
 * Holds the collection of open workspaces. It is built from FlexWorkspaces.GetWsIds, a flags array
 * whose index is a workspace ID and whose value 1 marks that ID as open. GetAllWorkspaces rebuilds
 * the list from these flags, and CreateWorkspace reuses the existing WORKSPACE objects by ID so
 * that callers keep the same instances across refreshes. Item works like WORKSPACE.Item: it
 * accepts a 1-based index, a full path with ".aws" appended, or a name with ".aws" stripped. Open
 * and ActiveWorkspace go through GetWorkspace, which creates a WORKSPACE object for an ID if none
 * is found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Flex.Hllapi;

namespace FLEXOBJ
{
    [ComVisible(true)]
    [Guid("7068AC34-DBB0-4e40-84A7-E2243355E2D8")]
    [ClassInterface(ClassInterfaceType.None)]
    public class WORKSPACES : IWORKSPACES, IEnumerable<WORKSPACE>
    {
        private readonly SYSTEM m_System;
        private List<WORKSPACE> m_lsAllWorkspaces;

        public WORKSPACES(SYSTEM sys)
        {
            m_System = sys;
            m_lsAllWorkspaces = new List<WORKSPACE>();
        }

        public SYSTEM Application => m_System;

        public WORKSPACE ActiveWorkspace
        {
            get
            {
                var wsId = FlexWorkspaces.GetActiveWorkspaceID();
                // An ID of 0 is treated as meaning that no workspace is active.
                if (wsId > 0)
                {
                    return GetWorkspace(wsId);
                }

                return null;
            }
        }

        public int Count => GetAllWorkspaces().Count;

        /// <summary>
        /// Refreshes first; Item(2) returns the second workspace in flag order, and 0, out-of-range
        /// values and key types other than short, int or string give null.
        /// </summary>
        public WORKSPACE Item(object indexOrKey)
        {
            GetAllWorkspaces();

            WORKSPACE retval = null;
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

                if (index > 0 && index <= m_lsAllWorkspaces.Count)
                {
                    retval = m_lsAllWorkspaces[index - 1];
                }
            }
            else if (t == typeof(string))
            {
                var filename = (string)indexOrKey;
                if (filename.Contains("\\"))
                {
                    if (!filename.EndsWith(".aws"))
                        filename += ".aws";
                    retval = m_lsAllWorkspaces
                        .Find(s => filename.Equals(s.FullName, StringComparison.CurrentCultureIgnoreCase));
                }
                else
                {
                    if (filename.EndsWith(".aws"))
                        filename = filename.Substring(0, filename.Length - 4);
                    retval = m_lsAllWorkspaces
                        .Find(s => filename.Equals(s.Name, StringComparison.CurrentCultureIgnoreCase));
                }
            }

            return retval;
        }

        /// <summary>
        /// Looks in the cache first and refreshes only on a miss. If the ID is still unknown, it is
        /// added as a new workspace; a later GetAllWorkspaces drops that workspace again if its
        /// flag is not set.
        /// </summary>
        private WORKSPACE GetWorkspace(byte nWsID)
        {
            var workspace = m_lsAllWorkspaces.FirstOrDefault(x => x.m_nServiceID == nWsID);
            if (workspace == null)
            {
                GetAllWorkspaces(); //refresh ws
                workspace = m_lsAllWorkspaces.FirstOrDefault(x => x.m_nServiceID == nWsID);
            }

            if (workspace == null)
            {
                workspace = new WORKSPACE(m_System, nWsID);
                m_lsAllWorkspaces.Add(workspace);
            }

            return workspace;
        }

        private WORKSPACE CreateWorkspace(byte nWsID)
        {
            // This search runs against the list from before the refresh, because GetAllWorkspaces
            // replaces m_lsAllWorkspaces only after its loop has finished.
            var workspace = m_lsAllWorkspaces.FirstOrDefault(x => x.m_nServiceID == nWsID);
            if (workspace == null)
            {
                workspace = new WORKSPACE(m_System, nWsID);
                m_lsAllWorkspaces.Add(workspace);
            }

            return workspace;
        }

        public WORKSPACE Open(string filename)
        {
            var workspace = Item(filename);
            if (workspace == null)
            {
                // A bare name is joined directly to DefaultFilePath, so "main" becomes
                // DefaultFilePath + "main.aws".
                if (!filename.Contains("\\"))
                    filename = m_System.DefaultFilePath + filename;
                if (!filename.EndsWith(".aws"))
                    filename += ".aws";
                // A result above 0 is taken as the new workspace's ID; otherwise null is returned
                // and nothing is activated.
                var nWsID = FlexWorkspaces.OpenWorkspace(filename);
                if (nWsID > 0)
                {
                    workspace = GetWorkspace(nWsID);
                }
            }

            workspace?.Activate();

            return workspace;
        }

        internal List<WORKSPACE> GetAllWorkspaces()
        {
            var wsIds = FlexWorkspaces.GetWsIds();
            var retval = new List<WORKSPACE>();
            // Each index whose flag is 1 becomes a workspace ID; for example, flags [0, 1, 0, 1]
            // give workspaces 1 and 3.
            for (var i = 0; i < wsIds.Length; i++)
            {
                if (wsIds[i] == 1)
                {
                    retval.Add(CreateWorkspace((byte)i));
                }
            }

            // Replacing the list drops any workspace whose flag is no longer set.
            m_lsAllWorkspaces = retval;
            return retval;
        }

        public IEnumerator GetNewEnum()
        {
            // Refreshes before enumerating, while the two GetEnumerator methods below enumerate
            // the current cache as it is.
            GetAllWorkspaces();
            return m_lsAllWorkspaces.GetEnumerator();
        }

        public IEnumerator<WORKSPACE> GetEnumerator()
        {
            return m_lsAllWorkspaces.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_lsAllWorkspaces.GetEnumerator();
        }
    }
}
