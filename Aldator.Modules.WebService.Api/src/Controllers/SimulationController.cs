/*
 * Exposes two authorized endpoints under api/v1/Simulation for one organisation deployment. A GET
 * returns the simulation parameters, and a POST hands a command with short parameters to the
 * simulation service. Both first ask the database configuration store whether a database is set
 * up, and if not they return its status result unchanged, so the service is never called without
 * one. Otherwise the route pair becomes an ExternalDeploymentKey, the service does the work, and
 * the controller maps the exception types it throws to HTTP status codes. Only the command
 * endpoint writes to the grid logger: it records refused commands and, on success, the text the
 * service returned.
 */
using System.ComponentModel.DataAnnotations;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Aldator.Modules.WebService.Api.Attributes;
using Aldator.Modules.WebService.Api.Shared.Attributes;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.ServiceLayer;
using Aldator.Modules.WebService.ServiceLayer.Database;
using Aldator.Modules.WebService.ServiceLayer.GridLogging;
using Aldator.Modules.WebService.ServiceLayer.Simulation;

using Swashbuckle.AspNetCore.Annotations;

namespace Aldator.Modules.WebService.Api.Controllers;

/// <summary>
/// Provides endpoints for managing simulation parameters and processing simulation commands.
/// </summary>
[Authorize]
[ApiController]
[ValidateModelState]
[Route("api/v1/[controller]")]
public class SimulationController : ControllerBase
{
    /// <summary>
    /// Does all the reading and command work; the controller adds no simulation logic of its own.
    /// </summary>
    private readonly ISimulationService _simulationService;
    /// <summary>
    /// Consulted at the start of every action; a false IsDatabaseConfigured ends the request before
    /// anything else runs.
    /// </summary>
    private readonly IDatabaseConfigurationStore _databaseConfigurationStore;
    /// <summary>
    /// Local diagnostic log; every failure branch in this class writes an entry here before
    /// returning.
    /// </summary>
    private readonly ILogger<SimulationController> _logger;
    /// <summary>
    /// Per-deployment log keyed by user and ExternalDeploymentKey, always called with "system" as
    /// its last argument; only ProcessSimulationCommand writes to it.
    /// </summary>
    private readonly IGridLogger _gridLogger;

    /// <summary>
    /// Initializes a new instance of the <see cref="SimulationController"/> class.
    /// </summary>
    /// <param name="simulationService">Service for managing simulation parameters and commands.</param>
    /// <param name="databaseConfigurationStore">Manages the database connection settings.</param>
    /// <param name="logger">The logger instance for logging events and errors.</param>
    /// <param name="gridLogger">Logger for event grid-related logging.</param>
    public SimulationController(
        ISimulationService simulationService,
        IDatabaseConfigurationStore databaseConfigurationStore,
        ILogger<SimulationController> logger,
        IGridLogger gridLogger
)
    {
        _simulationService = simulationService;
        _databaseConfigurationStore = databaseConfigurationStore;
        _logger = logger;
        _gridLogger = gridLogger;
    }

    /// <summary>
    /// Retrieves the parameters of the simulation session.
    /// </summary>
    /// <param name="userId">The ID of the user making the request (obtained from authentication claims).</param>
    /// <param name="orgExtId">The external organization identifier.</param>
    /// <param name="deploymentExtId">The external deployment identifier.</param>
    /// <returns>
    /// <see cref="IActionResult"/> indicating the result of the operation:
    /// <list type="bullet">
    /// <item><description><see cref="OkResult"/> (200) if parameters are successfully retrieved.</description></item>
    /// <item><description><see cref="UnauthorizedResult"/> (401) if the user is not authorized to perform this operation, or
    /// the deployemnt was not found.</description></item>
    /// <item><description><see cref="ObjectResult"/> (500) if an unexpected error occurs during service operation.</description></item>
    /// <item><description><see cref="ObjectResult"/> (503) if the data grid is unavailable.</description></item>
    /// <item><description><see cref="BadRequestObjectResult"/> (400) if the model state is invalid.</description></item>
    /// </list>
    /// </returns>
    [HttpGet("{orgExtId}/{deploymentExtId}")]
    [SwaggerOperation(OperationId = "GetSimulationParameters")]
    [SwaggerResponse(200, type: typeof(SimulationParameters))]
    public virtual async Task<IActionResult> GetSimulationParameters([FromClaim("emails"), Required] string userId,
                                                                     [FromRoute, Required] string orgExtId,
                                                                     [FromRoute, Required] string deploymentExtId)
    {
        // Checked before the key is built, so an unconfigured database answers every request the
        // same way whatever the route values or caller.
        if (!_databaseConfigurationStore.IsDatabaseConfigured())
        {
            return _databaseConfigurationStore.DatabaseConfigurationStatus();
        }
        try
        {
            // Built inside the try, so an exception from the key constructor is mapped by the
            // handlers below rather than escaping the action.
            var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);
            SimulationParameters parameters = await _simulationService.GetSimulationParameters(userId, deploymentKey);
            // 200 with the parameters object as the body.
            return Ok(parameters);
        }
        catch (InvalidOperationException e)
        {
            // The service reports a permission problem or an unknown deployment as
            // InvalidOperationException, which becomes 401 with the exception message as the body.
            // Catch clauses are tried in order, so an InvalidOperationException that would also
            // pass the unavailability filter still ends up here.
            _logger.LogWarning(e, "User {0} does not have permissions to retrieve simulation parameters", userId);
            return Unauthorized(e.Message);
        }
        catch (Exception e) when (e.AldaTorUnavailableCatchFilter())
        {
            // Reached only when AldaTorUnavailableCatchFilter returns true for the exception;
            // otherwise the next clause answers 500.
            _logger.LogCritical(e, "AldaTor data grid is unavailable");
            return StatusCode(StatusCodes.Status503ServiceUnavailable, e.Message);
        }
        catch (Exception e)
        {
            // Catch-all for every other exception; the raw exception message is returned as the
            // response body.
            _logger.LogCritical(e, "Internal error in the AldaTor service");
            return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
        }
    }

    /// <summary>
    /// Updates a simulation parameters and delegates for processing.
    /// </summary>
    /// <param name="userId">The ID of the user making the request (obtained from authentication claims).</param>
    /// <param name="orgExtId">The external organization identifier.</param>
    /// <param name="deploymentExtId">The external deployment identifier.</param>
    /// <param name="commandName">Type of the simulation command.</param>
    /// <param name="simulationParams">Simulation parameters to be processed along with the command received.</param>
    /// <returns>
    /// <see cref="IActionResult"/> indicating the result of the operation:
    /// <list type="bullet">
    /// <item><description><see cref="NoContentResult"/> (204) if a command is successfully processed.</description></item>
    /// <item><description><see cref="BadRequestObjectResult"/> (400) if the command could not be applied to the simulation session.</description></item>
    /// <item><description><see cref="ObjectResult"/> (500) if an unexpected error occurs during service operation.</description></item>
    /// <item><description><see cref="ObjectResult"/> (503) if the data grid is unavailable.</description></item>
    /// <item><description><see cref="BadRequestObjectResult"/> (400) if the model state is invalid.</description></item>
    /// </list>
    /// </returns>
    [HttpPost("{orgExtId}/{deploymentExtId}/{commandName}")]
    [SwaggerOperation(OperationId = "ProcessSimulationCommand")]
    public virtual async Task<IActionResult> ProcessSimulationCommand([FromClaim("emails"), Required] string userId,
                                                                      [FromRoute, Required] string orgExtId,
                                                                      [FromRoute, Required] string deploymentExtId,
                                                                      [FromRoute, Required] SimulationCommand commandName,
                                                                      [FromBody, Required] SimulationShortParameters simulationParams)
    {
        // Same gate as the GET action; when it trips, no grid log entry is written.
        if (!_databaseConfigurationStore.IsDatabaseConfigured())
        {
            return _databaseConfigurationStore.DatabaseConfigurationStatus();
        }
        string logMsg = string.Empty;
        // Built before the try so that the InvalidOperationException handler can pass it to the
        // grid logger.
        var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);
        try
        {
            // The returned string is not sent to the caller, who receives an empty 204; it is kept
            // as the text of the success entry in the grid log.
            string command = await _simulationService.ProcessSimulationCommand(userId, deploymentKey, commandName, simulationParams);
            logMsg = command;
        }
        catch (InvalidOperationException e)
        {
            // A command the service refuses is treated as a client error. It is logged locally and
            // to the deployment's grid log, then answered with 400 and the message. The grid entry
            // has the form "An error occurred when <command> the simulation session: <message>",
            // with commandName written as its enum text.
            _logger.LogError(e, "User {0} attempted to {1} simulation session, but an error occurred: {2}", userId, commandName, e.Message);
            _gridLogger.LogError(userId, deploymentKey, $"An error occurred when {commandName} the simulation session: {e.Message}", "system");
            return BadRequest(e.Message);
        }
        catch (ApplicationException e)
        {
            // An ApplicationException becomes 500 with the command named in the body; unlike the
            // 400 case, nothing is written to the grid log.
            _logger.LogError(e, "User {0} attempted to {1} simulation, but an error occurred: {2}", userId, commandName, e.Message);
            return StatusCode(StatusCodes.Status500InternalServerError, $"An error occurred when {commandName} the simulation session: {e.Message}");
        }
        catch (Exception e) when (e.AldaTorUnavailableCatchFilter())
        {
            // Placed after the two typed clauses, so it only sees exceptions that neither of them
            // matched.
            _logger.LogCritical(e, "AldaTor data grid is unavailable");
            return StatusCode(StatusCodes.Status503ServiceUnavailable, e.Message);
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, "Internal error in the AldaTor service");
            return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
        }
        // Reached only when the service call completed, because every catch clause returns; the
        // grid entry records the text the service returned for this command.
        _gridLogger.LogInformation(userId, deploymentKey, logMsg, "system");
        return NoContent();
    }
}
