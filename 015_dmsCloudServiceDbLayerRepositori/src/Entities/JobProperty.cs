/*
 * Holds one row of a job's property table: a name, value and key, with nullable Internal and
 * IsDeleted flags and a non-null UTC modification time.
 */
using System;

namespace dmsCloudService.DbLayer.Entities
{
    /// <summary>
    /// Row of [{job}_JobProperties]
    /// </summary>
    public class JobProperty
    {
        public int Id { get; set; }

        public string Property_Name { get; set; }

        public string Property_Value { get; set; }

        public string Property_Key { get; set; }

        public bool? Internal { get; set; }

        public bool? IsDeleted { get; set; }

        public DateTime ModificationDateTimeUTC { get; set; }
    }
}
