/*
 * Request bodies of the service. An import request names a cloud job by id and identifier, and an
 * export request lists local job identifiers. The ExportJobDataRequestApi tree nests units by
 * connection and their channels, each channel carrying its last processed value as text.
 */
using System;
using System.Collections.Generic;

namespace dmsCloudService.Services.Requests
{
    public class ImportJobRequest
    {
        public int Id { get; set; }

        public string Identifier { get; set; }
    }

    public class ExportJobDataRequest
    {
        public IEnumerable<string> JobIdentifiers { get; set; }
    }

    /// <summary>
    /// A cloud job with the units and channels to export
    /// </summary>
    public class ExportJobDataRequestApi
    {
        public int Id { get; set; }

        public string Identifier { get; set; }

        public string Name { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? StopTime { get; set; }

        public List<ExportUnitRequestApi> Units { get; set; }
    }

    public class ExportUnitRequestApi
    {
        public int Id { get; set; }

        public string Connection { get; set; }

        public List<ExportChannelRequestApi> Channels { get; set; }
    }

    public class ExportChannelRequestApi
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string LastProcessed { get; set; }
    }
}
