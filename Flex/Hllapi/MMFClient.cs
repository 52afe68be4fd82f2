/*
 * Reads short-name records and a table of workstation-id flags from a named memory-mapped region
 * shared with other processes, with access serialised through a named mutex. Each read opens the
 * region, takes the mutex, reads through a view accessor and releases the mutex in a finally
 * block. If the region can't be opened or a read fails, callers get a default ShortName or an
 * all-zero array instead of an exception.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Threading;
using static Flex.Hal.MMF.FSS;

namespace Flex.Hllapi {
    // Reads session information from the shared memory space.
    internal static class MMFClient {
        private const string SharedSpaceName = @"Local\FlexMMF_FlexSharedSpace";
        /// <summary>
        /// The short-name records fill the first 376 bytes of the region, and the workstation-id
        /// table starts right after them.
        /// </summary>
        private const long ShortNameAreaSize = 376;
        private const int WsIdCount = 94;

        /// <summary>
        /// Every process that builds the same name gets the same lock; it is created unowned.
        /// </summary>
        private static Mutex m_mutex;

        static MMFClient() {
            m_mutex = new Mutex(false, SharedSpaceName + "_Mutex", out bool bCreatedNew);
        }

        public static ShortName GetShortnameInfo(char cShortName) {
            ShortName shName = default(ShortName);
            // A character not in AvailableShortNames gets the default record without touching
            // shared memory.
            int nIndex = Array.IndexOf(AvailableShortNames, cShortName);
            if (nIndex < 0)
                return shName;
            try {
                using (var mmf = MemoryMappedFile.OpenExisting(SharedSpaceName)) {
                    WaitMutex();
                    try {
                        using (var accessor = mmf.CreateViewAccessor(0, ShortNameAreaSize)) {
                            // Records sit four bytes apart, so the character at index 2 is read
                            // from offset 8.
                            accessor.Read(nIndex * 4, out shName);
                        }
                    }
                    finally {
                        ReleaseMutex();
                    }
                }
            }
            catch (Exception) {
                // Shared space not available.
            }
            return shName;
        }

        public static byte[] GetWsIds() {
            byte[] aWsIds = new byte[WsIdCount];
            try {
                using (var mmf = MemoryMappedFile.OpenExisting(SharedSpaceName)) {
                    WaitMutex();
                    try {
                        using (var accessor = mmf.CreateViewAccessor(ShortNameAreaSize, WsIdCount)) {
                            accessor.ReadArray(0, aWsIds, 0, WsIdCount);
                        }
                    }
                    finally {
                        ReleaseMutex();
                    }
                }
            }
            catch (Exception) {
                // Shared space not available.
            }
            return aWsIds;
        }

        private static void WaitMutex() {
            m_mutex.WaitOne();
        }

        private static void ReleaseMutex() {
            try {
                // ReleaseMutex throws when this thread doesn't own the mutex, and that exception
                // is swallowed so the finally block can't replace the read's outcome.
                m_mutex.ReleaseMutex();
            }
            catch { }
        }
    }
}
