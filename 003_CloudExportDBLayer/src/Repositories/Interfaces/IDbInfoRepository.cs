/*
 * Contract for an asynchronous database size query, whose nullable result can carry no size.
 */
namespace CloudExport.DBLayer.Repositories.Interfaces;

public interface IDbInfoRepository
{
    Task<long?> GetDbSizeBytesAsync();
}
