/*
 * Checks the FLEXOBJ SYSTEM object with no workspace running, and ObjectSerializer, which turns
 * requests into base64 strings and turns info objects, lists and structs into strings and back.
 * SYSTEM reports empty collections and null for each lookup, whether by index, file name or path.
 * The serializer tests decode each result with FromBase64Str, or parse it back with StringToObject
 * or StringToObject2, and compare it with what went in.
 */
using System.Collections.Generic;
using Flex.Hllapi;
using FLEXOBJ;
using Xunit;

namespace Flex.Tests
{
    public class FlexObjTests
    {
        [Fact]
        public void WithNoWorkspaceRunningTheSystemHasNothing()
        {
            var system = new SYSTEM();
            Assert.Equal(0, system.Workspaces.Count);
            Assert.Null(system.ActiveWorkspace);
            Assert.Null(system.ActiveSession);
            Assert.Null(system.Workspaces.Item(1));
            Assert.Null(system.Workspaces.Item("Main.aws"));
            Assert.Null(system.Workspaces.Item(@"C:\Flex\Main"));
            Assert.Equal(0, system.Sessions.Count);
            Assert.Null(system.FullName);
            // A timeout of 100 reads back as 500 while 2000 is kept, so small values are raised.
            system.TimeoutValue = 100;
            Assert.Equal(500, system.TimeoutValue);
            system.TimeoutValue = 2000;
            Assert.Equal(2000, system.TimeoutValue);
            // Quit with nothing running still leaves the collections tied to the same system
            // object.
            system.Quit();
            Assert.Same(system, system.Workspaces.Application);
        }
    }

    /// <summary>
    /// ObjectSerializer, the wire form of requests and replies.
    /// </summary>
    public class SerializerTests
    {
        [Fact]
        public void ToStrCountsItemsAndSeparatesThemWithTabs()
        {
            // The item count is written directly in front of the first item with no tab between
            // them: five items starting with CONNECTPS give "51".
            Assert.Equal("51\tA\t5\t0\tx\ty", ObjectSerializer.FromBase64Str(ObjectSerializer.ToStr(FunctionCode.CONNECTPS, 'A', 5, 0, "x\ty")));
            // A trailing array is spread, as forwarded params arrive.
            Assert.Equal("47\t0\tS\t9", ObjectSerializer.FromBase64Str(ObjectSerializer.ToStr(7, MsgType.Get, "S", new object[] { 9 })));
            // An empty trailing array adds no items, so only FLEX_OBJ is counted and the count 1
            // leads the output.
            Assert.Equal("1192", ObjectSerializer.FromBase64Str(ObjectSerializer.ToStr(FlexService.FLEX_OBJ, new object[0])));
            // Bytes across the whole range, including 0x00 and values above 0x7F, must survive
            // BytesToString and StringToBytes unchanged.
            byte[] bytes = { 0x00, 0x41, 0x7F, 0x80, 0xB3, 0xFF };
            Assert.Equal(bytes, ObjectSerializer.StringToBytes(ObjectSerializer.BytesToString(bytes)));
        }

        [Fact]
        public void InfosRoundTripAsWSClientParsesThem()
        {
            var system = new SystemInfo { DefaultFilePath = @"C:\Flex\", FullName = "Flex", Version = "5.1", Path = null };
            var back = ObjectSerializer.StringToObject<SystemInfo>(ObjectSerializer.ObjectToString(system));
            Assert.Equal(@"C:\Flex\", back.DefaultFilePath);
            Assert.Equal("5.1", back.Version);
            // A null string member comes back as an empty string, not null.
            Assert.Equal("", back.Path);

            var session = new SessionInfo { SessionName = "A", FullName = @"C:\Flex\a.aha", Wsid = 3 };
            var copy = ObjectSerializer.StringToObject<SessionInfo>(ObjectSerializer.ObjectToString(session));
            Assert.Equal(3, copy.Wsid);
            Assert.Equal(@"C:\Flex\a.aha", copy.FullName);

            // The second item is built with SessionInfo's copy constructor, so it keeps FullName
            // from the first while SessionName and Wsid are replaced. StringToObject2 reads the
            // list back in order.
            var list = new List<SessionInfo> { session, new SessionInfo(session) { SessionName = "B", Wsid = 4 } };
            var sessions = ObjectSerializer.StringToObject2<SessionInfo>(ObjectSerializer.ObjectToString(list));
            Assert.Equal(2, sessions.Count);
            Assert.Equal("B", sessions[1].SessionName);
            Assert.Equal(4, sessions[1].Wsid);
            Assert.Equal(@"C:\Flex\a.aha", sessions[1].FullName);
        }

        /// <summary>
        /// A struct with a string, a signed byte and a char, used to check that a negative sbyte
        /// and a char survive both the list path and the single-object path.
        /// </summary>
        public struct Cell
        {
            public string Text;
            public sbyte Offset;
            public char Mark;
        }

        [Fact]
        public void StructsAndSignedBytesRoundTrip()
        {
            var cells = new List<Cell> { new Cell { Text = "a", Offset = -3, Mark = 'x' }, new Cell { Text = "b", Offset = 7, Mark = 'y' } };
            var back = ObjectSerializer.StringToObject2<Cell>(ObjectSerializer.ObjectToString(cells));
            // Structs compare field by field, so equal lists mean every field of each cell came
            // back.
            Assert.Equal(cells, back);
            Assert.Equal(cells[0], ObjectSerializer.StringToObject<Cell>(ObjectSerializer.ObjectToString(cells[0])));
        }
    }
}
