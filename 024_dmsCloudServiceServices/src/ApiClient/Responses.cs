/*
 * Data shapes exchanged with the cloud API, used both for deserialized replies and for request
 * bodies built by DmsCloudApiClient. Units, channels, events and job properties carry the cloud Id
 * or only the local DmsId next to their data. Event and property times are longs filled from
 * DateTimeProvider.ToUnixTime; job start and stop stay DateTime values.
 */
using System;
using System.Collections.Generic;
using dmsCloudService.Common.Enums;

namespace dmsCloudService.ApiClient.Responses
{
    public class CloudJobResponse
    {
        public int Id { get; set; }

        public string Identifier { get; set; }

        /// <summary>
        /// Identifier of the job in the DMS database that it came from (prefix of its local tables)
        /// </summary>
        public string StandardIdentifier { get; set; }

        public string Name { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? StopTime { get; set; }

        public string TimeZone { get; set; }

        public JobType JobType { get; set; }

        public string LicenseId { get; set; }

        /// <summary>
        /// May arrive null; ToApiRequest treats null as an empty list.
        /// </summary>
        public List<CloudUnitResponse> Units { get; set; }
    }

    public class CloudUnitResponse
    {
        public int Id { get; set; }

        /// <summary>
        /// Local id; when built by ToCloudUnit, Id stays 0 and only this is set.
        /// </summary>
        public int DmsId { get; set; }

        public string Connection { get; set; }

        public string Name { get; set; }

        public string NameUser { get; set; }

        public string UId { get; set; }

        public List<CloudChannelResponse> Channels { get; set; }
    }

    public class CloudChannelResponse
    {
        public int Id { get; set; }

        public int DmsId { get; set; }

        public string Name { get; set; }

        public string Unit { get; set; }

        public string NameUser { get; set; }

        public bool RequiresSpecialPrivileges { get; set; }

        /// <summary>
        /// Kept as text and copied unchanged into ExportChannelRequestApi.
        /// </summary>
        public string LastProcessed { get; set; }
    }

    public class FullJobChannelDataResponse
    {
        /// <summary>
        /// Set when the cloud asks to retry later
        /// </summary>
        public int? DelaySeconds { get; set; }

        /// <summary>
        /// Long timestamp returned beside the channel rows.
        /// </summary>
        public long LastProcessedTimestampUtc { get; set; }

        public List<ChannelDataResponse> Channels { get; set; }
    }

    public class ChannelDataResponse
    {
        /// <summary>
        /// Connection of the unit
        /// </summary>
        public string UnitCode { get; set; }

        public string Name { get; set; }

        public long Timestamp { get; set; }

        public double Value { get; set; }
    }

    public class CloudEventsResponse
    {
        public List<CloudEventResponse> Events { get; set; }

        /// <summary>
        /// Same type as the lastModification query value of the paged event request.
        /// </summary>
        public long LastModification { get; set; }
    }

    public class CloudEventResponse
    {
        public int DmsId { get; set; }

        public long Timestamp { get; set; }

        public string Text { get; set; }

        public string Parameters { get; set; }

        /// <summary>
        /// PostEvents writes 0 here when the local event has no type.
        /// </summary>
        public EventType Type { get; set; }

        /// <summary>
        /// PostEvents writes "inactive" for local state 1 and "active" otherwise.
        /// </summary>
        public string EventState { get; set; }

        public string MessageCode { get; set; }

        public string SenderMessageId { get; set; }

        public string SenderName { get; set; }

        public string SenderUId { get; set; }

        /// <summary>
        /// 0 when the local event had no sender time.
        /// </summary>
        public long SenderDateTimeUtc { get; set; }

        public long ModificationDateTimeUtc { get; set; }

        public bool IsDeleted { get; set; }
    }

    public class CloudJobPropertiesResponse
    {
        public List<CloudJobPropertyResponse> JobProperties { get; set; }

        /// <summary>
        /// Same type as the lastModification query value of the paged properties request.
        /// </summary>
        public long LastModification { get; set; }
    }

    public class CloudJobPropertyResponse
    {
        public int DmsId { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }

        public string Key { get; set; }

        public bool Internal { get; set; }

        public bool IsDeleted { get; set; }

        public long ModificationDateTimeUtc { get; set; }
    }

    public class DatabaseInfoResponse
    {
        public int JobsCount { get; set; }
    }

    public class OneJobPasswordResponse
    {
        public string Password { get; set; }
    }
}
