/*
 * Splits integers into 16-bit halves and bytes and rebuilds them, and lets a caller stop waiting
 * on a task once a token is cancelled.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Flex.Hllapi {
    internal static class Helper {
        public static short  HiWord(uint n) => (short)((n >> 0x10) & 0xffff);
        public static short  LoWord(uint n) => (short)(n & 0xffff);
        public static byte   LoByte(ushort n) => (byte)(n & 0xff);
        public static byte   HiByte(ushort n) => (byte)((n >> 8) & 0xff);
        public static byte   LoByte(short n) => (byte)(n & 0xff);
        public static byte   HiByte(short  n) => (byte)((n >> 8) & 0xff);
        /// <summary>
        /// The high byte goes to bits 8 to 15, e.g. MakeShort(0x12, 0x34) gives 0x1234; a hi value
        /// of 0x80 or more gives a negative short.
        /// </summary>
        public static short  MakeShort(byte hi, byte lo) => (short)((hi << 8) | lo);
        public static uint   MakeUint(byte hiWhiB, byte hiWloB, byte loWhiB, byte loWloB) => (uint)((hiWhiB << 0x18) | (hiWloB << 0x10) | (loWhiB << 8) | loWloB);


        public static Task<T> WithCancellation<T>(
            this Task<T> task, CancellationToken cancellationToken) {

            if (task.IsCompleted) 
                return task;
            
            // The token cancels the continuation, not the original task, so awaiting it throws
            // TaskCanceledException while the task keeps running; otherwise GetResult passes on
            // the task's result or exception.
            return task.ContinueWith(
                    completedTask => completedTask.GetAwaiter().GetResult(),
                    cancellationToken,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default
                );
        }
    }
}
