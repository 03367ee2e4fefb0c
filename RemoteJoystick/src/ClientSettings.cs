namespace RemoteJoystick
{
    /// <summary>
    /// Kept in RemoteClient.conf; the defaults point at the host's remote service on this machine.
    /// </summary>
    public class ClientSettings
    {
        public bool AutoConnect { get; set; }
        public string ServerAddress { get; set; } = "127.0.0.1";
        public int ServerPort { get; set; } = 28002;
    }
}
