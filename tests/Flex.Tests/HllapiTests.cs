/*
 * Drives the HLLAPI entry points of HllapiCPP with no emulator session connected, as a native
 * caller would: a buffer, a length and a return code all passed by reference. Call copies a
 * managed array into unmanaged memory, calls hllapi or WinHLLAPI, and copies the same number of
 * bytes back. Each test can then see what the function wrote to the buffer, len and posrc. The WD_
 * functions are called directly and return their code. One test maps the shared space read-only
 * under the name MMFClient opens, to check that a failed read does not keep its lock held.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Flex.Hllapi;
using Flex.HllapiC;
using Xunit;

namespace Flex.Tests
{
    /// <summary>
    /// HLLAPI calls made as an HLLAPI program makes them, with no emulator session running.
    /// </summary>
    public class HllapiTests
    {
        /// <summary>
        /// Calls hllapi with a buffer of the given bytes and returns the buffer as the call left it.
        /// </summary>
        private static byte[] Call(FunctionCode func, byte[] data, ref ushort len, ref ushort posrc, bool winhllapi = false)
        {
            // The buffer is as long as data, and the copy back uses data.Length too, whatever len
            // the call reports.
            IntPtr buffer = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data, 0, buffer, data.Length);
                // The code is passed by reference, as a native caller passes it, so it is copied
                // into a local first.
                ushort code = (ushort)func;
                if (winhllapi)
                    HllapiCPP.WinHLLAPI(ref code, buffer, ref len, ref posrc);
                else
                    HllapiCPP.hllapi(ref code, buffer, ref len, ref posrc);
                var result = new byte[data.Length];
                Marshal.Copy(buffer, result, 0, data.Length);
                return result;
            }
            finally
            {
                // Freed in finally so that a throwing call does not leak the unmanaged buffer.
                Marshal.FreeHGlobal(buffer);
            }
        }

        private static byte[] Filled(int length, byte value) => Enumerable.Repeat(value, length).ToArray();

        [Fact]
        public void WithNoSessionEveryFunctionReturnsNotConnected()
        {
            ushort len = 1, rc = 0;
            Call(FunctionCode.CONNECTPS, new[] { (byte)'A' }, ref len, ref rc);
            Assert.Equal(RETURNCODE.WHLLNOTCONNECTED, rc);

            len = 3; rc = 0;
            // Through WinHLLAPI, SENDKEY leaves both the key buffer and the len of 3 as they were.
            Assert.Equal(new byte[] { (byte)'a', (byte)'b', (byte)'c' }, Call(FunctionCode.SENDKEY, new[] { (byte)'a', (byte)'b', (byte)'c' }, ref len, ref rc, true));
            Assert.Equal(RETURNCODE.WHLLNOTCONNECTED, rc);
            Assert.Equal(3, len);

            rc = 0;
            IntPtr name = Marshal.StringToHGlobalAnsi("B");
            // The WD_ functions give the code as their return value instead of through posrc.
            Assert.Equal(RETURNCODE.WHLLNOTCONNECTED, HllapiCPP.WD_ConnectPS(0, name));
            Assert.Equal(RETURNCODE.WHLLNOTCONNECTED, HllapiCPP.WD_DisconnectPS(0));
            Marshal.FreeHGlobal(name);
        }

        [Fact]
        public void OutputBuffersGetTheirDefaultLengthAndAreCopiedBack()
        {
            ushort len = 0, rc = 0;
            // With len 0, COPYPS sets len to 7129 and clears the whole buffer, so the 0xFF fill
            // comes back as zeros.
            Assert.Equal(new byte[7129], Call(FunctionCode.COPYPS, Filled(7129, 0xFF), ref len, ref rc));
            Assert.Equal(7129, len);
            Assert.Equal(RETURNCODE.WHLLNOTCONNECTED, rc);

            len = 0;
            Call(FunctionCode.COPYOIA, Filled(103, 0xFF), ref len, ref rc);
            Assert.Equal(103, len);

            // The session's short name is copied in, and the buffer back out as it came.
            len = 0;
            byte[] status = Filled(18, 0xEE);
            status[0] = (byte)'A';
            // Only the first byte, the short name 'A', is set; the other 17 bytes of 0xEE come
            // back untouched.
            Assert.Equal(status, Call(FunctionCode.QUERYSESSIONSTATUS, status, ref len, ref rc));
            Assert.Equal(18, len);
            Assert.Equal(RETURNCODE.WHLLNOTCONNECTED, rc);

            len = 0; rc = 0;
            ushort code = (ushort)FunctionCode.QUERYSYSTEM;
            // QUERYSYSTEM sets len to 35 even with a null buffer.
            HllapiCPP.hllapi(ref code, IntPtr.Zero, ref len, ref rc);
            Assert.Equal(35, len);

            len = 0;
            code = (ushort)FunctionCode.QUERYHOSTUPDATE;
            HllapiCPP.hllapi(ref code, IntPtr.Zero, ref len, ref rc);
            // QUERYHOSTUPDATE leaves len at 0.
            Assert.Equal(0, len);
            Assert.Equal(RETURNCODE.WHLLNOTCONNECTED, rc);
        }

        [Fact]
        public void QuerySessionsWithNoWorkspaceReportsNone()
        {
            // rc starts at 99 so the test shows that QUERYSESSIONS writes WHLLOK. The 312-byte
            // buffer comes back cleared, and len 0 reports no sessions.
            ushort len = 0, rc = 99;
            Assert.Equal(new byte[312], Call(FunctionCode.QUERYSESSIONS, Filled(312, 0xFF), ref len, ref rc));
            Assert.Equal(0, len);
            Assert.Equal(RETURNCODE.WHLLOK, rc);
        }

        [Fact]
        public void AnUnreadableSharedSpaceLeavesItsLockFree()
        {
            // A read-only shared space refuses the read-write view the lookups ask for.
            string path = Path.GetTempFileName();
            // The file behind the mapping needs some bytes, because a mapping of capacity 0 takes
            // its size from the file.
            File.WriteAllBytes(path, new byte[16]);
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read))
            using (MemoryMappedFile.CreateFromFile(file, @"Local\FlexMMF_FlexSharedSpace", 0, MemoryMappedFileAccess.Read, HandleInheritability.None, false))
            {
                // With the mapping readable only, the lookup finds nothing and reports used as 0.
                Assert.Equal(0, MMFClient.GetShortnameInfo('A').used);
                // GetWsIds on another thread must finish within two seconds, which it could not do
                // if the failed lookup had kept the lock. IsBackground keeps a stuck thread from
                // holding the test process open.
                var other = new Thread(() => MMFClient.GetWsIds()) { IsBackground = true };
                other.Start();
                Assert.True(other.Join(2000));
            }
            // Deleted only after the mapping and the stream are disposed, since the file cannot be
            // removed while it is open.
            File.Delete(path);
        }

        [Fact]
        public void UnknownFunctionsReturn44AndLocalOnesAnswerThemselves()
        {
            ushort len = 5, rc = 0;
            // Code 16 is not a function this library handles, so the call reports
            // WHLLNOTSUPPORTED.
            Call((FunctionCode)16, Filled(5, 1), ref len, ref rc);
            Assert.Equal(RETURNCODE.WHLLNOTSUPPORTED, rc);

            len = 0; rc = 7;
            // rc starts at 7 so the test shows that the local answer overwrites it with WHLLOK.
            ushort code = (ushort)FunctionCode.PAUSE;
            HllapiCPP.hllapi(ref code, IntPtr.Zero, ref len, ref rc);
            Assert.Equal(RETURNCODE.WHLLOK, rc);

            rc = 7;
            code = (ushort)FunctionCode.RESETSYSTEM;
            HllapiCPP.hllapi(ref code, IntPtr.Zero, ref len, ref rc);
            Assert.Equal(RETURNCODE.WHLLOK, rc);

            // The WD_ forms of query sessions and pause both return 8.
            Assert.Equal(8, HllapiCPP.WD_QuerySessions(0, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal(8, HllapiCPP.WD_Pause(0, 1));
        }

        [Fact]
        public void WdFunctionsWriteTheReturnedLengthToTheirLocation()
        {
            IntPtr loc = Marshal.AllocHGlobal(2);
            IntPtr text = Marshal.StringToHGlobalAnsi("FIND");
            try
            {
                // Filled with 0x7777 so each read shows a value the call wrote: 0 after the cursor
                // query, 4 after SearchPS and 2 after FindFieldLength. Each call returns
                // WHLLNOTCONNECTED.
                Marshal.WriteInt16(loc, 0x7777);
                Assert.Equal(RETURNCODE.WHLLNOTCONNECTED, HllapiCPP.WD_QueryCursorLocation(0, loc));
                Assert.Equal(0, Marshal.ReadInt16(loc));

                Assert.Equal(RETURNCODE.WHLLNOTCONNECTED, HllapiCPP.WD_SearchPS(0, loc, 1, text));
                Assert.Equal(4, Marshal.ReadInt16(loc));

                Assert.Equal(RETURNCODE.WHLLNOTCONNECTED, HllapiCPP.WD_FindFieldLength(0, loc, 1, text));
                Assert.Equal(2, Marshal.ReadInt16(loc));
            }
            finally
            {
                Marshal.FreeHGlobal(loc);
                Marshal.FreeHGlobal(text);
            }
        }
    }
}
