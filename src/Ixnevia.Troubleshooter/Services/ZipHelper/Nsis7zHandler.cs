/*
 * Unpacks a 7z archive by calling the Extract export of a native library, choosing the 64-bit or
 * 32-bit DLL to match the process. The archive path is passed as an entry in a stack structure of
 * a fixed size. The structure is copied into global memory allocated for the call, and that memory
 * is freed afterwards whether the call succeeds or throws. Extract runs this on the thread pool
 * and returns the native call's Boolean result.
 */
using Ixnevia.Troubleshooter.App.Helpers;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Ixnevia.Troubleshooter.Services.ZipHelper {
    public class Nsis7zHandler {
        /// <summary>
        /// Length of the stack entry's text buffer in characters.
        /// </summary>
        private const Int32 kMaxPath = 260;

        /// <summary>
        /// Only GMEM_ZEROINIT is used, so the allocation starts zero-filled.
        /// </summary>
        private enum GlobalMemoryFlags : uint {
            GMEM_FIXED = 0x0000,
            GMEM_MOVEABLE = 0x0002,
            GMEM_ZEROINIT = 0x0040,
            GMEM_MODIFY = 0x0080,
            GMEM_VALID_FLAGS = 0x7F72,
            GMEM_INVALID_HANDLE = 0x8000,
            GHND = GMEM_MOVEABLE | GMEM_ZEROINIT,
            GPTR = GMEM_FIXED | GMEM_ZEROINIT,
            GMEM_DDESHARE = 0x2000,
            GMEM_DISCARDABLE = 0x0100,
            GMEM_LOWER = 0x1000,
            GMEM_NOCOMPACT = 0x0010,
            GMEM_NODISCARD = 0x0020,
            GMEM_NOT_BANKED = 0x1000,
            GMEM_NOTIFY = 0x4000,
            GMEM_SHARE = 0x2000
        }

        /// <summary>
        /// The 64-bit and 32-bit imports share the same signature; only the DLL name differs.
        /// theStack is passed by reference, so the pointer value after the call is the one that
        /// gets freed.
        /// </summary>
        [DllImport("nsis7z64.dll", EntryPoint = "Extract", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern Boolean Extract7z(
            IntPtr hWnd,
            Int32 stringSize,
            string outputDirectory,
            ref IntPtr theStack,
            IntPtr extra);

        [DllImport("nsis7z.dll", EntryPoint = "Extract", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern Boolean Extract7z32Bit(
            IntPtr hWnd,
            Int32 stringSize,
            string outputDirectory,
            ref IntPtr theStack,
            IntPtr extra);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalAlloc(
            UInt32 uFlags,
            UIntPtr dwBytes);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalFree(
            IntPtr hMem);

        /// <summary>
        /// Sequential, Unicode layout: a next pointer followed by an inline array of kMaxPath
        /// UTF-16 characters. Marshal.SizeOf of this type sizes the allocation.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class stack {
            public IntPtr next;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = kMaxPath)]
            public char[] text;
        }

        public static Task<Boolean> Extract(
            string i_FileName,
            string i_ToDirectory) {
            return Task.Run(() => {
                var l_Stack = new stack();
                // A single entry: a zero next pointer ends the list.
                l_Stack.next = IntPtr.Zero;
                l_Stack.text = new char[kMaxPath];

                // Copies at most kMaxPath - 1 characters, so the final slot keeps its zero as a
                // terminator. A 300-character path is cut to 259 characters.
                for (var l_Index = 0;
                     l_Index < i_FileName.Length
                         && l_Index < l_Stack.text.Length - 1;
                     l_Index++) {
                    l_Stack.text[l_Index] = i_FileName[l_Index];
                }

                // Zero-filled global memory large enough for one stack entry; it is released in
                // finally.
                var l_StackPtr = GlobalAlloc(
                    (UInt32) GlobalMemoryFlags.GMEM_ZEROINIT,
                    (UIntPtr) (ulong) Marshal.SizeOf(typeof(stack)));

                // Copies the managed structure, including the inline character array, into the
                // unmanaged block. false because the block is freshly allocated and holds nothing
                // to release.
                Marshal.StructureToPtr(l_Stack, l_StackPtr, false);

                try {
                    // Picks the DLL by process bitness, because a process can only load a native
                    // library of its own bitness.
                    return OSInfoHelper.Is64BitProcess()
                        ? Extract7z(
                            IntPtr.Zero,
                            0,
                            i_ToDirectory,
                            ref l_StackPtr,
                            IntPtr.Zero)
                        : Extract7z32Bit(
                            IntPtr.Zero,
                            0,
                            i_ToDirectory,
                            ref l_StackPtr,
                            IntPtr.Zero);
                }
                catch (Exception p_Exception) {
                    // After freeing, the pointer is reset to zero so the finally block does not
                    // free it a second time.
                    if (l_StackPtr != IntPtr.Zero) {
                        var _ = GlobalFree(l_StackPtr);
                        l_StackPtr = IntPtr.Zero;
                    }

                    throw p_Exception;
                }
                finally {
                    // Runs on both success and failure; the zero check skips the block when the
                    // catch has already freed it.
                    if (l_StackPtr != IntPtr.Zero) {
                        var _ = GlobalFree(l_StackPtr);
                        l_StackPtr = IntPtr.Zero;
                    }
                }
            });
        }
    }
}
