/*
 * Lets administrators check and switch the caching product's database provider and read its
 * current setup, status and provider details over HTTP. Every action first asks the store checker
 * for a ready-made error result and, if one comes back, returns it unchanged without calling
 * anything else. Validation and provider change copy the request body into an
 * ActiveCachingDBConfig, pass it to IDatabaseSetupService and map the service result into a
 * response DTO, choosing 202, 400 or 500 from it. A successful provider change requests an
 * application restart through the restart coordinator, but only after the response has been sent.
 * Status reads the configuration store directly, while the current-configuration and provider-info
 * actions go through the setup service, the former also using the connection string resolver.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.Api.Attributes;
using Aldator.Modules.WebService.Api.Shared.Attributes;
using Aldator.Modules.WebService.DatabaseConfiguration.DTO;
using static Aldator.Modules.WebService.ServiceLayer.StoreChecker.IStoreCheckerService;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Filters;
using Aldator.Modules.WebService.ServiceLayer.StoreChecker;
using Aldator.Modules.WebService.ServiceLayer.Database;
using Aldator.Modules.WebService.DatabaseConfiguration;
using Swashbuckle.AspNetCore.Annotations;

namespace Aldator.Modules.WebService.Api.Controllers
{
    /// <summary>
    /// API controller for database configuration operations.
    /// Provides endpoints for retrieving and changing database settings.
    /// </summary>
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [ValidateModelState]
    [Route("api/v1/[controller]")]
    public class DatabaseConfigurationController : Controller
    {
        /// <summary>
        /// Runs the pre-check that starts every action; a non-null result from it ends the request
        /// with that result as is.
        /// </summary>
        private readonly IStoreCheckerService _storeCheckerService;
        /// <summary>
        /// Does the actual validation, provider change and lookup work; the controller only turns
        /// its results into HTTP responses.
        /// </summary>
        private readonly IDatabaseSetupService _databaseSetupService;
        /// <summary>
        /// Used only by Status, which returns its LocalDatabaseConfigurationStatus without changing
        /// it.
        /// </summary>
        private readonly IDatabaseConfigurationStore _databaseConfigurationStore;
        /// <summary>
        /// Used only from the response-completion callback registered by
        /// ChangeDatabaseProviderAsync.
        /// </summary>
        private readonly IApplicationRestartCoordinator _restartCoordinator;
        /// <summary>
        /// Passed to ToDBConfiguration when the current configuration is turned into the response
        /// DTO.
        /// </summary>
        private readonly IDatabaseConnectionStringResolver _connectionStringResolver;
        private readonly ILogger<DatabaseConfigurationController> _logger;

        /// <summary>
        /// All dependencies come from dependency injection and are stored without checks, so a null
        /// one only shows up when an action that uses it runs.
        /// </summary>
        public DatabaseConfigurationController(
            IStoreCheckerService storeCheckerService,
            IDatabaseSetupService databaseSetupService,
            IDatabaseConfigurationStore databaseConfigurationStore,
            IApplicationRestartCoordinator applicationRestartCoordinator,
            IDatabaseConnectionStringResolver connectionStringResolver,
            ILogger<DatabaseConfigurationController> logger)
        {
            _storeCheckerService = storeCheckerService;
            _databaseSetupService = databaseSetupService;
            _databaseConfigurationStore = databaseConfigurationStore;
            _restartCoordinator = applicationRestartCoordinator;
            _connectionStringResolver = connectionStringResolver;
            _logger = logger;
        }

        /// <summary>
        /// Validates the target database configuration.
        /// </summary>
        /// <param name="userId">Mandatory claim 'emails' claim identifying the authenticated user.</param>
        /// <param name="targetDBConfig">Target database configuration to validate.</param>        
        /// <param name="cancellationToken">Cancellation token for asynchronous operations.</param>
        /// <returns>
        /// HTTP 202 (Accepted) containing <see cref="Aldator.Modules.WebService.DatabaseConfiguration.DTO.DatabaseValidationResult"/> when configuration is valid.
        /// HTTP 400 (Bad Request) with error details when configuration is invalid.
        /// HTTP 500 (Internal Server Error) when validation could not be performed.
        /// </returns>
        [HttpPost("validate-configuration")]
        [SwaggerOperation("ValidateDatabaseConfiguration")]
        [SwaggerResponse(StatusCodes.Status202Accepted, type: typeof(DatabaseValidationResult))]
        [SwaggerResponse(StatusCodes.Status400BadRequest)]
        [SwaggerResponse(StatusCodes.Status500InternalServerError)]
        [SwaggerResponse(StatusCodes.Status502BadGateway)]
        [SwaggerResponse(StatusCodes.Status503ServiceUnavailable)]
        public async Task<IActionResult> ValidateConfiguration([FromClaim("emails"), Required] string userId, [FromBody] DBConfiguration targetDBConfig, CancellationToken cancellationToken)
        {
            // Runs before any other work, so the request body is never validated while the store
            // checker reports a problem.
            var storeCheckerReport = _storeCheckerService.GetActionResultFromStoreConnection();
            if (storeCheckerReport != null)
            {
                return storeCheckerReport;
            }

            try
            {
                // Only Provider, ACDatabase and ISDatabase are carried over from the request body
                // into the model the setup service expects.
                var configuration = new ActiveCachingDBConfig
                {
                    Provider = targetDBConfig.Provider,
                    ACDatabase = targetDBConfig.ACDatabase,
                    ISDatabase = targetDBConfig.ISDatabase
                };

                var result = await _databaseSetupService.ValidateConfigurationAsync(configuration, cancellationToken);
                // A null service result is treated as an internal failure, but the client still
                // gets a DatabaseValidationResult body, with both validity flags forced to false
                // and a single explanatory error.
                if (result == null)
                {
                    _logger.LogError("Unexpected result of validating the database configuration: IDatabaseSetupService.ValidateConfigurationAsync() returned null");
                    var errorResult = new DatabaseValidationResult
                    {
                        Provider = configuration.Provider,
                        IsConfigurationValid = false,
                        IsConnectionStringValid = false,
                        Message = "Failed to validate the database configuration due to internal service error.",
                        Errors = ["Validation service returned null result"]
                    };
                    return StatusCode(StatusCodes.Status500InternalServerError, errorResult);
                }

                // Success is not copied into the DTO; it only decides the status code below, while
                // the other fields pass through unchanged.
                var validationDTO = new DatabaseValidationResult
                {
                    Provider = result.Provider,
                    IsConfigurationValid = result.IsConfigurationValid,
                    IsConnectionStringValid = result.IsConnectionStringValid,
                    Message = result.Message,
                    Errors = result.Errors
                };

                // Success, not the two validity flags, picks the response: a result with
                // IsConfigurationValid true but Success false still ends in the 400 branch.
                if (result.Success)
                {
                    return Accepted(validationDTO);
                }
                
                // Validation failed - return 400 with validation details
                _logger.LogError($"Failed to validate the database configuration for provider {targetDBConfig.Provider.GetDisplayName()}: {result.Message}. {result.Errors}");
                
                return BadRequest(validationDTO);
            }
            catch (Exception ex)
            {
                // Any exception, including one raised by the cancellation token, ends here as a
                // 500 with a fixed message; the exception details only reach the log.
                _logger.LogError(ex, "Exception occurred while validating the database configuration.");
                return StatusCode(StatusCodes.Status500InternalServerError, new { Error = "An error occurred while validating the database configuration." });
            }
        }


        /// <summary>
        /// Changes the database provider and updates connection strings and configuration settings.
        /// </summary>
        /// <param name="userId">Mandatory claim 'emails' claim identifying the authenticated user.</param>
        /// <param name="targetDBConfig">Target database configuration containing the new provider and connection string details.</param>        
        /// <param name="cancellationToken">Cancellation token for asynchronous operations.</param>
        /// <returns>
        /// HTTP 202 (Accepted) containing <see cref="Aldator.Modules.WebService.DatabaseConfiguration.DTO.ChangeDatabaseConfigurationResult"/> when provider change is successful.
        /// HTTP 400 (Bad Request) with error details when provider change failed.
        /// HTTP 500 (Internal Server Error) when the change could not be performed.
        /// </returns>
        [HttpPost("change-provider")]
        [SwaggerOperation("ChangeDatabaseProvider")]
        [SwaggerResponse(StatusCodes.Status202Accepted, type: typeof(ChangeDatabaseConfigurationResult))]
        [SwaggerResponse(StatusCodes.Status400BadRequest)]
        [SwaggerResponse(StatusCodes.Status500InternalServerError)]
        [SwaggerResponse(StatusCodes.Status502BadGateway)]
        [SwaggerResponse(StatusCodes.Status503ServiceUnavailable)]
        public async Task<IActionResult> ChangeDatabaseProviderAsync([FromClaim("emails"), Required] string userId, [FromBody] DBConfiguration targetDBConfig, CancellationToken cancellationToken)
        {
            // Same pre-check as in validation, so no provider change is attempted while the store
            // checker reports a problem.
            var storeCheckerReport = _storeCheckerService.GetActionResultFromStoreConnection();
            if (storeCheckerReport != null)
            {
                return storeCheckerReport;
            }

           
            try
            {
                // Created before the service call so the null branch below can return it with only
                // Message set and the other fields left at their defaults.
                var result = new ChangeDatabaseConfigurationResult();
                var configuration = new ActiveCachingDBConfig
                        {
                            Provider = targetDBConfig.Provider,
                            ACDatabase = targetDBConfig.ACDatabase,
                            ISDatabase = targetDBConfig.ISDatabase
                        };                
                // The setup service performs the whole change; the controller neither checks the
                // body beforehand nor calls ValidateConfigurationAsync first.
                var completionResult = await _databaseSetupService.CompleteProviderChangeAsync(configuration, cancellationToken);
                if (completionResult == null)
                {
                    _logger.LogError("Unexpected result of changing the database provider: IDatabaseSetupService.CompleteProviderChangeAsync() returned null");
                    result.Message = "Failed to change the database provider due to internal service error.";
                    return StatusCode(StatusCodes.Status500InternalServerError, result);
                }

                // Message, Errors and RestartRequired are copied before Success is checked, so a
                // 400 body carries the service's RestartRequired value as well.
                result.Message = completionResult.Message;
                result.Errors = completionResult.Errors;
                result.RestartRequired = completionResult.RestartRequired;

                if (!completionResult.Success)
                {
                    // Operation failed - log details and return 400
                    _logger.LogError($"Failed to change the database provider: {completionResult.Message}. {completionResult.Errors}");
                    return BadRequest(result);
                }

                // Operation succeeded - return success result and request application restart
                Response.OnCompleted(async () =>
                {
                    // Registered through Response.OnCompleted, so the client receives the 202
                    // before any restart is requested; this runs whenever Success is true,
                    // whatever RestartRequired says. Exceptions are caught and logged because the
                    // response has already gone and can no longer report them.
                    try
                    {
                        _restartCoordinator.RequestRestart(ApplicationRestartReason.DatabaseProviderChanged);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to request application restart.");
                    }
                    // RequestRestart is synchronous; this await only gives the lambda the
                    // Task-returning shape that OnCompleted expects.
                    await Task.CompletedTask;
                });

                // 202 rather than 200 tells the client the change has been accepted, with the
                // restart still to follow after this response.
                return Accepted(result);
            }
            catch (Exception ex)
            {
                // Exceptions from the service or from building the result end as a 500 with a
                // fixed message. Nothing is registered for restart on this path, because the
                // callback is only added after a successful result.
                _logger.LogError(ex, "Exception occurred while changing the database provider.");
                return StatusCode(StatusCodes.Status500InternalServerError, new { Error = "An error occurred while changing the database provider." });
            }
        }

        /// <summary>
        /// Retrieves the current database configuration status.
        /// </summary>
        /// <returns>
        /// HTTP 200 (OK) containing the current database configuration status information.
        /// </returns>
        [HttpGet("status")]
        [SwaggerOperation("Status")]
        [SwaggerResponse(StatusCodes.Status200OK, type: typeof(DatabaseConfigurationState))]
        [SwaggerResponse(StatusCodes.Status500InternalServerError)]
        [SwaggerResponse(StatusCodes.Status502BadGateway)]
        [SwaggerResponse(StatusCodes.Status503ServiceUnavailable)]
        public async Task<IActionResult> Status()
        {           
            // Same store pre-check as the other actions; unlike them, this action takes no user
            // claim or cancellation token.
            var storeCheckerReport = _storeCheckerService.GetActionResultFromStoreConnection();
            if (storeCheckerReport != null)
            {
                return storeCheckerReport;
            }

            try
            {                
                // The store's current status object is returned directly as the 200 body, without
                // any mapping into a separate DTO.
                var statusState = _databaseConfigurationStore.LocalDatabaseConfigurationStatus;                
                return Ok(statusState);
            }
            catch (Exception ex)
            {
                // Logged as critical, and unlike the validation and change actions, the exception
                // message itself is sent as the 500 response body.
                _logger.LogCritical(ex, "Internal error in the AldaTor service");
                return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Retrieves the current database configuration.
        /// </summary>
        /// <param name="userId">Mandatory claim 'emails' claim identifying the authenticated user.</param>
        /// <param name="cancellationToken">Cancellation token for asynchronous operations.</param>
        /// <returns>
        /// HTTP 200 (OK) containing the current database configuration.
        /// </returns>
        [HttpGet("current-configuration")]
        [SwaggerOperation("GetCurrentConfiguration")]
        [SwaggerResponse(StatusCodes.Status200OK, type: typeof(DBConfiguration))]
        [SwaggerResponse(StatusCodes.Status500InternalServerError)]
        [SwaggerResponse(StatusCodes.Status502BadGateway)]
        [SwaggerResponse(StatusCodes.Status503ServiceUnavailable)]
        public async Task<IActionResult> GetCurrentConfiguration([FromClaim("emails"), Required] string userId, CancellationToken cancellationToken)
        {
            // Same store pre-check, applied before the configuration is read.
            var storeCheckerReport = _storeCheckerService.GetActionResultFromStoreConnection();
            if (storeCheckerReport != null)
            {
                return storeCheckerReport;
            }
            
            try
            {
                // The configuration comes from the setup service rather than from the store used
                // by Status.
                var dBConfiguration = await _databaseSetupService.GetCurrentConfigurationAsync(cancellationToken);                
                // ToDBConfiguration uses the connection string resolver to turn the service's
                // configuration into the response DTO, so a failure during that conversion also
                // ends in the catch below.
                return Ok(dBConfiguration.ToDBConfiguration(_connectionStringResolver));
            }
            catch (Exception ex)
            {
                // As in Status, the exception is logged as critical and its message becomes the
                // 500 body.
                _logger.LogCritical(ex, "Internal error in the AldaTor service");
                return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
            }
        }
        

        /// <summary>
        /// Retrieves information about a specific database provider.
        /// </summary>
        /// <param name="userId">Mandatory claim 'emails' claim identifying the authenticated user.</param>
        /// <param name="providerName">Database provider.</param>
        /// <param name="cancellationToken">Cancellation token for asynchronous operations.</param>
        /// <returns>
        /// HTTP 200 (OK) containing the database provider information.
        /// </returns>
        [HttpGet("{providerName}/info")]
        [SwaggerOperation("GetDatabaseProviderInfo")]
        [SwaggerResponse(StatusCodes.Status200OK, type: typeof(DatabaseProviderInfo))]
        [SwaggerResponse(StatusCodes.Status500InternalServerError)]
        [SwaggerResponse(StatusCodes.Status502BadGateway)]
        [SwaggerResponse(StatusCodes.Status503ServiceUnavailable)]
        public async Task<IActionResult> GetDatabaseProviderInfo([FromClaim("emails"), Required] string userId, [FromRoute] [Required] DatabaseProvider providerName, CancellationToken cancellationToken)
        {
            // Same store pre-check; the route value has already been bound to a DatabaseProvider
            // value before this runs.
            var storeCheckerReport = _storeCheckerService.GetActionResultFromStoreConnection();
            if (storeCheckerReport != null)
            {
                return storeCheckerReport;
            }
            
            try
            {
                // The lookup is synchronous and its result is returned as is, so whatever the
                // service gives for this provider becomes the 200 body.
                var databaseProviderInfo = _databaseSetupService.GetDatabaseProviderInfo(providerName);                
                return Ok(databaseProviderInfo);
            }
            catch (Exception ex)
            {
                // Any exception from the lookup is logged as critical and its message is returned
                // as the 500 body.
                _logger.LogCritical(ex, "Internal error in the AldaTor service");
                return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
            }
        }
    }
}
