using System;
using System.ComponentModel;

namespace WelroNia
{
    /// <summary>
    /// A connection to a unit's bootloader, over a serial port or USB.
    /// </summary>
    public interface IBootloaderInterface
    {
        bool TryConnectToBootloader(TimeSpan timeout, BackgroundWorker backgroundWorker);
        ImageType DeviceType { get; }
        int ReadVersion();
        void ReprogramFirmware(byte[] firmware);
        void RunApplication();
    }
}
