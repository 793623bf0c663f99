/*
 * Keeps the proppant list that is loaded from and saved to a JSON file through Serialization.
 * ReadProppantList replaces the whole list and falls back to an empty one when deserialization
 * yields null. WriteToFile writes the list as it stands. The bulk density in the table's display
 * unit is left out of the JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace dmslib
{
    /// <summary>
    /// The proppant list (Globals.ProppantDataFilename, JSON)
    /// </summary>
    public class ProppantTableType
    {
        public List<ProppantType> Proppants = new List<ProppantType>();

        public void ReadProppantList(string path)
        {
            Proppants = Serialization.DeserializeObject<List<ProppantType>>(path) ?? new List<ProppantType>();
        }

        public void WriteToFile(string path)
        {
            Serialization.SerializeObject(path, Proppants);
        }

        public class ProppantType
        {
            public string Name { get; set; } = "";
            /// <summary>kg/l</summary>
            public double SpecificGravity { get; set; }
            /// <summary>kg/m³</summary>
            public double BulkDensity { get; set; }
            /// <summary>Bulk density in the unit the proppant table shows</summary>
            [JsonIgnore]
            public double BulkDensityInSelectedUnit { get; set; }

            public override string ToString()
            {
                // Only the name is returned, so anything that shows a proppant through ToString
                // shows its name.
                return Name;
            }
        }
    }
}
