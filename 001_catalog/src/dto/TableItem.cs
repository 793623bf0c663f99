/*
 * One table row keyed by Id, which UpdateTableAsync matches on; a non-null DeletedAt hides it from
 * listing.
 */
using System;
using System.Collections.Generic;

namespace catalog.dto
{
    public class TableItem
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public DateTime UpdatedAt { get; set; }
        public DateTime? DeletedAt { get; set; }
        public List<ItemDetails> Details { get; set; } = new();
    }
}
