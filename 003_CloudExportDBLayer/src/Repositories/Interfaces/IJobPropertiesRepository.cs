using CloudExport.DBLayer.Entities;

namespace CloudExport.DBLayer.Repositories.Interfaces;

public interface IJobPropertiesRepository
{
    //
    // Summary:
    //     Read job properties in db. If jobId is passed, only properties, which belong to
    //     this job are read.
    //
    // Parameters:
    //   jobId:
    //     Id of job, where properties are stored
    //
    // Returns:
    //     JobProperty list
    Task<IEnumerable<JobProperty>?> ReadJobProperties(int? jobId = null);


    //
    // Summary:
    //     Read all jobProperties defined by given jobIdentifier in general and props
    //     that are newer than lastProcessedDateTime
    //
    // Parameters:
    //   jobIdentifier: - Filter by job
    //   lastProcessedDateTime: 
    //     - Filter by lastUpdated for get last properties for given job
    //     
    //
    // Returns:
    //     JobProperty list
    Task<IEnumerable<JobProperty>?> GetNewerByJobIdentifier(int jobIdentifier, long lastProcessedDateTime);

}
