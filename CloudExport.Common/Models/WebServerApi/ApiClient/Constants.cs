namespace CloudExport.Common.Models.WebServerApi.ApiClient
{
    public static class Constants
    {
        /// <summary>
        /// Port of the device's web API
        /// </summary>
        public const int API_PORT = 5000;
    }
}
