/*
 * One position fix: a numeric timestamp plus latitude and longitude, with a read-only UTC view of
 * the timestamp.
 */
namespace CloudExport.DBLayer.Entities
{
    using CloudExport.Common.Extensions;

    public class GPSData
    {
        public long Timestamp { get; set; }

        /// <summary>
        /// Derived from Timestamp by ToUtcDateTime on every read, so changing Timestamp changes
        /// this value too.
        /// </summary>
        public DateTime TimestampUtc => Timestamp.ToUtcDateTime();
        /// <summary>
        /// Gets/sets latitude in degrees
        /// </summary>
        public double Latitude { get; set; }
        /// <summary>
        /// Gets/sets longitude in degrees
        /// </summary>
        public double Longitude { get; set; }

        public GPSData()
        {
            
        }

        public GPSData(long timestamp, double latitude, double longitude)
        {
            Timestamp = timestamp;
            Latitude = latitude;
            Longitude = longitude;
        }
    }
}
