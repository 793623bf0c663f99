/*
 * Makes the HttpClient that calls a device's web API (027), which takes HTTP Basic authentication.
 * The user name and password come from the environment variables CLOUDEXPORT_API_USERNAME and
 * CLOUDEXPORT_API_PASSWORD unless a program sets them.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace CloudExport.Common.Extensions
{
    public static class HttpClientFactoryWithAuth
    {
        public static string Username { get; set; } = Environment.GetEnvironmentVariable("CLOUDEXPORT_API_USERNAME") ?? string.Empty;
        public static string Password { get; set; } = Environment.GetEnvironmentVariable("CLOUDEXPORT_API_PASSWORD") ?? string.Empty;

        public static HttpClient Create()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Username}:{Password}"));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
            return client;
        }
    }
}
