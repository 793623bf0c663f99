/*
 * Exposes authorized HTTP endpoints under "api" that read catalog items held in local storage for
 * a named entity, either in full or in short form, and that trigger an immediate catalog refresh.
 * The refresh action calls the same CatalogHostedService that runs the periodic refresh in the
 * background, so both share that service's state. Each action catches any exception, logs it and
 * returns a bare 400 response, so the log is the only place the cause appears.
 */
using System;
using System.Threading.Tasks;
using CloudExport.App.Helpers;
using CloudExport.App.Services;
using CloudExport.Common.ApiClients;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using catalog;

namespace CloudExport.App.Controllers;

[Authorize]
[ApiController]
[Route("api")]
public class CatalogController : ControllerBase
{
    private readonly ILogger<CatalogController> _logger;
    private readonly IDmsCloudApiClientNoRetry _dmsCloudApiClientNoRetry;
    private readonly InMemoryStorage _inMemoryStorage;
    private readonly Catalog _catalog;
    private readonly CatalogHostedService _catalogUpdateService;

    public CatalogController(
         ILogger<CatalogController> logger,
         IDmsCloudApiClientNoRetry _dmsCloudApiClientNoRetry,
         InMemoryStorage inMemoryStorage,
         Catalog catalog,
         CatalogHostedService catalogUpdateService)
    {
        _logger = logger;
        this._dmsCloudApiClientNoRetry = _dmsCloudApiClientNoRetry;
        _inMemoryStorage = inMemoryStorage;
        _catalog = catalog;
        _catalogUpdateService = catalogUpdateService;
    }

    /// <summary>
    /// Get cached catalog items from local storage
    /// </summary>
    [HttpGet("catalog/{entity}")]
    public async Task<IActionResult> CatalogGetItems(string entity)
    {
        try
        {
            // Reads come only from the local Catalog; no remote call is made here, so results are
            // as fresh as the last successful refresh.
            var items = await _catalog.GetItemsAsync(entity);
            return Ok(items);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetItemFromCatalog error!");
            return BadRequest();
        }
    }

    /// <summary>
    /// Get cached catalog items short/compact id values
    /// </summary>
    [HttpGet("catalog/{entity}/short")]
    public async Task<IActionResult> CatalogGetItemsShort(string entity)
    {
        try
        {
            // Same lookup as CatalogGetItems, but through the Catalog's short-form query.
            var items = await _catalog.GetItemsShortAsync(entity);
            return Ok(items);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetItemFromCatalog error!");
            return BadRequest();
        }
    }
    
    /// <summary>
    /// The refresh runs inside the request, so the response waits for every table download.
    /// UpdateCatalogAsync catches and logs its own errors, so this action can return 200 even when
    /// tables were left unchanged. A successful run also resets the service's lastUpdate, which
    /// pushes the next scheduled refresh 60 minutes out from now.
    /// </summary>
    [HttpPost("catalog/update")]
    public async Task<IActionResult> UpdateCatalogAsync()
    {
        try
        {
            await _catalogUpdateService.UpdateCatalogAsync();
            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "RefreshCatalogAsync error!");
            return BadRequest();
        }
    }
}
