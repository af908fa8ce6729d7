/*
 * Provides authenticated endpoints that read and change per-algorithm retraining settings, and
 * that read, count or delete the training data and algorithm packages behind them. Every action is
 * scoped by the organisation and deployment external ids in the route and by the caller's "emails"
 * claim. Each action first checks the database configuration store and returns its status result
 * unchanged when the database is not configured. Otherwise it builds an ExternalDeploymentKey and
 * delegates to the settings or data service. Settings reads at Automated level and every algorithm
 * upload also run DbSynchronizationManager against the injected DataContext. Service exceptions
 * become HTTP codes by type: KeyNotFoundException gives 404, InvalidOperationException gives 401,
 * exceptions accepted by SLHelper.AldaTorUnavailableCatchFilter give 503, and anything else gives
 * 500 with the exception message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.Api.Attributes;
using Aldator.Modules.WebService.Api.Shared.Attributes;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.ServiceLayer;
using Swashbuckle.AspNetCore.Annotations;

using Aldator.Modules.WebService.ServiceLayer.ContinuousMachineLearning;
using Aldator.Modules.WebService.ServiceLayer.GridLogging;
using Aldator.Modules.WebService.ServiceLayer.Database;

namespace Aldator.Modules.WebService.Api.Controllers;

/// <summary>
/// Every action requires an authenticated caller, and the [controller] token makes the base route
/// api/v1/account/ContinuousMachineLearning.
/// </summary>
[Authorize]
[ApiController]
[ValidateModelState]
[Route("api/v1/account/[controller]")]
public class ContinuousMachineLearningController : ControllerBase
{
    /// <summary>
    /// Used only to build a DbSynchronizationManager, in GetRetrainingSettings and UpdateAlgorithm.
    /// </summary>
    private readonly DataContext _context;
    private readonly IContinuousMachineLearningSettingsService _retrainingSettingsService;
    private readonly IContinuousMachineLearningDataService _retrainingDataService;
    /// <summary>
    /// Consulted at the start of every action, before any service call, so an unconfigured database
    /// short-circuits the request.
    /// </summary>
    private readonly IDatabaseConfigurationStore _databaseConfigurationStore;
    private readonly ILogger<ContinuousMachineLearningController> _logger;
    /// <summary>
    /// Separate from _logger; written only after a successful manual algorithm upload, with the
    /// user, deployment and model attached.
    /// </summary>
    private readonly IGridLogger _gridLogger;

    /// <summary>
    /// Constructor.
    /// </summary>
    public ContinuousMachineLearningController(DataContext datacontext, IContinuousMachineLearningSettingsService retrainingSettingsService, IContinuousMachineLearningDataService machineLearningDataService,
        IDatabaseConfigurationStore databaseConfigurationStore, IGridLogger gridLogger, ILogger<ContinuousMachineLearningController> logger)
    {
        _context = datacontext;
        _retrainingSettingsService = retrainingSettingsService;
        // The constructor parameter machineLearningDataService is stored under the name
        // _retrainingDataService, which the data and algorithm actions use.
        _retrainingDataService = machineLearningDataService;
        _databaseConfigurationStore = databaseConfigurationStore;
        _gridLogger = gridLogger;
        _logger = logger;
    }

    /// <summary>
    /// Retrieves ML algorithm retraining settings.
    /// </summary>
    [HttpGet]
    [Route("{orgExtId}/{deploymentExtId}/retrainingSettings/{modelName}/{algorithmReferenceName}")]
    [SwaggerOperation("GetRetrainingSettings")]
    [SwaggerResponse(200, type: typeof(MachineLearningAlgorithmRetrainingSettings))]
    public virtual async Task<IActionResult> GetRetrainingSettings([FromClaim("emails")][Required] string userId, [FromRoute][Required] string modelName, [FromRoute][Required] string algorithmReferenceName, [FromRoute][Required] string orgExtId, [FromRoute][Required] string deploymentExtId)
    {
        // The same gate opens every action: when IsDatabaseConfigured is false, the result built
        // by DatabaseConfigurationStatus is returned as is and no service or store is touched.
        var configurationStatus = _databaseConfigurationStore.IsDatabaseConfigured();

        if (!configurationStatus)
        {
            return _databaseConfigurationStore.DatabaseConfigurationStatus();
        }

        // Together with userId, this pair of external ids scopes every service call, so the same
        // model and algorithm names in another deployment reach different entries.
        var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);

        // The store key is derived from the model name and algorithm reference name; it is also
        // reused in the warning messages below.
        var key = MachineLearningTrainedAlgorithmInfo.GetStoreKey(modelName, algorithmReferenceName);
        try
        {
            MachineLearningAlgorithmRetrainingSettings result =
                await _retrainingSettingsService.GetAsync(userId, deploymentKey, key);
            if (result == null)
            {
                _logger.LogWarning("User {0} attempted to retrieve a nonexistent setting: {1}", userId, key);
                return NotFound();
            }
            {
                try
                {
                    // Only settings at AutomatedRetraining level copy ML algorithm entries from the store
                    // into the database before replying; every other level skips the
                    // synchronization entirely.
                    if (result.AutoRetrainingLevel == RetrainingLevel.AutomatedRetraining) 
                    {
                        // A new manager is built per call from this controller's context, settings
                        // service and logger; no manager instance is shared between requests.
                        DbSynchronizationManager syncManager = new DbSynchronizationManager(_context, _retrainingSettingsService, _logger);
                        await syncManager.SyncMlAlgorithmEntriesFromStoreToDb(userId, deploymentKey);
                    }
                }
                catch (Exception ex)
                {
                    // Synchronization failures are only logged as a warning and swallowed by this
                    // inner catch, so they never reach the outer handlers and the settings are
                    // still returned with 200.
                    _logger.LogWarning($"Unable to synchronize the database with the store. This means the latest version of the " +
                        $"ML algorithm may not be saved in the database. You can download the latest version from the UI. ({ex.Message})");
                }

                return Ok(result);
            }
        }
        catch(ArgumentNullException e)
        {
            // ArgumentNullException from the settings service is answered with 503 and a fixed
            // message rather than 400; this catch must stay above the general Exception handlers
            // to take effect.
            _logger.LogWarning(e, "User {0} attempted to retrieve a model/algorithm from an unspecified deployment: ({1}/{2})", userId, modelName, algorithmReferenceName);
            return StatusCode((int)HttpStatusCode.ServiceUnavailable, "The service is not available.");
        }
        catch (KeyNotFoundException e)
        {
            _logger.LogWarning(e, "User {0} attempted to retrieve a nonexistent setting: {1}", userId, key);
            return NotFound();
        }
        catch (InvalidOperationException e)
        {
            // InvalidOperationException from the services is treated as an access denial
            // throughout this controller and returned as 401 carrying the exception text.
            _logger.LogWarning(e, "User {0} was forbidden from retrieving setting {1}", userId, key);
            return Unauthorized(e.Message);
        }
        catch (Exception e) when (SLHelper.AldaTorUnavailableCatchFilter(e))
        {
            // This filtered catch must stay before the unfiltered one: when the filter returns
            // false, the exception falls through to the next handler and becomes a 500.
            _logger.LogCritical(e, "AldaTor data grid is unavailable");
            return StatusCode((int)HttpStatusCode.ServiceUnavailable, e.Message);
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, "Internal error in the AldaTor service");
            return StatusCode((int)HttpStatusCode.InternalServerError, e.Message);
        }
    }

    /// <summary>
    /// Updates ML algorithm retraining settings.
    /// </summary>
    [HttpPut]
    [Route("{orgExtId}/{deploymentExtId}/retrainingSettings/{modelName}/{algorithmReferenceName}")]
    [SwaggerOperation("UpdateRetrainingSettings")]
    [SwaggerResponse(200)]
    public virtual async Task<IActionResult> UpdateRetrainingSettings([FromClaim("emails")][Required] string userId, [FromBody][Required] MachineLearningAlgorithmRetrainingSettings retrainingSettings, [FromRoute][Required] string modelName, [FromRoute][Required] string algorithmReferenceName, [FromRoute][Required] string orgExtId, [FromRoute][Required] string deploymentExtId)

    {
        // Same configuration gate as every other action; nothing below runs when it fails.
        var configurationStatus = _databaseConfigurationStore.IsDatabaseConfigured();

        if (!configurationStatus)
        {
            return _databaseConfigurationStore.DatabaseConfigurationStatus();
        }

        var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);

        try
        {
            // The checks run in a fixed order: null body, then empty names, then names that differ
            // from the route, then the automated-retraining capability. Each returns 400 with its
            // message before any store access.
            if (retrainingSettings == null)
            {
                var message = "The MachineLearningAlgorithmRetrainingSettings cannot be null.";
                _logger.LogError(message);
                return BadRequest(message);
            }

            if (string.IsNullOrEmpty(retrainingSettings.DigitalTwinModelName) || string.IsNullOrEmpty(retrainingSettings.AlgorithmReferenceName))
            {
                var message = "The provided digital twin model name and algorithm reference name both must be assigned.";
                _logger.LogError(message);
                return BadRequest(message);
            }

            // String inequality here is ordinal and case-sensitive. For example, a body naming
            // model "pump" under route model "Pump" is rejected, so the names in the body can
            // never move settings to another key.
            if (retrainingSettings.DigitalTwinModelName != modelName || retrainingSettings.AlgorithmReferenceName != algorithmReferenceName)
            {
                var message = "The provided digital twin model name and algorithm reference name cannot be changed.";
                _logger.LogError(message);
                return BadRequest(message);
            }

            BinaryClassificationAlgorithm algorithmType = retrainingSettings.AlgorithmType;

            // AutomatedRetraining level is accepted only when SupportsAutomatedRetraining returns true for
            // the requested algorithm type; Manual or other levels pass for any type.
            if (retrainingSettings.AutoRetrainingLevel == RetrainingLevel.AutomatedRetraining && !MachineLearningAlgorithmRetrainingSettings.SupportsAutomatedRetraining(algorithmType))
            {
                var message = "This type of algorithm does not support automated retraining.";
                _logger.LogError(message);
                return BadRequest(message);
            }

            var key = MachineLearningTrainedAlgorithmInfo.GetStoreKey(retrainingSettings.DigitalTwinModelName, retrainingSettings.AlgorithmReferenceName);
            // The existing settings are read first so that the update modifies the stored object
            // instead of replacing it with the request body.
            var retrainingSettingsObject = await _retrainingSettingsService.GetAsync(userId, deploymentKey, key);
            // A null result from GetAsync is treated as "nothing to update" and answered with 400,
            // not 404.
            if (retrainingSettingsObject == null)
            {
                _logger.LogError("No settings could be found for key: " + key + ". Instead of the Update endpoint, use the create endpoint.");
                return BadRequest($"No settings could be found for the model {modelName} and algorithm {algorithmReferenceName}.");
            }

            // Only these five fields are copied from the request; the stored names and any other
            // stored fields stay as they were.
            retrainingSettingsObject.MinimumTimeBetweenRetrainingsInMinutes = retrainingSettings.MinimumTimeBetweenRetrainingsInMinutes;
            retrainingSettingsObject.AutoRetrainingLevel = retrainingSettings.AutoRetrainingLevel;
            retrainingSettingsObject.MinimumNumberOfDataPointsForRetraining = retrainingSettings.MinimumNumberOfDataPointsForRetraining;
            retrainingSettingsObject.MaximumNumberOfDataPointsToHold = retrainingSettings.MaximumNumberOfDataPointsToHold;
            retrainingSettingsObject.AlgorithmType = retrainingSettings.AlgorithmType;

            // UpdateAsync reports success as a bool: true is returned to the client as a 200 body
            // of true, and false yields a bare 500 with no message.
            var operationResult = await _retrainingSettingsService.UpdateAsync(userId, deploymentKey, retrainingSettingsObject);
            if (operationResult)
            {
                return Ok(operationResult);
            }
            else
            {
                return StatusCode(500);
            }
        }
        catch (InvalidOperationException e)
        {
            // The store key is rebuilt from the request body's names, which equal the route names
            // once the checks above have passed.
            _logger.LogWarning(e, "User {0} was forbidden from adding retraining settings for ML algorithm {1}", userId, MachineLearningTrainedAlgorithmInfo.GetStoreKey(retrainingSettings.DigitalTwinModelName, retrainingSettings.AlgorithmReferenceName));
            return Unauthorized(e.Message);
        }
        catch (Exception e) when (SLHelper.AldaTorUnavailableCatchFilter(e))
        {
            _logger.LogCritical(e, "AldaTor data grid is unavailable");
            return StatusCode((int)HttpStatusCode.ServiceUnavailable, e.Message);
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, "Internal error in the AldaTor service");
            return StatusCode((int)HttpStatusCode.InternalServerError, e.Message);
        }
    }

    /// <summary>
    /// Retrieves the training data that is used to train an ML algorithm.
    /// </summary>
    [HttpGet]
    [Route("{orgExtId}/{deploymentExtId}/retrainingData/{modelName}/{algorithmReferenceName}")]
    [SwaggerOperation("GetRetrainingData")]
    [SwaggerResponse(200, type: typeof(File))]
    public virtual async Task<IActionResult> GetRetrainingData([FromClaim("emails")][Required] string userId, [FromRoute][Required] string modelName, [FromRoute][Required] string algorithmReferenceName, [FromRoute][Required] string orgExtId, [FromRoute][Required] string deploymentExtId)
    {
        // Same configuration gate as every other action.
        var configurationStatus = _databaseConfigurationStore.IsDatabaseConfigured();

        if (!configurationStatus)
        {
            return _databaseConfigurationStore.DatabaseConfigurationStatus();
        }

        var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);

        var key = string.Empty;
        try
        {
            // The whole CSV is built in memory as one string, and a null or empty string is
            // answered with 204 rather than an empty file.
            string algorithmDataAsCsvString = await _retrainingDataService.GetNewTrainingDataAsCsvFileAsync(userId, deploymentKey, modelName, algorithmReferenceName);

            if (string.IsNullOrEmpty(algorithmDataAsCsvString))
            {
                return NoContent();
            }

            // The writer uses UTF-8 without a byte order mark. Flush pushes the buffered text into
            // the memory stream, and rewinding to position 0 lets File read from the first byte
            // instead of returning an empty body.
            MemoryStream memoryStream = new MemoryStream();
            StreamWriter writer = new StreamWriter(memoryStream);
            writer.Write(algorithmDataAsCsvString);
            writer.Flush();
            memoryStream.Position = 0;

            // The FileStreamResult reads the stream and disposes it after writing the response, so
            // it must not be disposed here.
            return File(memoryStream, "text/csv");
        }
        catch (KeyNotFoundException e)
        {
            _logger.LogWarning(e, "User {0} attempted to retrieve a nonexistent algorithm data: {1}", userId, key);
            return NotFound();
        }
        catch (InvalidOperationException e)
        {
            _logger.LogWarning(e, "User {0} was forbidden from retrieving algorithm data {1}", userId, key);
            return Unauthorized(e.Message);
        }
        catch (Exception e) when (SLHelper.AldaTorUnavailableCatchFilter(e))
        {
            _logger.LogCritical(e, "AldaTor data grid is unavailable");
            return StatusCode((int)HttpStatusCode.ServiceUnavailable, e.Message);
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, "Internal error in the AldaTor service");
            return StatusCode((int)HttpStatusCode.InternalServerError, e.Message);
        }
    }

    /// <summary>
    /// Retrieves the training data points count.
    /// </summary>
    [HttpGet]
    [Route("{orgExtId}/{deploymentExtId}/retrainingData/{modelName}/{algorithmReferenceName}/count")]
    [SwaggerOperation("GetRetrainingDatapointsCount")]
    [SwaggerResponse(200, type: typeof(int))]
    public virtual async Task<IActionResult> GetRetrainingDatapointsCount([FromClaim("emails")][Required] string userId, [FromRoute][Required] string modelName, [FromRoute][Required] string algorithmReferenceName, [FromRoute][Required] string orgExtId, [FromRoute][Required] string deploymentExtId)
    {
        // Same configuration gate as every other action.
        var configurationStatus = _databaseConfigurationStore.IsDatabaseConfigured();

        if (!configurationStatus)
        {
            return _databaseConfigurationStore.DatabaseConfigurationStatus();
        }

        var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);

        var key = string.Empty;
        try
        {
            // The count is returned as 200 even when it is 0, unlike GetRetrainingData, which
            // answers an empty result with 204.
            int algorithmDatapointsCount = await _retrainingDataService.GetNewTrainingDatapointsCountAsync(userId, deploymentKey, modelName, algorithmReferenceName);

            return Ok(algorithmDatapointsCount);
        }
        catch (KeyNotFoundException e)
        {
            _logger.LogWarning(e, "User {0} attempted to retrieve a nonexistent algorithm data: {1}", userId, key);
            return NotFound();
        }
        catch (InvalidOperationException e)
        {
            _logger.LogWarning(e, "User {0} was forbidden from retrieving algorithm data {1}", userId, key);
            return Unauthorized(e.Message);
        }
        catch (Exception e) when (SLHelper.AldaTorUnavailableCatchFilter(e))
        {
            _logger.LogCritical(e, "AldaTor data grid is unavailable");
            return StatusCode((int)HttpStatusCode.ServiceUnavailable, e.Message);
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, "Internal error in the AldaTor service");
            return StatusCode((int)HttpStatusCode.InternalServerError, e.Message);
        }
    }

    /// <summary>
    /// Deletes the crowdsourced training data for the supplied ML algorithm.
    /// </summary>
    [HttpDelete]
    [Route("{orgExtId}/{deploymentExtId}/retrainingData/{modelName}/{algorithmReferenceName}")]
    [SwaggerOperation("DeleteRetrainingData")]
    [SwaggerResponse(200)]
    public virtual async Task<IActionResult> DeleteRetrainingData([FromClaim("emails")][Required] string userId, [FromRoute][Required] string modelName, [FromRoute][Required] string algorithmReferenceName, [FromRoute][Required] string orgExtId, [FromRoute][Required] string deploymentExtId)
    {
        // Same configuration gate as every other action.
        var configurationStatus = _databaseConfigurationStore.IsDatabaseConfigured();

        if (!configurationStatus)
        {
            return _databaseConfigurationStore.DatabaseConfigurationStatus();
        }

        var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);

        var key = string.Empty;
        try
        {
            // Success is signalled only by the absence of an exception: once the service returns,
            // the reply is a 200 with no body.
            await _retrainingDataService.DeleteTrainingDataAsync(userId, deploymentKey, modelName, algorithmReferenceName);

            return Ok();
        }
        catch (KeyNotFoundException e)
        {
            _logger.LogWarning(e, "User {0} attempted to retrieve a nonexistent algorithm data: {1}", userId, key);
            return NotFound();
        }
        catch (InvalidOperationException e)
        {
            _logger.LogWarning(e, "User {0} was forbidden from retrieving algorithm data {1}", userId, key);
            return Unauthorized(e.Message);
        }
        catch (Exception e) when (SLHelper.AldaTorUnavailableCatchFilter(e))
        {
            _logger.LogCritical(e, "AldaTor data grid is unavailable");
            return StatusCode((int)HttpStatusCode.ServiceUnavailable, e.Message);
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, "Internal error in the AldaTor service");
            return StatusCode((int)HttpStatusCode.InternalServerError, e.Message);
        }
    }

    /// <summary>
    /// Retrieves all algorithms for a certain model.
    /// </summary>
    [HttpGet]
    [Route("{orgExtId}/{deploymentExtId}/algorithms/{modelName}")]
    [SwaggerOperation("GetAllAlgorithms")]
    [SwaggerResponse(200, type: typeof(IEnumerable<MachineLearningAlgorithmRetrainingSettings>))]
    public virtual async Task<IActionResult> GetAllAlgorithms([FromClaim("emails")][Required] string userId, [FromRoute][Required] string modelName, [FromRoute][Required] string orgExtId, [FromRoute][Required] string deploymentExtId)
    {
        // Same configuration gate as every other action.
        var configurationStatus = _databaseConfigurationStore.IsDatabaseConfigured();

        if (!configurationStatus)
        {
            return _databaseConfigurationStore.DatabaseConfigurationStatus();
        }

        var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);
        try
        {
            List<MachineLearningAlgorithmRetrainingSettings> results = new List<MachineLearningAlgorithmRetrainingSettings>();
            // A null key list is handled the same as an empty one and leads to 204 below.
            IEnumerable<string> keys = await _retrainingSettingsService.GetKeysAsync(userId, deploymentKey);
            if (keys != null)
            {
                foreach (string key in keys)
                {
                    // Each key that begins with modelName is read with its own GetAsync call. For
                    // example, 3 keys of which 2 match cost one GetKeysAsync call plus 2 GetAsync
                    // calls.
                    if (key.StartsWith(modelName))
                    {
                        MachineLearningAlgorithmRetrainingSettings mlAlgorithmSetting = await _retrainingSettingsService.GetAsync(userId, deploymentKey, key);
                        if (mlAlgorithmSetting?.DigitalTwinModelName == modelName)
                        {
                            results.Add(mlAlgorithmSetting);
                        }
                    }
                }
            }

            // An empty result list is answered with 204 rather than 200 with an empty array.
            if (results.Count > 0)
            {
                return Ok(results);
            }
            else
            {
                return NoContent();
            }
        }
        catch (KeyNotFoundException)
        {
            // Unlike the other actions, the 404 and 401 handlers here return without logging.
            return NotFound();
        }
        catch (InvalidOperationException e)
        {
            return Unauthorized(e.Message);
        }
        catch (Exception e) when (SLHelper.AldaTorUnavailableCatchFilter(e))
        {
            _logger.LogCritical(e, "AldaTor data grid is unavailable");
            return StatusCode((int)HttpStatusCode.ServiceUnavailable, e.Message);
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, "Internal error in the AldaTor service");
            return StatusCode((int)HttpStatusCode.InternalServerError, e.Message);
        }
    }

    /// <summary>
    /// Retrieves an ML algorithm from store.
    /// </summary>
    [HttpGet]
    [Route("{orgExtId}/{deploymentExtId}/algorithms/{modelName}/{algorithmReferenceName}")]
    [SwaggerOperation("GetAlgorithmFromStore")]
    [SwaggerResponse(200, type: typeof(File))]
    public virtual async Task<IActionResult> GetRetrainedAlgorithm([FromClaim("emails")][Required] string userId, [FromRoute][Required] string modelName, [FromRoute][Required] string algorithmReferenceName, [FromRoute][Required] string orgExtId, [FromRoute][Required] string deploymentExtId)
    {
        // Same configuration gate as every other action.
        var configurationStatus = _databaseConfigurationStore.IsDatabaseConfigured();

        if (!configurationStatus)
        {
            return _databaseConfigurationStore.DatabaseConfigurationStatus();
        }

        var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);

        try
        {
            Stream algorithmStream = await _retrainingDataService.GetCurrentAlgorithmFromStoreAsync(userId, deploymentKey, modelName, algorithmReferenceName);

            // A null stream or one with zero length is treated like a missing algorithm and falls
            // through to the 404 below.
            if (algorithmStream != null && algorithmStream.Length > 0)
            {
                // When passing a stream from a function, it will likely have its position set to the end
                // Therefore, we must set its position to 0 if it does not already equal 0
                if (algorithmStream.Position != 0)
                {
                    algorithmStream.Seek(0, SeekOrigin.Begin);
                }
                // The rewound stream is handed to FileStreamResult, which disposes it after
                // writing; the content type marks it as a zip package.
                return File(algorithmStream, "application/zip");
            }

            return NotFound();
        }
        catch (KeyNotFoundException e)
        {
            _logger.LogWarning(e, "User {0} attempted to retrieve a nonexistent algorithm : {1}", userId, algorithmReferenceName);
            return NotFound();
        }
        catch (InvalidOperationException e)
        {
            _logger.LogWarning(e, "User {0} was forbidden from retrieving algorithm data {1}", userId, algorithmReferenceName);
            return Unauthorized(e.Message);
        }
        catch (Exception e) when (SLHelper.AldaTorUnavailableCatchFilter(e))
        {
            _logger.LogCritical(e, "AldaTor data grid is unavailable");
            return StatusCode((int)HttpStatusCode.ServiceUnavailable, e.Message);
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, "Internal error in the AldaTor service");
            return StatusCode((int)HttpStatusCode.InternalServerError, e.Message);
        }
    }

    /// <summary>
    /// Replaces a machine learning algorithm stored in the AldaTor grid with the one passed in the request.
    /// </summary>
    [HttpPut]
    [Consumes("multipart/form-data")]
    [RequestSizeLimit(102400000)]
    [Route("{orgExtId}/{deploymentExtId}/algorithms/{modelName}/{algorithmReferenceName}")]
    [SwaggerOperation("UpdateAlgorithmToStore")]
    [SwaggerResponse(200)]
    public virtual async Task<IActionResult> UpdateAlgorithm([FromClaim("emails")][Required] string userId, [FromRoute][Required]string modelName, [FromRoute][Required]string algorithmReferenceName, [Required] IFormFile machineLearningFile, [FromRoute][Required] string orgExtId, [FromRoute][Required] string deploymentExtId)
    {
        // Same configuration gate as every other action. Request bodies for this action are capped
        // at 102,400,000 bytes, about 97.7 MiB.
        var configurationStatus = _databaseConfigurationStore.IsDatabaseConfigured();

        if (!configurationStatus)
        {
            return _databaseConfigurationStore.DatabaseConfigurationStatus();
        }

        var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);
        try
        {
            // Only the file name's extension is checked, lower-cased first. For example,
            // "Model.ZIP" yields ".zip" and is accepted, while "model.tar.gz" yields ".gz" and is
            // rejected with 400.
            var fileName = Path.GetExtension(machineLearningFile.FileName).ToLowerInvariant();
            if (fileName != ".zip")
            {
                return BadRequest("Invalid file extension: the algorithm should be provided as a zip file.");
            }

            // The upload is written to the store before the synchronization runs, and the grid log
            // entry and Ok follow only when both calls complete.
            await _retrainingDataService.UpdateAlgorithmToStoreAsync(userId, deploymentKey, modelName, algorithmReferenceName, machineLearningFile.OpenReadStream());

            DbSynchronizationManager syncManager = new DbSynchronizationManager(_context, _retrainingSettingsService, _logger);
            // Unlike GetRetrainingSettings, a synchronization failure here is not swallowed: it
            // reaches the outer handlers and fails the request even though the store update above
            // has already completed.
            await syncManager.SyncMlAlgorithmEntriesFromStoreToDb(userId, deploymentKey);

            _gridLogger.LogInformation(userId, deploymentKey, $"Algorithm {algorithmReferenceName} has been updated manually.", modelName);
            return Ok();
        }
        catch (KeyNotFoundException e)
        {
            _logger.LogWarning(e, "User {0} attempted to update a nonexistent algorithm : {1}", userId, algorithmReferenceName);
            return NotFound();
        }
        catch (InvalidOperationException e)
        {
            _logger.LogWarning(e, "User {0} was forbidden from retrieving algorithm data {1}", userId, algorithmReferenceName);
            return Unauthorized(e.Message);
        }
        catch(ApplicationException e)
        {
            // ApplicationException is answered with 500 and an error log. Because this catch
            // precedes the filtered one, an ApplicationException is never turned into a 503.
            _logger.LogError(e, "User {0} attempted to reload algorithm {1}", userId, algorithmReferenceName);
            return StatusCode((int)HttpStatusCode.InternalServerError, e.Message);
        }
        catch (Exception e) when (SLHelper.AldaTorUnavailableCatchFilter(e))
        {
            // Filtered catch placed ahead of the general handler, so exceptions the filter rejects
            // still end as 500.
            _logger.LogCritical(e, "AldaTor data grid is unavailable");
            return StatusCode((int)HttpStatusCode.ServiceUnavailable, e.Message);
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, "Internal error in the AldaTor service");
            return StatusCode((int)HttpStatusCode.InternalServerError, e.Message);
        }
    }
}
