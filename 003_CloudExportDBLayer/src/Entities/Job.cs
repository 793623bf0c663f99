/*
 * A job row with its units. JobType and DeletingState are stored as plain ints whose values follow
 * the nested JobTypes and DeletingStates enums, and JobRepository filters jobs on DeletingState
 * and on whether StopTime is null.
 */
namespace CloudExport.DBLayer.Entities
{
    public class Job
    {
        public enum JobTypes : int
        {
            Job,
            JobImported,
            JobSimulation,
            Unit,
            Location,
            MPC,
            Job2,
            Unit2,
            Location2,
            MPCUnits
        }

        public enum DeletingStates : int
        {
            None = 0,
            Deleting = 1,
            Deleted = 2
        }

        public int Id { get; set; }
        /// <summary>
        /// Every new instance, including one built by the parameterless constructor, starts with a
        /// fresh GUID string.
        /// </summary>
        public string JobId { get; set; } = Guid.NewGuid().ToString();      // This is used for cloud DB consistency
        public string Name { get; set; } = string.Empty;
        public DateTime StartTime { get; set; } = new DateTime();
        /// <summary>
        /// Null means the job has no stop time; JobRepository treats such jobs as live.
        /// </summary>
        public DateTime? StopTime { get; set; }
        public long SizeBytes { get; set; } = 0;
        public int JobType { get; set; } = 0;
        public int DeletingState { get; set; } = 0;
        public List<Unit> Units { get; set; } = new List<Unit>();

        public Job()
        {
            
        }

        public Job(string name, JobTypes jobType, List<Unit> units)
        {
            Name = name;
            StartTime = DateTime.UtcNow;
            // The enum is cast to its int value, so JobTypes.Unit is stored as 3.
            JobType = (int)jobType;
            Units = units;
        }
    }
}
