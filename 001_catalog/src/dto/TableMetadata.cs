/*
 * One entry in the metadata file, with its flags defaulting to false and its time to DateTime's
 * default value.
 */
using System;

namespace catalog.dto
{
    public class TableMetadata
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public DateTime UpdatedAt { get; set; } = default(DateTime);
        public bool KeepLocalCopy { get; set; } = false;
        public bool ShowInDms { get; set; } = false;
    }
}
