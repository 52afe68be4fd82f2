using System;
using System.Runtime.InteropServices;
using Flex.Hllapi;
using Flex.HllapiC;

// Connects to session A, copies its presentation space and lists the sessions, as an HLLAPI
// program does, then opens the FLEXOBJ system. Without the emulator running, the session calls
// answer "not connected" and there are no workspaces.
public static class Program
{
    static ushort Hllapi(ushort func, IntPtr data, ref ushort len)
    {
        ushort rc = 0;
        HllapiCPP.hllapi(ref func, data, ref len, ref rc);
        return rc;
    }

    public static void Main()
    {
        IntPtr buffer = Marshal.AllocHGlobal(7129);
        Marshal.WriteByte(buffer, (byte)'A');
        ushort len = 1;
        Console.WriteLine("CONNECTPS A: rc " + Hllapi(FUNCTIONCODE.CONNECTPS, buffer, ref len));
        len = 0;
        Console.WriteLine("COPYPS: rc " + Hllapi(FUNCTIONCODE.COPYPS, buffer, ref len) + ", length " + len);
        len = 0;
        Console.WriteLine("QUERYSESSIONS: rc " + Hllapi(FUNCTIONCODE.QUERYSESSIONS, buffer, ref len) + ", sessions " + len);
        Marshal.FreeHGlobal(buffer);

        var system = new FLEXOBJ.SYSTEM();
        Console.WriteLine("FLEXOBJ workspaces: " + system.Workspaces.Count + ", active: " + (system.ActiveWorkspace?.Name ?? "none"));
    }
}
