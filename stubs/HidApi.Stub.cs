// Stand-in for Windows' SetupAPI, HID and overlapped file calls (src/USB/HidApi.Native.cs), which the
// build takes on systems other than Windows. It plays the USB boards (VID 0x1125) listed in the
// environment variable WELRONIA_HID_UNITS as PID:build pairs, comma-separated, the PID in hex
// ("7A00:40,7A01:12"). The boards are held in memory for the life of the process; they are made anew
// whenever the variable's value changes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace WelroNia.USB
{
    static partial class HidApi
    {
        const string UnitsVariable = "WELRONIA_HID_UNITS";
        const int ErrorIoPending = 997;
        const ushort SamE70ProductId = 0x7A01;

        static readonly object _lock = new object();
        static string _unitList;
        static List<Board> _boards = new List<Board>();

        /// <summary>
        /// Sets the last error that Marshal.GetLastWin32Error reads, as a Windows call would.
        /// </summary>
        [DllImport("MonoPosixHelper", SetLastError = true)]
        static extern void Mono_Posix_Stdlib_SetLastError(int error);

        static List<Board> Boards
        {
            get
            {
                lock (_lock)
                {
                    string list = Environment.GetEnvironmentVariable(UnitsVariable) ?? "";
                    if (list != _unitList)
                    {
                        _unitList = list;
                        _boards = new List<Board>();
                        foreach (string unit in list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] fields = unit.Split(':');
                            _boards.Add(new Board(ushort.Parse(fields[0], NumberStyles.HexNumber), int.Parse(fields[1]),
                                                  "hid-stub/" + _boards.Count));
                        }
                    }
                    return _boards;
                }
            }
        }

        static Board BoardAt(long index)
        {
            var boards = Boards;
            return index >= 0 && index < boards.Count ? boards[(int)index] : null;
        }

        static Board BoardOf(SafeFileHandle handle)
        {
            return BoardAt(handle.DangerousGetHandle().ToInt64() - 1);
        }

        static void SetEvent(IntPtr eventHandle)
        {
            using (var wait = new EventWaitHandle(false, EventResetMode.ManualReset))
            {
                wait.SafeWaitHandle = new SafeWaitHandle(eventHandle, false);
                wait.Set();
            }
        }

        public static IntPtr SetupDiGetClassDevs(ref Guid classGuid, string enumerator, IntPtr hwndParent, uint flags)
        {
            return new IntPtr(1);
        }

        /// <summary>
        /// The board's index travels in Reserved, which SetupAPI keeps for its own use.
        /// </summary>
        public static bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid,
                                                       uint memberIndex, out SP_DEVICE_INTERFACE_DATA deviceInterfaceData)
        {
            deviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();
            deviceInterfaceData.cbSize = (uint)Marshal.SizeOf(deviceInterfaceData);
            deviceInterfaceData.InterfaceClassGuid = interfaceClassGuid;
            deviceInterfaceData.Reserved = new IntPtr(memberIndex);
            return BoardAt(memberIndex) != null;
        }

        public static bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
                                                           ref SP_DEVICE_INTERFACE_DETAIL_DATA deviceInterfaceDetailData,
                                                           uint deviceInterfaceDetailDataSize, out uint requiredSize,
                                                           ref SP_DEVINFO_DATA deviceInfoData)
        {
            Board board = BoardAt(deviceInterfaceData.Reserved.ToInt64());
            requiredSize = 0;
            if (board == null)
                return false;
            deviceInterfaceDetailData.DevicePath = board.Path;
            return true;
        }

        public static bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet)
        {
            return true;
        }

        public static void HidD_GetHidGuid(out Guid hidGuid)
        {
            hidGuid = new Guid("4d1e55b2-f16f-11cf-88cb-001111000030");
        }

        public static bool HidD_GetAttributes(SafeFileHandle hidDeviceObject, ref HIDD_ATTRIBUTES attributes)
        {
            Board board = BoardOf(hidDeviceObject);
            if (board == null)
                return false;
            attributes.VendorID = 0x1125;
            attributes.ProductID = board.ProductId;
            return true;
        }

        public static bool HidD_GetPreparsedData(SafeFileHandle hidDeviceObject, out IntPtr preparsedData)
        {
            preparsedData = hidDeviceObject.DangerousGetHandle();
            return BoardOf(hidDeviceObject) != null;
        }

        public static bool HidD_FreePreparsedData(IntPtr preparsedData)
        {
            return true;
        }

        /// <summary>
        /// Reports are report ID 0 and 64 bytes, both ways.
        /// </summary>
        public static bool HidP_GetCaps(IntPtr preparsedData, out HIDP_CAPS capabilities)
        {
            capabilities = new HIDP_CAPS { InputReportByteLength = 65, OutputReportByteLength = 65, Reserved = new ushort[17] };
            return true;
        }

        /// <summary>
        /// Handles don't own their value: it is the board's index plus one, and -1 where no board
        /// has the path.
        /// </summary>
        public static SafeFileHandle CreateFile(string fileName, FileAccess desiredAccess, FileShare shareMode, int securityAttributes,
                                                FileMode creationDisposition, FileOptions flagsAndAttributes, IntPtr templateFile)
        {
            int index = Boards.FindIndex(board => board.Path == fileName);
            return new SafeFileHandle(new IntPtr(index < 0 ? -1 : index + 1), false);
        }

        /// <summary>
        /// Completes at once when a reply waits; else the read stays pending with error 997 until
        /// the board replies.
        /// </summary>
        public static bool ReadFile(SafeFileHandle file, byte[] buffer, int numberOfBytesToRead, IntPtr numberOfBytesRead,
                                    ref NativeOverlapped overlapped)
        {
            if (BoardOf(file).Read(buffer, overlapped.EventHandle))
                return true;
            Mono_Posix_Stdlib_SetLastError(ErrorIoPending);
            return false;
        }

        public static bool WriteFile(SafeFileHandle file, byte[] buffer, int numberOfBytesToWrite, IntPtr numberOfBytesWritten,
                                     ref NativeOverlapped overlapped)
        {
            BoardOf(file).Write(buffer);
            SetEvent(overlapped.EventHandle);
            return true;
        }

        /// <summary>
        /// Ends every read still pending on the board, as cancelled: its event is set, its buffer left as
        /// it was.
        /// </summary>
        public static bool CancelIo(SafeFileHandle file)
        {
            BoardOf(file).Cancel();
            return true;
        }

        public static bool DeviceIoControl(SafeFileHandle device, int ioControlCode, byte[] inBuffer, int inBufferSize,
                                           byte[] outBuffer, int outBufferSize, IntPtr bytesReturned, ref NativeOverlapped overlapped)
        {
            SetEvent(overlapped.EventHandle);
            return true;
        }

        /// <summary>
        /// A bootloader: 'W' fills the 512-byte page buffer at a little-endian offset, 'P' programs
        /// it at a little-endian flash address, 'V' gives the build, 'G' starts the application.
        /// The SAM E70 also reads flash back with 'R' and takes 'N'.
        /// </summary>
        class Board
        {
            public readonly ushort ProductId;
            public readonly string Path;
            readonly int _build;
            readonly byte[] _page = new byte[512];
            byte[] _flash = new byte[0];
            readonly Queue<byte[]> _replies = new Queue<byte[]>();
            // Reads still pending take the replies in the order they were posted, as Windows' do.
            readonly Queue<(byte[] Buffer, IntPtr Event)> _pendingReads = new Queue<(byte[] Buffer, IntPtr Event)>();

            public Board(ushort productId, int build, string path)
            {
                ProductId = productId;
                _build = build;
                Path = path;
            }

            public bool Read(byte[] buffer, IntPtr eventHandle)
            {
                lock (this)
                {
                    if (_replies.Count > 0)
                    {
                        _replies.Dequeue().CopyTo(buffer, 0);
                        return true;
                    }
                    _pendingReads.Enqueue((buffer, eventHandle));
                    return false;
                }
            }

            public void Cancel()
            {
                lock (this)
                {
                    while (_pendingReads.Count > 0)
                        SetEvent(_pendingReads.Dequeue().Event);
                }
            }

            public void Write(byte[] report)
            {
                lock (this)
                {
                    byte[] reply = Execute((char)report[1], report);
                    if (reply == null)
                        return;
                    var input = new byte[65];
                    Array.Copy(reply, 0, input, 1, Math.Min(reply.Length, 64));
                    if (_pendingReads.Count == 0)
                    {
                        _replies.Enqueue(input);
                        return;
                    }
                    var read = _pendingReads.Dequeue();
                    input.CopyTo(read.Buffer, 0);
                    SetEvent(read.Event);
                }
            }

            byte[] Execute(char command, byte[] report)
            {
                switch (command)
                {
                    case 'V':
                        string version = ProductId == SamE70ProductId ? _build.ToString("X") : "434F4C" + _build.ToString("X2");
                        return Encoding.ASCII.GetBytes(version);
                    case 'W':
                        int offset = report[2] | report[3] << 8;
                        Array.Copy(report, 4, _page, offset, Math.Min(60, _page.Length - offset));
                        return new[] { (byte)command };
                    case 'P':
                        int address = BitConverter.ToInt32(report, 2);
                        if (_flash.Length < address + _page.Length)
                            Array.Resize(ref _flash, address + _page.Length);
                        _page.CopyTo(_flash, address);
                        return new[] { (byte)command };
                    case 'R' when ProductId == SamE70ProductId:
                        var flash = new byte[64];
                        int start = BitConverter.ToInt32(report, 2);
                        if (start < _flash.Length)
                            Array.Copy(_flash, start, flash, 0, Math.Min(64, _flash.Length - start));
                        return flash;
                    default:
                        return null;
                }
            }
        }
    }
}
