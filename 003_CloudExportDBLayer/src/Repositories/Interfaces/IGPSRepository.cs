/*
 * Read-only access to stored GPS data: the latest record, or records past a timestamp with a
 * limit.
 */
using CloudExport.Common;
using CloudExport.Common.Models;
using CloudExport.DBLayer.Entities;

namespace CloudExport.DBLayer.Repositories.Interfaces;

public interface IGPSRepository
{
    Task<GPSData> ReadLastGPSCoords();
    /// <summary>
    /// Here the timestamp is a long, not a DateTime.
    /// </summary>
    Task<IEnumerable<GPSData>> ReadGPSCoordsGreaterThanTimestampWithLimit(long timestamp,
                                                                          int limit);
}
