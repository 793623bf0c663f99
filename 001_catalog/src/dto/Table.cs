/*
 * Stored table shape: the item list that each table file serializes to.
 */
using System.Collections.Generic;

namespace catalog.dto
{
    public class Table
    {
        public List<TableItem> Items { get; set; } = new() ;
    }
}
