using System;
using System.Net.Http;
using System.Threading.Tasks;
using GuerrillaNtp;

namespace network
{
    public class Network
    {

        /// <summary>
        /// Returns true if a known server (status-host.example, google.com, or a cloud API endpoint) responds to a ping or to an HTTP GET request.
        /// </summary>
        public static async Task<bool> CheckInternetConnection()
        {
 
            if (await PingAsync("www.status-host.example")) return true;
            if (await PingAsync("www.google.com")) return true;
            if (await IsAPIAvailable("https://cloud-service.example/api/home")) return true;

            return false;
        }
        /// <summary>
        /// Returns true if one of DMSs API points as a Response
        /// </summary>
        public static async Task<bool> CheckIfOLMAvaillable(string url = "https://licence-service.example/api")
        {
            return await IsAPIAvailable(url);
        }
        /// <summary>
        /// Returns true if one of DMSs API points as a Response
        /// </summary>
        public static async Task<bool> CheckIfCloudAvaillable(string url = "https://cloud-service.example/api/home")
        {
            return await IsAPIAvailable(url);
        }
        /// <summary>
        /// https://stackoverflow.com/questions/11400301/how-to-create-asynchronous-method-to-ping-website-with-http-request-in-net/11401103#11401103
        /// </summary>
        public static async Task<bool> PingAsync(string url)
                {
                    try
                    {
                        using (var ping = new System.Net.NetworkInformation.Ping())
                        {
                            var pingReply = await ping.SendPingAsync(url, 500).ConfigureAwait(false);

                            return pingReply.Status == System.Net.NetworkInformation.IPStatus.Success;
                        }
                    }
                    catch
                    {

                        return false;
                    }
                }
        /// <summary>
        /// Skickar request och requester ska returnera något för att vara true
        /// </summary>
        public static async Task<bool> IsAPIAvailable(string url)
        {
            try
            {

                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) })
                {
                    var result = await client.GetStringAsync(url);

                    return !string.IsNullOrWhiteSpace(result);
                }
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Hämtar globala tiden i UTC
        /// </summary>
        public static async Task<DateTime?> GetDateTimeUTC()
        {
            try
            {
                NtpClient client = NtpClient.Default; // Or create a new instance to customise settings.
                var clock = await client.QueryAsync();

                return clock.UtcNow.UtcDateTime;
            }
            catch
            {
                return null;
            }

        }

    }
}
