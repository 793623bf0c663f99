/*
 * Request body naming only the job id of an export.
 */
using CloudExport.DBLayer.Entities;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;


namespace CloudExport.App.Models
{
    public class ExportRequest
    {
        public int JobId { get; set; }
    }
}
