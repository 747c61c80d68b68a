/*
 * Lists printer device paths through a native libusb.dll export and writes raw bytes to one
 * through a Win32 file handle opened for overlapped I/O. Open must succeed before Write, and Close
 * releases the handle. Write sends data in chunks of at most 32 bytes, waiting for each pending
 * write before the next, and gives up on time limits rather than blocking.
 */
using System;
using System.Printing;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;

namespace com.tornerio
{
    public class USBPrinting
    {
        // kernel32.dll
        [DllImport("kernel32.dll ")]
        private static extern int CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, int lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, int hTemplateFile);
        [DllImport("kernel32.dll ", SetLastError = true)]
        private static extern bool WriteFile(int hFile, Byte[] lpBuffer, int nNumberOfBytesToWrite, out int lpNumberOfBytesWritten, out OVERLAPPED lpOverlapped);
        [DllImport("kernel32.dll ")]
        private static extern bool CloseHandle(int hObject);
        [DllImport("kernel32.dll ", SetLastError = true)]
        private static extern bool GetOverlappedResult(int hFile, out OVERLAPPED lpOverlapped, out int lpNumberOfBytesWritten, bool bWait);
        [DllImport("kernel32.dll ")]
        private static extern bool CancelIo(int hFile);

        // libusb.dll
        [DllImport("libusb.dll ", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern Boolean GetMyDevicePath(Int32 vid, int pid, byte[] pdevicebuf, Int32 ndevicebuflen);
        [DllImport("libusb.dll ", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern Boolean GetPrinterDevices(byte[] pdevicebuf, Int32 ndevicebuflen);

        private const UInt32 GENERIC_WRITE = 0x40000000;
        private const UInt32 FILE_SHARE_READ = 0x00000001;
        private const UInt32 FILE_SHARE_WRITE = 0x00000002;
        private const UInt32 FILE_ATTRIBUTE_NORMAL = 0x00000080;
        private const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;
        private const UInt32 OPEN_EXISTING = 0x00000003;
        private const int INVALID_HANDLE_VALUE = (-1);
        private const int ERROR_IO_INCOMPLETE = 996;
        private const UInt32 ERROR_IO_PENDING = 997;
        /// <summary>
        /// Handle from CreateFile, held as an int; -1 after a failed Open.
        /// </summary>
        private int iHandle;
        /// <summary>
        /// Mirrors the Win32 OVERLAPPED layout; a zeroed instance, as Write creates, means file
        /// offset 0 and no event.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct OVERLAPPED
        {
            private UIntPtr Internal;
            private UIntPtr InternalHigh;
            private uint Offset;
            private uint OffsetHigh;
            private IntPtr hEvent;
        } ;

        /// <summary>
        /// Asks the native code for device paths in a 64 KiB buffer, takes the ASCII text up to the
        /// first zero byte and splits it on CRLF, dropping empty lines. If the call returns false
        /// or no zero byte is found, the list is empty; an exception, such as a missing DLL, is
        /// logged and the list is returned as it stands.
        /// </summary>
        static public List<string> EnumrateUsbPort()
        {
            List<string> ret = new List<string>();
            var PnPDevicePathsBuffer = new byte[0x10000];
            try
            {
                if (GetPrinterDevices(PnPDevicePathsBuffer, PnPDevicePathsBuffer.Length))
                {
                    var s = "";
                    int i;
                    for (i = 0; i < PnPDevicePathsBuffer.Length; i++)
                    {
                        if (PnPDevicePathsBuffer[i] == 0)
                        {
                            s = Encoding.ASCII.GetString(PnPDevicePathsBuffer, 0, i);
                            break;
                        }
                    }
                    var sarr = s.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    for (i = 0; i < sarr.Length; i++)
                    {
                        ret.Add(sarr[i].Replace("\r\n", ""));
                    }
                }
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.ToString());
                Log.Info(e.ToString());
            }
            return ret;
        }

        /// <summary>
        /// Name goes straight to CreateFile as the path, opened write-only with only write sharing;
        /// returns false when CreateFile gives INVALID_HANDLE_VALUE.
        /// </summary>
        public Boolean Open(string Name)
        {
            // With FILE_FLAG_OVERLAPPED, writes on this handle can complete asynchronously and
            // Write waits for them.
            iHandle = CreateFile(
                Name,
                GENERIC_WRITE,
                FILE_SHARE_WRITE,
                0,
                OPEN_EXISTING,
                FILE_FLAG_OVERLAPPED,
                0
                );
            if (iHandle == INVALID_HANDLE_VALUE)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the bytes written, which can be fewer than count: the loop stops when count
        /// reaches 0 or 3000 ms have passed since the call began. Each chunk is copied into a fresh
        /// buffer of at most 32 bytes, e.g. 70 bytes go as 32, 32 and 6.
        /// </summary>
        public int Write(byte[] buffer, int offset, int count)
        {
            int nWritten = 0;
            var dtbegin = DateTime.Now;
            while (true)
            {
                var dtnow = DateTime.Now;
                var ts = dtnow.Subtract(dtbegin);
                if ((ts.TotalMilliseconds > 3000) || (count == 0))
                    break;
                byte[] buf = new byte[32 < count ? 32 : count];
                Array.Copy(buffer, offset, buf, 0, buf.Length);
                // Pinned while a pending write may still read it.
                GCHandle pinned = GCHandle.Alloc(buf, GCHandleType.Pinned);
                try
                {
                    int iWritten = 0;
                    OVERLAPPED oLapped = new OVERLAPPED();
                    // A WriteFile that completes at once skips the wait and its iWritten is
                    // counted below. A failure other than ERROR_IO_PENDING also falls through, and
                    // the next pass tries again from the updated offset until the 3000 ms limit.
                    if (
                        (!WriteFile(iHandle, buf, buf.Length, out iWritten, out oLapped))
                        &&
                        ((uint)Marshal.GetLastWin32Error() == ERROR_IO_PENDING)
                        )
                    {
                        // Polls without blocking. The 1000 ms limit counts from the start of the
                        // whole call; reaching it cancels the write, waits until the kernel is done
                        // with oLapped and buf, and returns the bytes done so far.
                        while (!GetOverlappedResult(iHandle, out oLapped, out iWritten, false))
                        {
                            if (DateTime.Now.Subtract(dtbegin).TotalMilliseconds > 1000)
                            {
                                CancelIo(iHandle);
                                return GetOverlappedResult(iHandle, out oLapped, out iWritten, true) ? nWritten + iWritten : nWritten;
                            }
                            // ERROR_IO_INCOMPLETE means the write is still running, so it sleeps 1
                            // ms and polls again; any other error returns the total without this
                            // chunk.
                            if (Marshal.GetLastWin32Error() == ERROR_IO_INCOMPLETE)
                            {
                                System.Threading.Thread.Sleep(1);
                            }
                            else
                            {
                                return nWritten;
                            }
                        }
                    }
                    // Moving offset and count by what the kernel reports lets a partly written
                    // chunk continue from where it stopped.
                    offset += iWritten;
                    count -= iWritten;
                    nWritten += iWritten;
                }
                finally
                {
                    pinned.Free();
                }
            }
            return nWritten;
        }

        /// <summary>
        /// Releases the handle opened by Open.
        /// </summary>
        public void Close()
        {
            CloseHandle(iHandle);
        }
    }
}
