/*
 * Exposes HTTP endpoints under api/v1/DataExporters that create, read, list, delete, start and
 * stop data exporters for the organization and deployment pair named in the route. Every action
 * first asks the database configuration store whether configuration exists, and returns that
 * store's own result if it does not. It then builds an ExternalDeploymentKey from the two route
 * values and hands the work to the data exporter service, along with the caller id bound from the
 * emails claim. Ordered catch blocks turn service exceptions into status codes. The grid logger
 * records activity visible per deployment, while the framework logger records diagnostics. Write
 * actions add their success entry to the grid log only after the service call returns.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Aldator.Modules.DataExporter;
using Aldator.Modules.WebService.Api.Attributes;
using Aldator.Modules.WebService.Api.Shared.Attributes;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.ServiceLayer;
using Aldator.Modules.WebService.ServiceLayer.Account;
using Aldator.Modules.WebService.ServiceLayer.Database;
using Aldator.Modules.WebService.ServiceLayer.DataExporter;
using Aldator.Modules.WebService.ServiceLayer.GridLogging;
using Swashbuckle.AspNetCore.Annotations;
using System.ComponentModel.DataAnnotations;
using System.Data;

namespace Aldator.Modules.WebService.Api.Controllers
{
    /// <summary>
    /// This class contains all the REST methods for managing data exporters.
    /// </summary>
    [Authorize]
    [ApiController]
    [ValidateModelState]
    [Route("api/v1/[controller]")]
    public class DataExportersController : ControllerBase
    {
        private readonly DataContext _context;
        /// <summary>
        /// Does the actual exporter work; the controller only validates input, builds the
        /// deployment key and translates the exceptions this service throws.
        /// </summary>
        private readonly IDataExporterService _dataExporterService;
        /// <summary>
        /// Consulted at the start of every action; when it reports no configuration, its
        /// DatabaseConfigurationStatus result is returned unchanged as the response.
        /// </summary>
        private readonly IDatabaseConfigurationStore _databaseConfigurationStore;
        /// <summary>
        /// Writes activity entries keyed by user id and deployment key, kept apart from the
        /// diagnostic logger below.
        /// </summary>
        private readonly IGridLogger _gridLogger;
        private readonly ILogger<DataExportersController> _logger;
        private readonly IAccountService _accountService;

        public DataExportersController(
            DataContext context,
            IDataExporterService dataExporterService,
            IDatabaseConfigurationStore databaseConfigurationStore,
            IGridLogger gridLogger,
            ILogger<DataExportersController> logger)
        {
            _context = context;
            _dataExporterService = dataExporterService;
            _databaseConfigurationStore = databaseConfigurationStore;
            _gridLogger = gridLogger;
            _logger = logger;
            _accountService = new AccountService(_context);
        }

        /// <summary>
        /// Adds a new data exporter. Running the data grid is not required.
        /// </summary>
        /// <remarks>
        /// Sample request:
        ///
        ///     POST
        ///     {
        ///        "dataExporterName": "MyCSVExporter",
        ///        "type": "CSV",
        ///        "parameters": {
        ///           "appName": "myApp",
        ///           "destination": "/path/to/output/file.csv"
        ///        }
        ///     }
        ///
        /// </remarks>
        /// <param name="dataExporter">The details of the data exporter to add, including name, type, and required parameters.</param>
        /// <param name="orgExtId">The external ID of the organization owning the target deployment.</param>
        /// <param name="deploymentExtId">The external ID of the target deployment.</param>
        /// <returns>Details of the added data exporter.</returns>
        /// <response code="201">If the data exporter is added.</response>
        /// <response code="400">If one or more parameters are missing or out of range.</response>
        /// <response code="401">If the user is not authorized to add data exporters.</response>
        /// <response code="409">If a data exporter with the same name already exists.</response>
        [HttpPost("{orgExtId}/{deploymentExtId}")]
        [SwaggerOperation("AddDataExporter")]
        [SwaggerResponse(statusCode: 201, type: typeof(DataExporterDetails))]
        public virtual async Task<IActionResult> AddDataExporter([FromClaim("emails")][Required] string userId, [FromBody] [Required] DataExporterDetails dataExporter, [FromRoute (Name = "orgExtId")][Required]string orgExtId, [FromRoute (Name = "deploymentExtId")][Required]string deploymentExtId)
        {
            // Reject the request if the database configuration has not been supplied.
            if (!_databaseConfigurationStore.IsDatabaseConfigured())
            {
                // The store picks the status code and body, so with no configuration neither
                // parameter validation nor the service is reached.
                return _databaseConfigurationStore.DatabaseConfigurationStatus();
            }
            // Ensure that the request contains a non-null parameters field.
            if (dataExporter.Parameters == null)
            {
                // Swapping a null map for an empty one lets the required-parameter check below run
                // without a null reference; with no parameters sent, every required name is then
                // reported missing. The check tests only key presence, trimming each required name
                // first, so an empty value still passes. Example: for a type whose required names
                // are appName and destination, a body carrying only appName yields 400 with "One
                // or more required parameters were not provided: destination".
                dataExporter.Parameters = new Dictionary<string, string>();
            }
            // Get the list of required parameters for the specified data exporter type.
            var requiredParameters = _dataExporterService.GetDataExporterParameters(dataExporter.Type).Where(p => p.Required).Select(p => p.Name);
            // Ensure the request includes all required parameters.
            if (!requiredParameters.All(requiredParameter => dataExporter.Parameters.ContainsKey(requiredParameter.Trim())))
            {
                // Get a list of all missing required parameters
                var missingParameters = requiredParameters.Where(p => !dataExporter.Parameters.ContainsKey(p.Trim()));
                // Display the missing required parameters as a comma-separated list
                return BadRequest("One or more required parameters were not provided: " + string.Join(", ", missingParameters));
            }

            // Built only after validation passes; the same key goes to the service call and to the
            // grid log entries, so both refer to the deployment named in the route.
            var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);

            // Catch clauses are tried in order. DuplicateNameException gives 409,
            // ApplicationException gives 500 with the exporter name in the body, and
            // InvalidOperationException gives 401. Exceptions the filter accepts give 503, and
            // anything else gives 500 with the raw message.
            try
            {
                // Awaited inside the try, so faults from the asynchronous work reach the clauses
                // below instead of escaping the action.
                await _dataExporterService.AddNewDataExporter(userId, deploymentKey, dataExporter);
            }
            catch (DuplicateNameException e)
            {
                // Placeholders are filled by position, so the arguments must stay in template
                // order.
                _logger.LogWarning(e, "User {0} attempted to create data exporter {1}, but a data exporter by that name already exists.", userId, dataExporter.DataExporterName);
                // Only the duplicate-name case also writes an error to the deployment's grid log;
                // the other failures here go to the diagnostic log alone.
                _gridLogger.LogError(userId, deploymentKey, "An error occurred when adding the " + 
                    dataExporter.DataExporterName + " data exporter: " + e.Message);
                return Conflict(e.Message);
            }
            catch (ApplicationException e)
            {
                _logger.LogError(e, "User {0} attempted to add running data exporter {1}, but an error occurred: {2}", 
                    userId, dataExporter.DataExporterName, e.Message);
                return StatusCode(500, "An error occurred when adding the " + 
                    dataExporter.DataExporterName + " data exporter: " + e.Message);
            }
            catch (InvalidOperationException e)
            {
                _logger.LogWarning(e, "User {0} was forbidden from adding data exporter {1}", userId, dataExporter.DataExporterName);
                // In this action InvalidOperationException is treated as a permission failure; the
                // start and stop actions map the same type to 400 instead.
                return Unauthorized(e.Message);
            }
            catch (Exception e) when (SLHelper.AldaTorUnavailableCatchFilter(e))
            {
                // The filter decides which exceptions count as the data grid being unavailable;
                // because it comes before the catch-all, those become 503 rather than 500.
                _logger.LogCritical(e, "AldaTor data grid is unavailable");
                return StatusCode(503, e.Message);
            }
            catch (Exception e)
            {
                // Last resort for anything not matched above; the exception message becomes the
                // 500 body.
                _logger.LogCritical(e, "Internal error in the AldaTor service");
                return StatusCode(500, e.Message);
            }

            // Reached only when the service call finished without throwing, so the grid log never
            // shows an add that failed.
            _gridLogger.LogInformation(userId, deploymentKey, "Data exporter added: " + dataExporter.DataExporterName);

            // Responds 201 with a Location built for GetDataExporterByName and the new name. The
            // body echoes the request as received, including any empty parameters map substituted
            // above, instead of reading the stored exporter back.
            return CreatedAtAction("GetDataExporterByName", new { dataExporterName = dataExporter.DataExporterName }, dataExporter);
        }
        
        /// <summary>
        /// Deletes a data exporter. The data grid must be running.
        /// </summary>
        /// <remarks>
        /// Sample request: DELETE /api/v1/DataExporters/{orgExtId}/{deploymentExtId}/{dataExporterName}
        /// </remarks>
        /// <param name="dataExporterName">The name of the data exporter to delete.</param>
        /// <param name="orgExtId">The external ID of the organization owning the target deployment.</param>
        /// <param name="deploymentExtId">The external ID of the target deployment.</param>
        /// <response code="204">Indicates success: The data exporter has been successfully deleted.</response>
        /// <response code="404">The data exporter name does not exist, no such data exporter was found.</response>
        /// <response code="401">If the user is not authorized to delete the specified data exporter.</response>
        [HttpDelete("{orgExtId}/{deploymentExtId}/{dataExporterName}")]
        [SwaggerOperation("DeleteDataExporter")]
        public virtual async Task<IActionResult> DeleteDataExporter([FromClaim("emails")][Required] string userId, [FromRoute][Required]string dataExporterName, [FromRoute (Name = "orgExtId")][Required]string orgExtId, [FromRoute (Name = "deploymentExtId")][Required]string deploymentExtId)
        {
            // Reject the request if the database configuration has not been supplied.
            if (!_databaseConfigurationStore.IsDatabaseConfigured())
            {
                return _databaseConfigurationStore.DatabaseConfigurationStatus();
            }

            var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);
            // Written before the service call, so a "Deleting" entry appears in the grid log even
            // when the delete then fails; only success adds the matching "deleted" entry.
            _gridLogger.LogInformation(userId, deploymentKey, "Deleting " + dataExporterName + " data exporter...");

            // There is no ApplicationException clause here, so such an exception falls to the
            // filtered catch or, failing that, to the catch-all 500.
            try
            {
                await _dataExporterService.DeleteDataExporter(userId, deploymentKey, dataExporterName);
            }
            catch (KeyNotFoundException e)
            {
                _logger.LogWarning(e, "User {0} attempted to delete a data exporter that does not exist: {1}", userId, dataExporterName);
                // Returns 404 without a body; the exception is kept only in the diagnostic log.
                return NotFound();
            }
            catch (InvalidOperationException e)
            {
                _logger.LogWarning(e, "User {0} was forbidden from deleting data exporter {1}", userId, dataExporterName);
                // Permission failure, answered with 401 and the service's message.
                return Unauthorized(e.Message);
            }
            catch (Exception e) when (SLHelper.AldaTorUnavailableCatchFilter(e))
            {
                _logger.LogCritical(e, "AldaTor data grid is unavailable");
                return StatusCode(503, e.Message);
            }
            catch (Exception e)
            {
                _logger.LogCritical(e, "Internal error in the AldaTor service");
                return StatusCode(500, e.Message);
            }

            _gridLogger.LogInformation(userId, deploymentKey, dataExporterName + " deleted");

            return NoContent();
        }

        /// <summary>
        /// Gets a specified data exporter. 
        /// </summary>
        /// <remarks>Sample request: GET /api/v1/DataExporters/{orgExtId}/{deploymentExtId}/{dataExporterName}
        /// 
        /// </remarks>
        /// <param name="dataExporterName">The name of the data exporter to get.</param><param name="orgExtId">The external ID of the organization owning the target deployment.</param>
        /// <param name="deploymentExtId">The external ID of the target deployment.</param>
        /// <returns>Details on the specified data exporter.</returns>
        /// <response code="200">Returns details on the specified data exporter.</response>
        /// <response code="404">The data exporter name does not exist.</response>
        /// <response code="401">If the user is not authorized to retrieve the specified data exporter.</response>
        [HttpGet("{orgExtId}/{deploymentExtId}/{dataExporterName}")]
        [SwaggerOperation("GetDataExporterByName")]
        [SwaggerResponse(statusCode: 200, type: typeof(DataExporterDetails))]
        public virtual IActionResult GetDataExporterByName(
            [FromClaim("emails")][Required] string userId, 
            [FromRoute][Required]string dataExporterName, 
            [FromRoute (Name = "orgExtId")][Required]string orgExtId, 
            [FromRoute (Name = "deploymentExtId")][Required]string deploymentExtId)
        {
            // The configuration check sits inside the try here. Only KeyNotFoundException and
            // InvalidOperationException are caught, so any other exception from the store or the
            // service leaves the action and is handled by the ASP.NET Core pipeline.
            try
            {
                // Reject the request if the database configuration has not been supplied.
                if (!_databaseConfigurationStore.IsDatabaseConfigured())
                {
                    return _databaseConfigurationStore.DatabaseConfigurationStatus();
                }

                var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);
                // Synchronous lookup; the read actions write nothing to the grid log.
                var dataExporterDetails = _dataExporterService.GetDataExporter(userId, deploymentKey, dataExporterName);
                
                // 200 with whatever details object the service returned.
                return Ok(dataExporterDetails);
            }
            catch (KeyNotFoundException e)
            {
                _logger.LogWarning(e, "User {0} attempted to retrieve a nonexistent data exporter: {1}", userId, dataExporterName);
                // 404 without a body, matching the delete, start and stop actions.
                return NotFound();
            }
            catch (InvalidOperationException e)
            {
                _logger.LogWarning(e, "User {0} was forbidden from retrieving data exporter {1}", userId, dataExporterName);
                return Unauthorized(e.Message);
            }
        }

        /// <summary>
        /// Gets the list of all data exporters.
        /// </summary>
        /// <remarks>Sample request: GET /api/v1/DataExporters/{orgExtId}/{deploymentExtId}</remarks>
        /// <param name="orgExtId">The external ID of the organization owning the target deployment.</param>
        /// <param name="deploymentExtId">The external ID of the target deployment.</param>
        /// <returns>List of data exporter names.</returns>
        /// <response code="200">Indicates success.</response>
        /// <response code="204">If no data exporters exist.</response>
        /// <response code="401">If the user is not authorized to retrieve the list of data exporters.</response>
        [HttpGet("{orgExtId}/{deploymentExtId}")]
        [SwaggerOperation("GetDataExporters")]
        [SwaggerResponse(statusCode: 200, type: typeof(IEnumerable<string>))]
        public virtual IActionResult GetDataExporters([FromClaim("emails")][Required]string userId, [FromRoute (Name = "orgExtId")]string orgExtId, [FromRoute (Name = "deploymentExtId")]string deploymentExtId)
        {
            // Same shape as the single-item read: only InvalidOperationException is caught, and it
            // becomes 401.
            try
            {
                // Reject the request if the database configuration has not been supplied.
                if (!_databaseConfigurationStore.IsDatabaseConfigured())
                {
                    return _databaseConfigurationStore.DatabaseConfigurationStatus();
                }

                // In this signature orgExtId and deploymentExtId carry no Required attribute, but
                // the route template still needs both segments for the action to match.
                var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);
                // Example: no exporters gives 204 with an empty body, while names a and b give 200
                // with the JSON array ["a","b"].
                var dataExporterNames = _dataExporterService.GetDataExporterNames(userId, deploymentKey);
                
                // Return a 204 No Content status if there are no data exporters defined.
                if (!dataExporterNames.Any())
                    return NoContent();
                
                return Ok(dataExporterNames);
            }
            catch (InvalidOperationException e)
            {
                _logger.LogWarning(e, "User {0} was forbidden from retrieving all data exporters", userId);
                return Unauthorized(e.Message);
            }
        }

        /// <summary>
        /// Starts a specified data exporter.
        /// </summary>
        /// <remarks>Sample request: POST /api/v1/DataExporters/{orgExtId}/{deploymentExtId}/{dataExporterName}/start</remarks>
        /// <param name="dataExporterName">The name of the data exporter to start.</param>
        /// <param name="orgExtId">The external ID of the organization owning the target deployment.</param>
        /// <param name="deploymentExtId">The external ID of the target deployment.</param>
        /// <response code="204">If the data exporter is starting.</response>
        /// <response code="400">If an error occurs when starting the data exporter.</response>
        /// <response code="401">If the user is not authorized to start the specified data exporter.</response>
        /// <response code="404">If the data exporter does not exist.</response>
        [HttpPost("{orgExtId}/{deploymentExtId}/{dataExporterName}/start")]
        [RequireActiveUser]
        [SwaggerOperation("StartDataExporter")]
        public virtual async Task<IActionResult> StartDataExporter([FromClaim("emails")][Required] string userId, [FromRoute][Required]string dataExporterName, [FromRoute (Name = "orgExtId")][Required]string orgExtId, [FromRoute (Name = "deploymentExtId")][Required]string deploymentExtId)
        {
            // Reject the request if the database configuration has not been supplied.
            if (!_databaseConfigurationStore.IsDatabaseConfigured())
            {
                return _databaseConfigurationStore.DatabaseConfigurationStatus();
            }

            var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);

            // KeyNotFoundException gives 404. InvalidOperationException gives 400 and is also
            // written to the grid log, while ApplicationException gives 500 with no grid entry.
            // Filtered exceptions give 503, and anything else gives 500 with a message naming the
            // exporter.
            try
            {
                // Awaited inside the try so the clauses below see faults from the asynchronous
                // start.
                await _dataExporterService.StartDataExporter(userId, deploymentKey, dataExporterName);
            }
            catch (KeyNotFoundException e)
            {
                _logger.LogWarning(e, "User {0} attempted to start a data exporter that does not exist: {1}", userId, dataExporterName);
                return NotFound();
            }
            catch (InvalidOperationException e)
            {
                // Here InvalidOperationException is reported as a failed start, so the caller gets
                // 400 and the deployment's grid log records the error.
                _logger.LogError(e, "User {0} attempted to start data exporter {1}, but an error occurred: {2}", userId, dataExporterName, e.Message);
                _gridLogger.LogError(userId, deploymentKey, "An error occurred when starting the " + 
                    dataExporterName + " data exporter: " + e.Message);
                return BadRequest("An error occurred when starting the " + 
                    dataExporterName + " data exporter: " + e.Message);
            }
            catch (ApplicationException e)
            {
                _logger.LogError(e, "User {0} attempted to start data exporter {1}, but an error occurred: {2}", userId, dataExporterName, e.Message);
                return StatusCode(500, "An error occurred when starting the " + 
                    dataExporterName + " data exporter: " + e.Message);
            }
            catch (Exception e) when (SLHelper.AldaTorUnavailableCatchFilter(e))
            {
                _logger.LogCritical(e, "AldaTor data grid is unavailable");
                return StatusCode(503, e.Message);
            }
            catch (Exception e)
            {
                // This catch-all logs at Error level and names the exporter in the body; the add
                // and stop catch-alls log at Critical level and return only the raw message.
                _logger.LogError(e, "User {0} attempted to start data exporter {1}, but an error occurred: {2}", userId, dataExporterName, e.Message);
                return StatusCode(500, "An error occurred when starting the " + 
                    dataExporterName + " data exporter: " + e.Message);
            }

            // Reached only after the start call completed without throwing; the 204 below carries
            // no body.
            _gridLogger.LogInformation(userId, deploymentKey, "Data exporter started: " + dataExporterName);

            return NoContent();
        }

        /// <summary>
        /// Stops a specified data exporter.
        /// </summary>
        /// <remarks>Sample request: POST /api/v1/DataExporters/{orgExtId}/{deploymentExtId}/{dataExporterName}/stop</remarks>
        /// <param name="dataExporterName">The name of the data exporter to stop.</param>
        /// <param name="orgExtId">The external ID of the organization owning the target deployment.</param>
        /// <param name="deploymentExtId">The external ID of the target deployment.</param>
        /// <response code="204">If the data exporter is stopping.</response>
        /// <response code="400">If an error occurs when stopping the data exporter.</response>
        /// <response code="401">If the user is not authorized to stop the specified data exporter.</response>
        /// <response code="404">If the data exporter does not exist.</response>
        [HttpPost("{orgExtId}/{deploymentExtId}/{dataExporterName}/stop")]
        [RequireActiveUser]
        [SwaggerOperation("StopDataExporter")]
        public virtual async Task<IActionResult> StopDataExporter([FromClaim("emails")][Required] string userId, [FromRoute][Required]string dataExporterName, [FromRoute (Name = "orgExtId")][Required]string orgExtId, [FromRoute (Name = "deploymentExtId")][Required]string deploymentExtId)
        {
            // Reject the request if the database configuration has not been supplied.
            if (!_databaseConfigurationStore.IsDatabaseConfigured())
            {
                return _databaseConfigurationStore.DatabaseConfigurationStatus();
            }

            var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);

            // Maps the named exception types the same way StartDataExporter does; only the
            // catch-all differs, logging at Critical level and returning the raw message.
            try
            {
                await _dataExporterService.StopDataExporter(userId, deploymentKey, dataExporterName);
            }
            catch (KeyNotFoundException e)
            {
                _logger.LogWarning(e, "User {0} attempted to stop a data exporter that does not exist: {1}", userId, dataExporterName);
                return NotFound();
            }
            catch (InvalidOperationException e)
            {
                // A failed stop goes to both logs and returns 400 with a message naming the
                // exporter.
                _logger.LogError(e, "User {0} attempted to stop data exporter {1}, but an error occurred: {2}", userId, dataExporterName, e.Message);
                _gridLogger.LogError(userId, deploymentKey, "An error occurred when stopping the " + 
                    dataExporterName + " data exporter: " + e.Message);
                return BadRequest("An error occurred when stopping the " + 
                    dataExporterName + " data exporter: " + e.Message);
            }
            catch (ApplicationException e)
            {
                _logger.LogError(e, "User {0} attempted to stop data exporter {1}, but an error occurred: {2}", userId, dataExporterName, e.Message);
                return StatusCode(500, "An error occurred when stopping the " + 
                    dataExporterName + " data exporter: " + e.Message);
            }
            catch (Exception e) when (SLHelper.AldaTorUnavailableCatchFilter(e))
            {
                _logger.LogCritical(e, "AldaTor data grid is unavailable");
                return StatusCode(503, e.Message);
            }
            catch (Exception e)
            {
                _logger.LogCritical(e, "Internal error in the AldaTor service");
                return StatusCode(500, e.Message);
            }

            // Written only when the stop call completed without throwing, so the grid log never
            // records a stop that failed.
            _gridLogger.LogInformation(userId, deploymentKey, "Data exporter stopped: " + dataExporterName);

            return NoContent();
        }
    }
}
