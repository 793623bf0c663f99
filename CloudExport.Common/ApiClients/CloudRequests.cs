/*
 * Request bodies and the generic answer wrapper that DmsCloudApiClient sends to and reads from the
 * DMS cloud web API, as web-style (camelCase) JSON. A job request nests its units, and each unit
 * nests its channels, so one CreateJobRequest can carry a whole tree. CreateUnitsRequest adds
 * units to an existing job by its cloud JobId. Channel and GPS data are posted as lists of these
 * rows, and job properties travel both ways as CloudJobPropertyRequest.
 */
using System;
using System.Collections.Generic;

namespace CloudExport.Common.ApiClients
{
    /// <summary>
    /// Answer of the DMS cloud: whether it succeeded and its item
    /// </summary>
    public class ApiResponse<T>
    {
        public bool IsSuccessful { get; set; }
        /// <summary>
        /// Payload of the answer; it stays at the default of T when the JSON carries no item.
        /// </summary>
        public T Item { get; set; }
        public string Message { get; set; }
    }

    public class CreateJobRequest
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? StopTime { get; set; }
        public int JobType { get; set; }
        public string TimeZone { get; set; }
        public string LicenseId { get; set; }
        public Guid CompanyId { get; set; }
        /// <summary>
        /// Starts as an empty list, so a job built without units serializes its units as an empty
        /// array instead of null.
        /// </summary>
        public List<CreateUnitRequest> Units { get; set; } = new List<CreateUnitRequest>();
    }

    public class CreateUnitRequest
    {
        public int DmsId { get; set; }
        public string Connection { get; set; }
        public string Name { get; set; }
        public string UId { get; set; }
        public List<CreateChannelRequest> Channels { get; set; } = new List<CreateChannelRequest>();
    }

    public class CreateChannelRequest
    {
        public int DmsId { get; set; }
        public string ChannelUId { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public bool RequiresSpecialPrivileges { get; set; }
    }

    public class CreateUnitsRequest
    {
        /// <summary>
        /// Cloud id of the job; DmsCloudApiClient.CreateUnitsAsync also puts it into the URL, not
        /// only into the body.
        /// </summary>
        public int JobId { get; set; }
        public List<CreateUnitRequest> Units { get; set; } = new List<CreateUnitRequest>();
    }

    public class CreateChannelDataRequest
    {
        public int ChannelId { get; set; }
        public long Timestamp { get; set; }
        /// <summary>
        /// A float, so a value is sent with single precision, about seven significant digits.
        /// </summary>
        public float Value { get; set; }
    }

    public class CreateGpsDataRequest
    {
        public long Timestamp { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string LicenseId { get; set; }
    }

    public class CloudJobPropertyRequest
    {
        public int DmsId { get; set; }
        public int JobId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Key { get; set; }
        public long ModificationDateTime { get; set; }
        public bool Internal { get; set; }
        public bool IsDeleted { get; set; }
        public bool RequiresSpecialPrivileges { get; set; }
    }

    public class CreateJobPropertiesRequest
    {
        /// <summary>
        /// PostJobPropertiesAsync takes the job id for its URL from the first entry of this list;
        /// with an empty list the URL carries 0.
        /// </summary>
        public List<CloudJobPropertyRequest> JobProperties { get; set; } = new List<CloudJobPropertyRequest>();
    }
}
