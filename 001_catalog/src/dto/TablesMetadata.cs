/*
 * Root of the metadata file: the list of per-table metadata entries.
 */
using System.Collections.Generic;

namespace catalog.dto
{
    public class TablesMetadata
    {
        public List<TableMetadata> Items { get; set; } = new();
    }
}
