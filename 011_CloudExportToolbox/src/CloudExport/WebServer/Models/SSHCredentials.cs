/*
 * Holds a user name and password, both defaulting to empty strings.
 */
namespace CloudExport.WebServer.Models
{
    public class SSHCredentials
    {
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }
}
