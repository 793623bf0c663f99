using CloudExport.Common;
using CloudExport.DBLayer.Entities;

namespace CloudExport.DBLayer.Repositories.Interfaces;

public interface IJobRepository
{
    //
    // Summary:
    //     Get job count
    //
    // Returns:
    //     count of jobs 
    Task<int?> JobCountAll();

    //
    // Summary:
    //     Read all jobs in db
    //
    // Returns:
    //     Job list
    Task<IEnumerable<Job>?> ReadJobListAll();


    //
    // Summary:
    //     Read a job by id in db.
    //
    // Parameters:
    //   id:
    //     Job id in db
    //
    // Returns:
    //     job read by id Job
    Task<Job?> ReadJobById(int id);

    //
    // Summary:
    //     Read a all jobs without stop time in db
    //
    // Returns:
    //     Job list
    Task<IEnumerable<Job>?> ReadAllJobsWithoutStopTime();

    //
    // Summary:
    //     Get job count
    //
    // Returns:
    //     count of jobs/ null if exception occurs.
    Task<int?> JobCount();

    //
    // Summary:
    //     Read all jobs in db. If job is live, stoptime is generated as the time from
    //     readout.
    //
    // Returns:
    //     Job list
    Task<IEnumerable<Job>?> ReadJobList();

    //
    // Summary:
    //     Read jobs older than parameter dateTimeUtc
    //
    // Parameters:
    //   dateTimeUtc:
    //     reference UtcDateTime
    //
    // Returns:
    //     Job list
    Task<IEnumerable<Job>?> ReadJobListOlderThan(DateTime dateTimeUtc);

    //
    // Summary:
    //     Read new live jobs
    //
    // Parameters:
    //   dateTimeUtc:
    //     Reference UtcTime
    //
    // Returns:
    //     Job list
    Task<IEnumerable<Job>?> ReadNewLiveJobs(DateTime dateTimeUtc);

    //
    // Summary:
    //     Read all not deleted jobs newer than parameter dateTimeUtc If job is live,
    //     stoptime is generated as the time from readout
    //
    // Parameters:
    //   dateTimeUtc:
    //     Reference UtcTime
    //
    //   isAsc:
    //     True if sorted ascending; otherwise, false.
    //
    // Returns:
    //     Job list
    Task<IEnumerable<Job>?> ReadJobListNewerThan(DateTime dateTimeUtc,
                                                 bool isAsc = true);

    //
    // Summary:
    //     Read all completed jobs (have stopTime and dataSize > 0) Sort is by default
    //     ascending.
    //
    // Parameters:
    //   isAsc:
    //     True if sorted ascending; otherwise, false.
    //
    // Returns:
    //     Job list
    Task<IEnumerable<Job>?> ReadJobListCompleted(bool isAsc = true);

    //
    // Summary:
    //     Read all jobs marked as deleted or to be deleted
    Task<IEnumerable<Job>?> ReadJobListToDelete();
}
