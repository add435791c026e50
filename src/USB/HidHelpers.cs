/*
 * Finds and opens HID devices through SetupAPI and the HID driver calls imported from HidApi.
 * OpenDevice gets a present-device list for the HID interface class and walks it by index with
 * FindHIDDevice. It filters each path by vendor and product ID with DeviceHasSpecifiedVidPid, then
 * opens the requested matching instance for overlapped I/O. Each device-info list opened here is
 * released through CloseDeviceInfo in a finally block. GetHidDiagnostics makes a similar walk that
 * only builds a text report, and ReadDeviceCaps reads the capability record of a device that is
 * already open.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using static WelroNia.USB.HidApi;

namespace WelroNia.USB
{
    static class HidHelpers
    {
        /// <summary>
        /// Returns a SetupAPI device-info list for the HID interface class, which the caller owns
        /// and must release with CloseDeviceInfo; with bIncludeNonPresent false only devices
        /// currently present are listed.
        /// </summary>
        static IntPtr OpenDeviceInfo(bool bIncludeNonPresent)
        {
            Guid HidGuid;
            HidD_GetHidGuid(out HidGuid);
            uint flags = (uint)DIGCF.DIGCF_DEVICEINTERFACE;

            if (!bIncludeNonPresent)
                flags |= (uint)DIGCF.DIGCF_PRESENT;


            IntPtr hDeviceInfo = SetupDiGetClassDevs(ref HidGuid, null, IntPtr.Zero, flags);

            // SetupDiGetClassDevs signals failure with INVALID_HANDLE_VALUE (-1), not zero, so
            // that is the value tested before the last Win32 error is wrapped.
            if (hDeviceInfo == new IntPtr(-1))
                throw new DeviceCommsException("Couldn't open USB device tree", new Win32Exception(Marshal.GetLastWin32Error()));

            return hDeviceInfo;
        }

        internal static void CloseDeviceInfo(IntPtr hDeviceInfo)
        {
            SetupDiDestroyDeviceInfoList(hDeviceInfo);
        }

        /// <summary>
        /// Returns false only once SetupDiEnumDeviceInterfaces fails at deviceIndex, which ends the
        /// caller's loop; a failed detail read still returns true with an empty devicePath, so
        /// callers skip that index and go on to the next.
        /// </summary>
        static bool FindHIDDevice(IntPtr hDeviceInfo, int deviceIndex, out String devicePath, out SP_DEVINFO_DATA devInfoData, StringBuilder diagnostics)
        {
            Guid HidGuid;
            HidD_GetHidGuid(out HidGuid);
            var deviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();
            deviceInterfaceData.cbSize = (uint)Marshal.SizeOf(deviceInterfaceData);

            if (SetupDiEnumDeviceInterfaces(hDeviceInfo, IntPtr.Zero, ref HidGuid, (uint)deviceIndex, out deviceInterfaceData))
            {
                devInfoData = new SP_DEVINFO_DATA();
                devInfoData.cbSize = (uint)Marshal.SizeOf(devInfoData);
                uint detailDataSize;

                var deviceInterfaceDetail = new SP_DEVICE_INTERFACE_DETAIL_DATA();

                // cbSize covers only a 4-byte size field plus one character, not the whole struct,
                // because SetupAPI expects the size of the record's fixed header here; the buffer
                // size, 256, is passed separately.
                deviceInterfaceDetail.cbSize = (uint)(4 + Marshal.SystemDefaultCharSize);         // Trust me

                if (!SetupDiGetDeviceInterfaceDetail(hDeviceInfo, ref deviceInterfaceData, ref deviceInterfaceDetail, 256,
                                                        out detailDataSize, ref devInfoData))
                {
                    diagnostics.AppendLine(string.Format("Device {0}: SetupDiGetDeviceInterfaceDetail failed, skipping to next",
                                                            deviceIndex));
                    devicePath = "";
                    return true;
                }

                devicePath = deviceInterfaceDetail.DevicePath;
                return true;
            }

            devicePath = "";
            devInfoData = new SP_DEVINFO_DATA();
            return false;
        }

        /// <summary>
        /// Opens the path for exclusive read/write just long enough to read its HID attributes. A
        /// failure to open or to read attributes counts as no match, so such a device is skipped
        /// rather than raising an error, and each outcome is logged to diagnostics.
        /// </summary>
        static bool DeviceHasSpecifiedVidPid(string devicePath, ushort vendorId, ushort productId, StringBuilder diagnostics)
        {
            var hDevice = CreateFile(devicePath, FileAccess.ReadWrite, FileShare.None, 0, FileMode.Open, FileOptions.None, IntPtr.Zero);

            if (hDevice.IsInvalid)
            {
                diagnostics.AppendLine("Device " + devicePath + " - can't open for VID/PID check");
                return false;
            }

            diagnostics.AppendLine("Device " + devicePath + " - Opened for VID/PID check");

            try
            {
                var attributes = new HIDD_ATTRIBUTES();
                attributes.Size = (uint) Marshal.SizeOf(attributes);

                if (!HidD_GetAttributes(hDevice, ref attributes))
                {
                    diagnostics.AppendLine(string.Format("Device {0} - opened but can't read device attributes 0x{1:x}", devicePath,
                                                            Marshal.GetLastWin32Error()));
                    return false;
                }

                diagnostics.AppendLine(string.Format("Device {0} - Opened VID 0x{1:X04}, PID 0x{2:X04}", devicePath,
                                                        attributes.VendorID, attributes.ProductID));

                if (attributes.VendorID == vendorId && attributes.ProductID == productId)
                {
                    diagnostics.AppendLine("Device " + devicePath + " - Matched VID/PID");
                    return true;
                }

                diagnostics.AppendLine("Device " + devicePath + " - Non-matching VID/PID - ignoring");
                return false;
            }
            finally
            {
                // Runs on every return after a successful open; the path was opened with
                // FileShare.None, so a handle left open here would make OpenDevice's later
                // exclusive open of the same device fail.
                hDevice.Close();
            }
        }

        /// <summary>
        /// Same probe as DeviceHasSpecifiedVidPid, but returns a line of text for the diagnostics
        /// report; IDs 0x1 and 0xA2 come out as 'VendorID: 0x0001, ProductID: 0x00A2'.
        /// </summary>
        static string GetDeviceIdInfo(string devicePath)
        {
            var hDevice = CreateFile(devicePath, FileAccess.ReadWrite, FileShare.None, 0, FileMode.Open, FileOptions.None, IntPtr.Zero);

            if (hDevice.IsInvalid)
                return "Can't be opened";

            try
            {
                var attributes = new HIDD_ATTRIBUTES();
                attributes.Size = (uint)Marshal.SizeOf(attributes);

                if (!HidD_GetAttributes(hDevice, ref attributes))
                    return "Can't do GetAttributes";

                return string.Format("VendorID: 0x{0:X4}, ProductID: 0x{1:X4}", attributes.VendorID, attributes.ProductID);
            }
            finally
            {
                hDevice.Close();
            }
        }

        /// <summary>
        /// Returns the iInstance-th matching device, counting from 1, opened with FileShare.None
        /// and FileOptions.Asynchronous so callers can use overlapped I/O. With iInstance 2, the
        /// first match brings numMatchingDevices to 1 and is passed over, and the second reaches 2
        /// and is opened. Returns null when enumeration ends with fewer matches; if the final
        /// CreateFile fails, that invalid handle is returned and the error is only logged.
        /// </summary>
        internal static SafeFileHandle OpenDevice(ushort vendorId, ushort productId, int iInstance, StringBuilder diagnostics)
        {
            int numMatchingDevices = 0;

            SafeFileHandle result = null;
            IntPtr hDeviceInfo = OpenDeviceInfo(false);

            try
            {
                int deviceIndex = 0;

                String devicePath;
                SP_DEVINFO_DATA devInfoData;

                // The post-increment passes 0 on the first call, so indexes are tried from 0
                // upward until FindHIDDevice returns false.
                while (FindHIDDevice(hDeviceInfo, deviceIndex++, out devicePath, out devInfoData, diagnostics))
                {
                    if (string.IsNullOrEmpty(devicePath))
                    {
                        diagnostics.AppendLine("Skipping blank device path");
                        continue;
                    }
                    diagnostics.AppendLine("Found device path " + devicePath);

                    if (!DeviceHasSpecifiedVidPid(devicePath, vendorId, productId, diagnostics))
                        continue;

                    numMatchingDevices++;
                    diagnostics.AppendLine(string.Format("Device {0} has vid 0x{1:X}, pid 0x{2:X}", numMatchingDevices, vendorId, productId));

                    if (iInstance != numMatchingDevices)
                        continue;

                    result = CreateFile(devicePath, FileAccess.ReadWrite, FileShare.None, 0, FileMode.Open, FileOptions.Asynchronous, IntPtr.Zero);
                    if (result.IsInvalid)
                        diagnostics.AppendLine(string.Format("Failed to open {0}, error 0x{1:x8}", devicePath, Marshal.GetLastWin32Error()));
                    else
                        diagnostics.AppendLine("Opened " + devicePath + " OK");
                    // The loop stops at the requested instance whether or not it opened, so no
                    // later device is tried in its place.
                    break;
                }
            }
            finally
            {
                CloseDeviceInfo(hDeviceInfo);
            }

            return result;
        }

        /// <summary>
        /// Reads the capability record through the device's preparsed data, which is freed in the
        /// finally block whether HidP_GetCaps succeeds or not; either failure becomes a
        /// DeviceCommsException carrying the last Win32 error.
        /// </summary>
        internal static void ReadDeviceCaps(SafeFileHandle hDevice, out HIDP_CAPS hidCaps)
        {
            IntPtr preparsedData;

            if (!HidD_GetPreparsedData(hDevice, out preparsedData))
                throw new DeviceCommsException("Failed to get preparsed data", new Win32Exception(Marshal.GetLastWin32Error()));

            try
            {
                if (!HidP_GetCaps(preparsedData, out hidCaps))
                    throw new DeviceCommsException("Failed to devcaps", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            finally
            {
                HidD_FreePreparsedData(preparsedData);
            }
        }

        /// <summary>
        /// Builds a text report of the HID interfaces in the present-device list, enumerating
        /// inline rather than through FindHIDDevice so that each step's outcome, the path and the
        /// IDs from GetDeviceIdInfo are all written out.
        /// </summary>
        public static string GetHidDiagnostics()
        {
            StringBuilder result = new StringBuilder();
            Guid hidGuid;
            HidD_GetHidGuid(out hidGuid);

            IntPtr hDeviceInfo = OpenDeviceInfo(false);

            try
            {
                result.AppendLine(string.Format("HidGuid {0}", hidGuid));
                int deviceIndex = 0;

                // The scan normally ends at the break below, on the first index that
                // SetupDiEnumDeviceInterfaces rejects, and 1000 only bounds it; a failed detail
                // read skips just that index.
                for (; deviceIndex < 1000; deviceIndex++)
                {
                    result.AppendLine(string.Format("Checking device index {0}", deviceIndex));

                    var deviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();
                    deviceInterfaceData.cbSize = (uint)Marshal.SizeOf(deviceInterfaceData);

                    if (SetupDiEnumDeviceInterfaces(hDeviceInfo, IntPtr.Zero, ref hidGuid, (uint)deviceIndex, out deviceInterfaceData))
                    {
                        var devInfoData = new SP_DEVINFO_DATA();
                        devInfoData.cbSize = (uint)Marshal.SizeOf(devInfoData);
                        uint detailDataSize;

                        var deviceInterfaceDetail = new SP_DEVICE_INTERFACE_DETAIL_DATA();

                        deviceInterfaceDetail.cbSize = (uint)(4 + Marshal.SystemDefaultCharSize);         // Trust me

                        if (!SetupDiGetDeviceInterfaceDetail(hDeviceInfo, ref deviceInterfaceData, ref deviceInterfaceDetail, 256,
                                                                out detailDataSize, ref devInfoData))
                        {
                            result.AppendLine(string.Format("Device {0}: SetupDiGetDeviceInterfaceDetail failed", deviceIndex));
                            continue;
                        }

                        result.AppendLine(string.Format("Device {0}: found device with path '{1}'", deviceIndex,
                                                        deviceInterfaceDetail.DevicePath));
                        result.AppendLine(string.Format("Device {0}: {1}", deviceIndex, GetDeviceIdInfo(deviceInterfaceDetail.DevicePath)));
                    }
                    else
                    {
                        result.AppendLine(string.Format("Device {0}: SetupDiEnumDeviceInterfaces failed - completing scan", deviceIndex));
                        break;
                    }
                }
            }
            finally
            {
                CloseDeviceInfo(hDeviceInfo);
            }

            return result.ToString();
        }
    }
}
