/*
 * Holds the in-memory description of an export: a job, the unit ids involved, and per-tag blocks
 * that each track progress, completion and channel mappings, and hold their own cancellation
 * source.
 */
using CloudExport.DBLayer.Entities;
using System.Text.Json.Serialization;

namespace CloudExport.App.Models
{
    public class Export
    {
        public Guid Id { get; set; }  
        public List<int> UnitIds { get; set; } = new();  
        public int JobId { get; set; }  
        public Job? Job { get; set; }
        public List<ExportBlock> Blocks { get; set; } = new();  
        public int CloudJobId { get; set; }  
        public DateTime? StartTime { get; set; }  
        public string Timezone => "UTC";
        public bool IsInitialized { get; set; } = false;  
    }

    public class ExportBlock
    {
        public string Tag { get; set; } = string.Empty;
        public int JobId { get; set; }
        public long LastProcessed { get; set; }  
        public bool IsCompleted { get; set; } = false;

        /// <summary>
        /// The token source is left out of JSON so serialized blocks carry only data; each new
        /// block starts with a fresh, uncancelled source.
        /// </summary>
        [JsonIgnore]
        public CancellationTokenSource TokenSource { get; set; } = new CancellationTokenSource();
        public Dictionary<int, int> ChannelMappings { get; set; } = new Dictionary<int, int>();
    }

}
