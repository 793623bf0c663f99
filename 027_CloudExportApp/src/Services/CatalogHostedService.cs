/*
 * Keeps local catalog tables in step with a remote catalog, running in the background and on
 * demand. After cloud initialization, the loop refreshes, then checks every 5 seconds and
 * refreshes again once 60 minutes have passed since lastUpdate. A refresh fetches remote table
 * metadata and compares it with the locally saved metadata, for items marked KeepLocalCopy only.
 * It downloads tables that are new, have a newer UpdatedAt, or no longer exist locally. The
 * metadata file is saved only when at least one table download succeeded.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CloudExport.App.Helpers;
using CloudExport.Common.ApiClients;
using Microsoft.Extensions.Logging;
using catalog;

namespace CloudExport.App.Services;

public class CatalogHostedService : BaseHostedService
{
    private readonly ILogger<CatalogHostedService> _logger;
    private readonly IDmsCloudApiClientNoRetry _dmsCloudApiClientNoRetry;
    private readonly InMemoryStorage _inMemoryStorage;
    private readonly Catalog _catalog;
    private readonly TimeSpan updateDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Set only after a refresh gets past its metadata fetch. While it stays at its default, each
    /// 5-second check breaks out at once, so a refresh that keeps throwing is retried about every 5
    /// seconds.
    /// </summary>
    private DateTime lastUpdate = default;

    public CatalogHostedService(
        ILogger<CatalogHostedService> logger,
        IDmsCloudApiClientNoRetry _dmsCloudApiClientNoRetry,
        InMemoryStorage inMemoryStorage,
        Catalog catalog)
        : base(logger)
    {
        _logger = logger;
        this._dmsCloudApiClientNoRetry = _dmsCloudApiClientNoRetry;
        _inMemoryStorage = inMemoryStorage;
        _catalog = catalog;
    }

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await _inMemoryStorage.WaitForCloudInitialization();

        await CatalogUpdater(cancellationToken);
    }

    private async Task CatalogUpdater(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await UpdateCatalogAsync();

            while (!cancellationToken.IsCancellationRequested)
            {
                // On cancellation, Delay throws TaskCanceledException, which ends ExecuteAsync
                // before the loop conditions are checked again.
                await Task.Delay(updateDelay, cancellationToken);
                // Example: with lastUpdate at 10:00, the first check after 11:00 breaks the loop,
                // so the refresh starts up to 5 seconds late.
                if (DateTime.UtcNow > lastUpdate.AddMinutes(60)) break;
            }
        }
    }

    public async Task UpdateCatalogAsync()
    {
        _logger.LogInformation($"Updating catalog...");

        try
        {
            var remoteCatalog = await _dmsCloudApiClientNoRetry.GetTablesMetadataFromCatalogAsync(_inMemoryStorage.GetHeaders());

            // A null or empty remote catalog skips the comparison, but lastUpdate is still set
            // below, so it counts as a finished refresh.
            if (remoteCatalog?.Items.Any() ?? false)
            {
                var localCatalog = await _catalog.ReadTablesMetadataAsync();

                // Check if local items are different from remote items
                bool updated = false;
                bool error = false;
                
                foreach (var item in remoteCatalog.Items)
                {
                    // Remote items without KeepLocalCopy are ignored, and any local entries for
                    // them stay as they are.
                    if (item.KeepLocalCopy)
                    {
                        // Entries are matched on exact Name, using the first local match.
                        var localIndex = localCatalog.Items.FindIndex(x => x.Name == item.Name);
                        if (localIndex == -1)
                        {
                            // New item - create table
                            var res = await UpdateTableAsync(item.Name, null);
                            
                            if (res)
                            {
                                localCatalog.Items.Add(item);
                                updated = true;
                            }
                            else
                                error = true;
                        }
                        else if (localCatalog.Items[localIndex].UpdatedAt < item.UpdatedAt)
                        {
                            // Updated item - recreate table
                            var res = await UpdateTableAsync(item.Name, localCatalog.Items[localIndex].UpdatedAt);

                            if (res)
                            {
                                localCatalog.Items[localIndex] = item;
                                updated = true;
                            }
                            else
                                error = true;
                        }
                        else
                        {
                            // Check if table was deleted and recreate it
                            var exist = _catalog.TableExists(item.Name);
                            if (!exist)
                            {
                                var res = await UpdateTableAsync(item.Name, null);
                                
                                if (res)
                                {
                                    localCatalog.Items[localIndex] = item;
                                    updated = true;
                                }
                                else
                                    error = true;
                            }
                        }
                    }
                }

                // Failed tables keep their old metadata entry, or get none, so the next refresh
                // tries them again.
                if (updated)
                {
                    await _catalog.SaveTablesMetadataAsync(localCatalog);

                    if (error)
                        _logger.LogWarning($"Catalog updated with errors");
                    else
                        _logger.LogInformation($"Catalog successfully updated");
                }
                else
                    _logger.LogInformation($"Catalog is up to date");
            }
            
            // This is reached even when some tables failed. Only an exception from the metadata
            // fetch, the local read or the save leaves lastUpdate unchanged.
            lastUpdate = DateTime.UtcNow;

        }
        catch (Exception ex)
        {
            _logger.LogError($"An error has occurred in CatalogUpdater. \n Message: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns false instead of throwing, so one failing table does not stop the remaining items in
    /// the caller's loop.
    /// </summary>
    private async Task<bool> UpdateTableAsync(string tableName, DateTime? lastUpdated)
    {
        try
        {
            var newData = await _dmsCloudApiClientNoRetry.GetTableFromCatalogAsync(
                tableName,
                _inMemoryStorage.GetHeaders(), 
                null, 
                null, 
                lastUpdated);
        
            _logger.LogInformation($"Catalog, updating table '{tableName}', new items: {newData.Items.Count}");
            await _catalog.UpdateTableAsync(tableName, newData);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError($"Catalog/UpdateTable error, table: '{tableName}'\n Message: " + ex.Message );
        }

        return false;
    }
}
