/*
 * A named key/value property tied to a job by the job's integer Id, with a Unix-style modification
 * time and two int flags.
 */
namespace CloudExport.DBLayer.Entities
{
    using CloudExport.Common.Extensions;

    public class JobProperty
    {
        public int Id { get; set; }
        public int JobId { get; set; }
        public long ModificationDateTime { get; set; } = 0;

        public DateTime ModificationDateTimeUtc => ModificationDateTime.ToUtcDateTime();
        public string Name { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string Key { get; set; } = string.Empty;
        /// <summary>
        /// Internal and IsDeleted hold 0 or 1 instead of bool; JobPropertiesRepository reads only
        /// rows with IsDeleted = 0.
        /// </summary>
        public int Internal { get; set; } = 0;
        public int IsDeleted { get; set; } = 0;

        public JobProperty()
        {
        }

        public JobProperty(int jobId, string name, string value, string key, bool isInternal = false)
        {
            JobId = jobId;
            Name = name;
            Value = value;
            Key = key;
            Internal = isInternal ? 1 : 0;
            // Stamped with the current UTC time in Unix form, which GetNewerByJobIdentifier
            // compares with > to find changed properties.
            ModificationDateTime = DateTime.UtcNow.ToUnixTime();
        }
    }
}
