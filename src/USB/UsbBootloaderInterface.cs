/*
 * Base class for bootloaders reached as a HID device, holding one lazily opened handle that every
 * send method reuses through EnsureDeviceIsOpen. Each exchange uses overlapped I/O signalled
 * through an event, with buffers pinned for the call; CancelPendingIo ends any unfinished
 * operation before the pins are released. SendAcknowledgedPacket posts a read before it writes, so
 * the device's reply lands in its buffer. A Win32 failure closes the handle, so the next call
 * reopens the device. Derived classes supply the product ID, the firmware steps and the image
 * type.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using static WelroNia.USB.HidApi;

namespace WelroNia.USB
{
    public abstract class UsbBootloaderInterface : IBootloaderInterface, IDisposable
    {
        SafeFileHandle _deviceHandle;
        const int _pageSize = 512;
        /// <summary>
        /// Payload bytes per HID report; each buffer below is one byte longer because byte 0
        /// carries the report ID.
        /// </summary>
        const int _maxPacketLength = 64;

        readonly BackgroundWorker _backgroundWorker;
        readonly StringBuilder _diagnostics;

        protected abstract ushort DeviceId { get; }

        public UsbBootloaderInterface(BackgroundWorker backgroundWorker, StringBuilder diagnostics)
        {
            _backgroundWorker = backgroundWorker;
            _diagnostics = diagnostics;
        }

        public bool IsDeviceConnected()
        {
            // Opens and at once releases a handle to the first matching device, without touching
            // _deviceHandle.
            using var device = HidHelpers.OpenDevice(0x1125, DeviceId, 1, _diagnostics);
            return device != null;
        }

        /// <summary>
        /// Keeps the current handle unless it is missing, closed (as after a Win32 error below) or
        /// invalid; it throws only when OpenDevice finds no matching instance and returns null.
        /// </summary>
        void EnsureDeviceIsOpen()
        {
            if (_deviceHandle != null && !_deviceHandle.IsClosed && !_deviceHandle.IsInvalid)
                return;

            _deviceHandle = HidHelpers.OpenDevice(0x1125, DeviceId, 1, _diagnostics);

            if (_deviceHandle == null)
                throw new DeviceCommsException("Can't find USB device", null);
        }

        /// <summary>
        /// Sends one command and waits up to 3 seconds for the device's next input report,
        /// returning its 64 payload bytes without the report ID; a read error or a timeout throws
        /// DeviceCommsException.
        /// </summary>
        public byte[] SendAcknowledgedPacket(byte[] packetData)
        {
            EnsureDeviceIsOpen();

            byte[] readBuffer = new byte[1 + _maxPacketLength];

            using var eventResponse = new ManualResetEvent(false);

            var read = new NativeOverlapped();
            read.EventHandle = eventResponse.SafeWaitHandle.DangerousGetHandle();

            // Pin buffers...
            var pinnedReadBuffer = GCHandle.Alloc(readBuffer, GCHandleType.Pinned);
            var pinnedReadNative = GCHandle.Alloc(read, GCHandleType.Pinned);

            try
            {
                // Ensure there are no outstanding read requests
                bool ok;
                // ReadFile returns true while input reports are already queued, so the loop takes
                // them until a read stays pending; that pending read is the one the reply
                // completes, and a stale report can't be mistaken for the answer.
                do
                {
                    ok = ReadFile(_deviceHandle, readBuffer, readBuffer.Length, IntPtr.Zero, ref read);
                }
                while (ok);

                // Should receive 997 - "Overlapped I/O is still pending"
                if (Marshal.GetLastWin32Error() != 997)
                {
                    // The error is read before Close, which sets the last error again.
                    var error = new Win32Exception(Marshal.GetLastWin32Error());
                    _deviceHandle.Close();
                    throw new DeviceCommsException("UsbComms: Read error", error);
                }

                // The command goes out only after the read is posted, so a fast reply can't arrive
                // before a read is waiting for it.
                SendOutReport(packetData);

                if (eventResponse.WaitOne(3000, false))
                {
                    var result = new byte[_maxPacketLength];
                    Array.Copy(readBuffer, 1, result, 0, result.Length);
                    return result;
                }
            }
            finally
            {
                CancelPendingIo(eventResponse);
                pinnedReadNative.Free();
                pinnedReadBuffer.Free();
            }

            // Reached only when the wait times out, and by then the finally block has cancelled
            // the pending read.
            throw new DeviceCommsException("SendCommand: Read timeout", null);
        }

        /// <summary>
        /// Sends an 8-byte feature report through IOCTL_HID_SET_FEATURE, prefixed with report ID 0,
        /// and waits up to 2 seconds for the request to finish.
        /// </summary>
        public void SendSetFeature(byte[] packetData)
        {
            EnsureDeviceIsOpen();
            Debug.Assert(packetData.Length == 8);

            byte[] dataToSend = new byte[packetData.Length + 1];  // + 1 for report ID
            packetData.CopyTo(dataToSend, 1);

            using var eventResponse = new ManualResetEvent(false);

            var write = new NativeOverlapped();
            write.EventHandle = eventResponse.SafeWaitHandle.DangerousGetHandle();

            // Pin buffers...
            var pinnedWriteBuffer = GCHandle.Alloc(dataToSend, GCHandleType.Pinned);
            var pinnedWriteNative = GCHandle.Alloc(write, GCHandleType.Pinned);

            try
            {
                const int IOCTL_HID_SET_FEATURE = 0xb0191;

                bool ok = DeviceIoControl(_deviceHandle, IOCTL_HID_SET_FEATURE, dataToSend, dataToSend.Length, null, 0, IntPtr.Zero,
                                            ref write);

                if (!ok)
                {
                    // Should receive 997 - "Overlapped I/O is still pending"
                    if (Marshal.GetLastWin32Error() != 997)
                    {
                        var error = new Win32Exception(Marshal.GetLastWin32Error());
                        _deviceHandle.Close();
                        throw new DeviceCommsException("UsbComms: Write error", error);
                    }
                }

                if (!eventResponse.WaitOne(2000, false))
                    throw new DeviceCommsException("Write timeout", null);
            }
            finally
            {
                CancelPendingIo(eventResponse);
                pinnedWriteNative.Free();
                pinnedWriteBuffer.Free();
            }
        }

        /// <summary>
        /// Writes one output report made of report ID 0 and then packetData, zero-padded to 64
        /// bytes; a packet longer than 64 bytes makes CopyTo throw ArgumentException. It waits up
        /// to 2 seconds for the write only, not for any reply.
        /// </summary>
        public void SendOutReport(byte[] packetData)
        {
            EnsureDeviceIsOpen();

            byte[] dataToSend = new byte[1 + _maxPacketLength];
            packetData.CopyTo(dataToSend, 1);

            using var eventResponse = new ManualResetEvent(false);

            var write = new NativeOverlapped();
            write.EventHandle = eventResponse.SafeWaitHandle.DangerousGetHandle();

            // Pin buffers...
            var pinnedWriteBuffer = GCHandle.Alloc(dataToSend, GCHandleType.Pinned);
            var pinnedWriteNative = GCHandle.Alloc(write, GCHandleType.Pinned);

            try
            {
                bool ok = WriteFile(_deviceHandle, dataToSend, dataToSend.Length, IntPtr.Zero, ref write);

                if (!ok)
                {
                    // Should receive 997 - "Overlapped I/O is still pending"
                    if (Marshal.GetLastWin32Error() != 997)
                    {
                        var error = new Win32Exception(Marshal.GetLastWin32Error());
                        _deviceHandle.Close();
                        throw new DeviceCommsException("UsbComms: Write error", error);
                    }
                }

                if (!eventResponse.WaitOne(2000, false))
                    throw new DeviceCommsException("Write timeout", null);
            }
            finally
            {
                CancelPendingIo(eventResponse);
                pinnedWriteNative.Free();
                pinnedWriteBuffer.Free();
            }
        }

        /// <summary>
        /// An overlapped read or write that hasn't ended (a timeout, or a failure after it was
        /// posted) is cancelled, and its end waited for, before its buffer, overlapped struct and
        /// event are let go. A closed handle has had its I/O cancelled already.
        /// </summary>
        void CancelPendingIo(WaitHandle completion)
        {
            // WaitOne(0) only tests whether the operation has already completed, so the normal
            // path doesn't block.
            if (_deviceHandle.IsClosed || completion.WaitOne(0, false))
                return;
            CancelIo(_deviceHandle);
            completion.WaitOne();
        }

        public void Dispose()
        {
            _deviceHandle?.Dispose();
        }

        protected void ReportStatus(string newStatus)
        {
            ReportStatus(newStatus, 0, 1);
        }

        /// <summary>
        /// Progress is 100 * position / length in integer arithmetic, so page 1024 of 2048 gives
        /// 50; length must be non-zero, and a null worker makes the call do nothing.
        /// </summary>
        protected void ReportStatus(string newStatus, int position, int length)
        {
            _backgroundWorker?.ReportProgress(100 * position / length, newStatus);
        }

        public abstract void ReprogramFirmware(byte[] firmware);
        public abstract void RunApplication();
        public abstract int ReadVersion();

        /// <summary>
        /// Uses the backgroundWorker argument, not the one given to the constructor, and reports
        /// 'Connected' or 'Not connected' at 0 percent; the loop runs at least once, so a zero
        /// timeout still tries one open.
        /// </summary>
        public bool TryConnectToBootloader(TimeSpan timeout, BackgroundWorker backgroundWorker)
        {
            // EnsureDeviceIsOpen throws when no device is found; the device is looked for again
            // until it is found or the timeout has passed.
            var timeoutTime = DateTime.UtcNow.Add(timeout);
            do
            {
                try
                {
                    EnsureDeviceIsOpen();
                }
                catch (DeviceCommsException)
                {
                    Thread.Sleep(250);
                }
            }
            while (_deviceHandle == null && DateTime.UtcNow < timeoutTime);

            if (_deviceHandle != null)
            {
                backgroundWorker.ReportProgress(0, "Connected");
                return true;
            }

            backgroundWorker.ReportProgress(0, "Not connected");
            return false;
        }

        public abstract ImageType DeviceType { get; }
    }
}
