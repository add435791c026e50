namespace WelroNia
{
    /// <summary>
    /// The kind of unit a bootloader reports, and so the firmware image it takes.
    /// </summary>
    public enum ImageType
    {
        Cola,
        ColaXMega,
        Arm,
        IpOdu
    }
}
