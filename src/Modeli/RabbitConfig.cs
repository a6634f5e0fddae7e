/*
 * Host, port, user name, password and GUID for the Rabbit connection; Port starts at zero and the
 * text fields start empty.
 */
namespace BusManager.Modeli
{
    public class RabbitConfig
    {
        public string HostName { get; set; } = string.Empty;
        public int Port { get; set; } = 0;

        public string UserName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;

        public string GUID { get; set; } = string.Empty;
    }
}
