namespace WelroNia
{
    /// <summary>
    /// Sends one text command to a unit and returns its reply line.
    /// </summary>
    public interface ICommandInterface
    {
        string SendAsciiCommand(string command);
    }
}
