namespace ServerApi
{
    /// <summary>The proxy the server clients go through: the system's, or a manual host and port with optional credentials.</summary>
    public class ProxyConfig
    {
        public ProxySource Source { get; set; }
        public string Host { get; set; }
        public string Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
