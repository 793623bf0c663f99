/*
 * Holds one column's name, its raw JSON value and an optional type label.
 */
using Newtonsoft.Json.Linq;
using System;

namespace catalog.dto
{
    public class ItemDetails
    {
        public string ColName { get; set; } = string.Empty;
        public JToken? Value { get; set; }

        public string? Type { get; set; }
    }
}
