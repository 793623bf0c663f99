using CloudExport.DBLayer.Entities;

namespace CloudExport.DBLayer.Repositories.Interfaces;

public interface IUnitRepository
{

    //
    // Summary:
    //     Read unit represented by connection parameter
    //
    // Parameters:
    //   connection:
    //     connection string (c1,t3,e2 ..)
    //
    // Returns:
    //     Unit instance or null if unit doesn't exist
    Task<Unit?> ReadUnitByConnection(string connection);

    //
    // Summary:
    //     Read unit list in db. If jobId is passed, only unit, who belongs to this job
    //     is read.
    //
    // Parameters:
    //   jobId:
    //     Id of job, where unit data are stored
    //
    // Returns:
    //     Unit list
    Task<IEnumerable<Unit>?> ReadUnitList(int? jobId = null);
}
