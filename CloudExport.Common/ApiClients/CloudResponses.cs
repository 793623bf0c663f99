/*
 * Shapes that DmsCloudApiClient reads back from the DMS cloud: a job with its units and their
 * channels, each carrying both the cloud Id and the DmsId it was created from, plus the last GPS
 * point and a job's properties.
 */
using System;
using System.Collections.Generic;

namespace CloudExport.Common.ApiClients
{
    public class CloudJobResponse
    {
        public int Id { get; set; }
        public string Identifier { get; set; }
        public string Name { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? StopTime { get; set; }
        /// <summary>
        /// Starts as an empty list, so an answer without a units field leaves an empty collection
        /// rather than null.
        /// </summary>
        public IEnumerable<CloudUnit> Units { get; set; } = new List<CloudUnit>();
    }

    public class CloudUnit
    {
        public int Id { get; set; }
        public int DmsId { get; set; }
        public string Name { get; set; }
        public IEnumerable<CloudChannel> Channels { get; set; } = new List<CloudChannel>();
    }

    public class CloudChannel
    {
        public int Id { get; set; }
        public int DmsId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Unix time (ms) of the last value the cloud holds
        /// </summary>
        public long LastProcessed { get; set; }
    }

    public class CloudGpsDataResponse
    {
        public long Timestamp { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class CloudJobPropertiesResponse
    {
        public IEnumerable<CloudJobPropertyRequest> JobProperties { get; set; } = new List<CloudJobPropertyRequest>();
        public long LastModification { get; set; }
    }
}
