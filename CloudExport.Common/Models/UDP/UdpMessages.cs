/*
 * Messages exchanged over UDP, each carrying a MessageType that names its kind, such as a request
 * or a discover response.
 */
using CloudExport.Common.Enums;
using System.Text.Json.Serialization;

namespace CloudExport.Common.Models.UDP
{
    public class BaseMessage
    {
        public MessageTypes MessageType { get; set; }
    }

    public class RequestMessage : BaseMessage
    {
        /// <summary>
        /// System.Text.Json uses this parameterless constructor when reading requests.
        /// </summary>
        public RequestMessage()
        {
        }

        public RequestMessage(MessageTypes messageType)
        {
            MessageType = messageType;
        }
    }

    /// <summary>
    /// Answer of a device to a discover request
    /// </summary>
    public class DiscoverResponse : BaseMessage
    {
        public string DeviceName { get; set; } = string.Empty;
        public string HardwareCode { get; set; } = string.Empty;
        public string LicenseId { get; set; } = string.Empty;
        public string LicenseName { get; set; } = string.Empty;
        public bool AppConfigExists { get; set; }

        public DiscoverResponse()
        {
            MessageType = MessageTypes.DiscoverResponse;
        }

        /// <summary>
        /// System.Text.Json builds the object through this constructor, matching parameters to
        /// properties by name; the chained this() sets MessageType first.
        /// </summary>
        [JsonConstructor]
        public DiscoverResponse(string deviceName, string hardwareCode, string licenseId, string licenseName, bool appConfigExists) : this()
        {
            DeviceName = deviceName;
            HardwareCode = hardwareCode;
            LicenseId = licenseId;
            LicenseName = licenseName;
            AppConfigExists = appConfigExists;
        }
    }
}
