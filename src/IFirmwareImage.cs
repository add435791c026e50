namespace WelroNia
{
    /// <summary>
    /// A firmware image in memory, with the build number read from it.
    /// </summary>
    public interface IFirmwareImage
    {
        byte[] FirmwareBytes { get; }
        int BuildNumber { get; }
    }
}
