/*
 * Holds the FTP server address, user name and password, each starting as an empty string.
 */
namespace BusManager.Modeli
{
    public class FTPConfig
    {
        public string Server { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }
}
