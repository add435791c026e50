/*
 * Signals a failed exchange with a device; DoUsbVersionCheck catches it and copies diagnostics to
 * the clipboard.
 */
using System;

namespace WelroNia.USB {
    public class DeviceCommsException : Exception {
        public DeviceCommsException(string message) : base(message) {
        }

        public DeviceCommsException(string message, Exception innerException)
            : base(message, innerException) {
        }
    }
}
