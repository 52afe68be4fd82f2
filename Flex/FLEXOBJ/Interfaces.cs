/*
 * Declares the COM-visible dual interfaces that scripts see for the system, its workspace
 * collection and a single workspace. Their members return the concrete SYSTEM, WORKSPACE, SESSION
 * and collection classes rather than interfaces. Because each interface is dual, it can be called
 * through its vtable or late bound through IDispatch, and its fixed Guid identifies it to COM
 * clients.
 */
using System.Collections;
using System.Runtime.InteropServices;

namespace FLEXOBJ
{
    [ComVisible(true)]
    [Guid("7068AC34-DBB0-4e40-84A7-C2243355E2D9")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISYSTEM
    {
        string Name { get; }
        WORKSPACE ActiveWorkspace { get; }
        SESSION ActiveSession { get; }
        SYSTEM Application { get; }
        SYSTEM Parent { get; }
        string DefaultFilePath { get; }
        string FullName { get; }
        string Version { get; }
        string Path { get; }
        SESSIONS Sessions { get; }
        int TimeoutValue { get; set; }
        void Quit();
        WORKSPACES Workspaces { get; }
    }

    [ComVisible(true)]
    [Guid("7068AC34-DBB0-4e40-84A7-E2243355E2D9")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IWORKSPACES
    {
        SYSTEM Application { get; }
        WORKSPACE ActiveWorkspace { get; }
        int Count { get; }
        /// <summary>
        /// DispId 0 makes Item the default member, so a script can write Workspaces(1) or
        /// Workspaces("name") without naming Item.
        /// </summary>
        [DispId(0)]
        WORKSPACE Item(object indexOrKey);
        WORKSPACE Open(string filename);
        /// <summary>
        /// DispId -4 is the COM enumerator id, which lets For Each walk the collection through
        /// GetNewEnum.
        /// </summary>
        [DispId(-4)]
        IEnumerator GetNewEnum();
    }

    [ComVisible(true)]
    [Guid("7068AC34-DBB0-4e40-84A7-F2243355E2DC")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IWORKSPACE
    {
        [DispId(0)]
        SESSION Item(object indexOrKey);
        SYSTEM Application { get; }
        SYSTEM Parent { get; }
        int Count { get; }
        void Quit();
        SESSION JumpNext();
        SESSION Open(string filename);
        void Close(SESSION session);
        string Name { get; }
        string FullName { get; }
        string Title { get; }
        bool IsActive { get; }
        void Activate();
        bool Visible { get; set; }
        WindowState WindowState { get; set; }
    }
}
