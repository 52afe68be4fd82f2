using System.Linq;
using System.Runtime.InteropServices;

namespace Flex.Hal.MMF {
    /// <summary>
    /// Layout of the short-name area of the shared space: one 4-byte record per short name.
    /// </summary>
    internal static class FSS {
        /// <summary>
        /// A record: the short name (2 bytes), 1 when a session has it, and that session's
        /// workstation id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ShortName {
            public char shortName;
            public byte used;
            public byte wsid;
        }

        /// <summary>
        /// The 94 short names, '!' to '~', in the order of their records.
        /// </summary>
        public static readonly char[] AvailableShortNames = Enumerable.Range('!', 94).Select(c => (char)c).ToArray();
    }
}
