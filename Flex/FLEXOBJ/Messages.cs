using System.Collections.Generic;

namespace FLEXOBJ
{
    // The messages of the objects' pipe server. WSClient sends a query id and its MsgType; the
    // replies carry these classes in the public-field form ObjectSerializer writes and reads.

    public enum MsgType
    {
        Get,
        Set
    }

    public enum QIdWorkspace
    {
        FindAllSessions,
        GetSystemInfo,
        Quit,
        GetActiveSessionName,
        JumpNext,
        Open,
        GetWorkspaceInfo,
        Connect,
        Close,
        Visible,
        WindowState,
        ActivateSession,
        IsActive,
        Activate,
        OpenWorkspace
    }

    public enum WindowState
    {
        Normal,
        Minimized,
        Maximized
    }

    public class SystemInfo
    {
        public string DefaultFilePath;
        public string FullName;
        public string Version;
        public string Path;
    }

    public class SessionInfo
    {
        public string SessionName;
        public string FullName;
        public byte Wsid;

        public SessionInfo()
        {
        }

        public SessionInfo(SessionInfo other)
        {
            SessionName = other.SessionName;
            FullName = other.FullName;
            Wsid = other.Wsid;
        }
    }

    public class FlexOBJWorkspaceInfo
    {
        public string WorkspaceFileName;
        public string Title;
    }
}
