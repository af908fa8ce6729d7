/*
 * Exposes authorized endpoints under api/v1/Twins to add, read, list, update and delete digital
 * twin metadata inside one organisation deployment. The route segments orgExtId and
 * deploymentExtId select the deployment, and twinName selects a single twin. Every action first
 * asks the database configuration store whether a database is set up and, if not, returns its
 * status result unchanged. Otherwise it wraps the route pair in an ExternalDeploymentKey and makes
 * one service call with the caller's claim value. The controller keeps no state between requests;
 * its own logic maps the service's return values and exception types to HTTP status codes. One
 * exception type can mean different statuses: ArgumentException is 400 when adding or reading but
 * 404 when updating or deleting.
 */
using System.ComponentModel.DataAnnotations;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Aldator.Modules.WebService.Api.Attributes;
using Aldator.Modules.WebService.Api.Models;
using Aldator.Modules.WebService.Api.Shared.Attributes;
using Aldator.Modules.WebService.ServiceLayer;
using Aldator.Modules.WebService.ServiceLayer.Database;
using Aldator.Modules.WebService.ServiceLayer.DigitalTwinMetadata;

using Swashbuckle.AspNetCore.Annotations;

namespace Aldator.Modules.WebService.Api.Controllers;

/// <summary>
/// Provides endpoints for managing digital twin metadata.
/// </summary>
[Authorize]
[ApiController]
[ValidateModelState]
[Route("api/v1/[controller]")]
public class TwinsController : ControllerBase
{
    /// <summary>
    /// Performs all reads and writes of twin metadata; each action makes exactly one call to it.
    /// </summary>
    private readonly IDigitalTwinMetadataService _digitalTwinMetadataService;
    /// <summary>
    /// Consulted first in every action; when no database is configured, the store's own result is
    /// the response.
    /// </summary>
    private readonly IDatabaseConfigurationStore _databaseConfigurationStore;
    /// <summary>
    /// Written for permission failures and for the unavailable and unexpected branches; the
    /// ArgumentException and ApplicationException branches return without logging.
    /// </summary>
    private readonly ILogger<TwinsController> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="TwinsController"/> class.
    /// </summary>
    /// <param name="digitalTwinMetadataService">Service for managing digital twins metadata.</param>
    /// <param name="databaseConfigurationStore">Manages the database connection settings.</param>
    /// <param name="logger">The logger instance for logging events and errors.</param>
    public TwinsController(
        IDigitalTwinMetadataService digitalTwinMetadataService,
        IDatabaseConfigurationStore databaseConfigurationStore,
        ILogger<TwinsController> logger
    )
    {
        _digitalTwinMetadataService = digitalTwinMetadataService;
        _databaseConfigurationStore = databaseConfigurationStore;
        _logger = logger;
    }

    /// <summary>
    /// Adds a new digital twin to the specified deployment.
    /// </summary>
    /// <param name="userId">The ID of the user making the request (obtained from authentication claims).</param>
    /// <param name="request">The contains digital twin metadata.</param>
    /// <param name="orgExtId">The external organization identifier.</param>
    /// <param name="deploymentExtId">The external deployment identifier.</param>
    /// <returns>
    /// <see cref="IActionResult"/> indicating the result of the operation:
    /// <list type="bullet">
    /// <item><description><see cref="CreatedResult"/> (201) if the digital twin is successfully added.</description></item>
    /// <item><description><see cref="UnauthorizedResult"/> (401) if the user is not authorized to perform this operation, or
    /// the deployemnt was not found.</description></item>
    /// <item><description><see cref="ObjectResult"/> (500) if an unexpected error occurs during service operation.</description></item>
    /// <item><description><see cref="ObjectResult"/> (503) if the data grid is unavailable.</description></item>
    /// <item><description><see cref="BadRequestObjectResult"/> (400) if the model state or an argument is invalid.</description></item>
    /// </list>
    /// </returns>
    [HttpPost("{orgExtId}/{deploymentExtId}")]
    [SwaggerOperation(OperationId = "AddDigitalTwin")]
    [SwaggerResponse(201)]
    public virtual async Task<IActionResult> AddDigitalTwin([FromClaim("emails"), Required] string userId, [FromBody, Required] DigitalTwinMetadataAddRequest request,
                                                                      [FromRoute, Required] string orgExtId,
                                                                      [FromRoute, Required] string deploymentExtId)
    {
        // Ends the request before any key is built or the service is called.
        if (!_databaseConfigurationStore.IsDatabaseConfigured())
        {
            return _databaseConfigurationStore.DatabaseConfigurationStatus();
        }
        var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);
        try
        {
            // The twin's name comes from the request body, not the route, because this route has
            // no twinName segment; the description is passed on as given.
            await _digitalTwinMetadataService.AddDigitalTwinMetadataAsync(userId, deploymentKey, request.DigitalTwinName, request.Description);
            // 201 with no location and no body.
            return Created();
        }
        catch (ArgumentException e)
        {
            // ArgumentException and its subclasses, such as ArgumentNullException, map to 400 here
            // because the input for the new twin was rejected.
            return BadRequest(e.Message);
        }
        catch (ApplicationException e)
        {
            // ArgumentException and InvalidOperationException derive from SystemException, not
            // ApplicationException, so the order of these three clauses never changes which one
            // runs. The body puts a fixed sentence before the exception message.
            var msg = "An error occurred when adding the digital twin metadata.";
            return StatusCode(StatusCodes.Status500InternalServerError, $"{msg}. {e.Message}");
        }
        catch (InvalidOperationException e)
        {
            // The service reports a permission failure or an unknown deployment as
            // InvalidOperationException, which becomes 401 with its message; subclasses of
            // InvalidOperationException land here too.
            _logger.LogWarning(e, "User {0} was forbidden from adding the digital twin metadata.", userId);
            return Unauthorized(e.Message);
        }
        catch (Exception e) when (e.AldaTorUnavailableCatchFilter())
        {
            // The filtered clause comes after the typed ones, so an unavailability exception of
            // one of those types is mapped by its type instead of to 503.
            _logger.LogCritical(e, "AldaTor data grid is unavailable");
            return StatusCode(StatusCodes.Status503ServiceUnavailable, e.Message);
        }
        catch (Exception e)
        {
            // Any exception not matched above becomes 500, with the raw message as the body.
            _logger.LogCritical(e, "Internal error in the AldaTor service");
            return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
        }
    }

    /// <summary>
    /// Retrieves a digital twin metadata from the specified deployment.
    /// </summary>
    /// <param name="userId">The ID of the user making the request (obtained from authentication claims).</param>
    /// <param name="orgExtId">The external organization identifier.</param>
    /// <param name="deploymentExtId">The external deployment identifier.</param>
    /// <param name="twinName">Unique name of a digital twin.</param>
    /// <returns>
    /// <see cref="IActionResult"/> indicating the result of the operation:
    /// <list type="bullet">
    /// <item><description><see cref="OkResult"/> (200) if the digital twin is successfully retrieved.</description></item>
    /// <item><description><see cref="NotFoundResult"/> (404) if the digital twin was not found.</description></item>
    /// <item><description><see cref="UnauthorizedResult"/> (401) if the user is not authorized to perform this operation, or
    /// the deployemnt was not found.</description></item>
    /// <item><description><see cref="ObjectResult"/> (500) if an unexpected error occurs during service operation.</description></item>
    /// <item><description><see cref="ObjectResult"/> (503) if the data grid is unavailable.</description></item>
    /// <item><description><see cref="BadRequestObjectResult"/> (400) if the model state or an argument is invalid.</description></item>
    /// </list>
    /// </returns>
    [HttpGet("{orgExtId}/{deploymentExtId}/{twinName}")]
    [SwaggerOperation(OperationId = "GetDigitalTwin")]
    [SwaggerResponse(200, type: typeof(DigitalTwinMetadataDTO))]
    public virtual async Task<IActionResult> GetDigitalTwin([FromClaim("emails"), Required] string userId,
                                                            [FromRoute, Required] string orgExtId,
                                                            [FromRoute, Required] string deploymentExtId,
                                                            [FromRoute, Required] string twinName)
    {
        // Same gate as every other action; no service call happens when it trips.
        if (!_databaseConfigurationStore.IsDatabaseConfigured())
        {
            return _databaseConfigurationStore.DatabaseConfigurationStatus();
        }
        var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);
        try
        {
            // A null result means the named twin was not found; errors arrive as exceptions
            // instead.
            DigitalTwinMetadataDTO? meta = await _digitalTwinMetadataService.GetDigitalTwinMetadataAsync(userId, deploymentKey, twinName);
            if (meta is not null)
            {
                return Ok(meta);
            }
            // 404 with no body, whereas the update and delete actions put the exception message in
            // their 404 body.
            return NotFound();
        }
        catch (ArgumentException e)
        {
            // For a read, an ArgumentException counts as bad input (400), not as a missing twin.
            return BadRequest(e.Message);
        }
        catch (ApplicationException e)
        {
            var msg = "An error occurred when retrieving the digital twin metadata.";
            // Same 500 format as the other actions: a fixed sentence, then the exception message.
            return StatusCode(StatusCodes.Status500InternalServerError, $"{msg}. {e.Message}");
        }
        catch (InvalidOperationException e)
        {
            // Permission failure or unknown deployment becomes 401, logged as a warning with the
            // caller's claim value.
            _logger.LogWarning(e, "User {0} was forbidden from retrieving the digital twin metadata.", userId);
            return Unauthorized(e.Message);
        }
        catch (Exception e) when (e.AldaTorUnavailableCatchFilter())
        {
            // Only exceptions the availability filter accepts get 503; the rest fall through to
            // 500.
            _logger.LogCritical(e, "AldaTor data grid is unavailable");
            return StatusCode(StatusCodes.Status503ServiceUnavailable, e.Message);
        }
        catch (Exception e)
        {
            // Final fallback; the client sees the exception message as the body.
            _logger.LogCritical(e, "Internal error in the AldaTor service");
            return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
        }
    }

    /// <summary>
    /// Retrieves all digital twins metadata from the specified deployment.
    /// </summary>
    /// <param name="userId">The ID of the user making the request (obtained from authentication claims).</param>
    /// <param name="orgExtId">The external organization identifier.</param>
    /// <param name="deploymentExtId">The external deployment identifier.</param>
    /// <returns>
    /// <see cref="IActionResult"/> indicating the result of the operation:
    /// <list type="bullet">
    /// <item><description><see cref="OkResult"/> (200) if the digital twins are successfully retrieved.</description></item>
    /// <item><description><see cref="NoContentResult"/> (204) if the deployment has no digital twins.</description></item>
    /// <item><description><see cref="UnauthorizedResult"/> (401) if the user is not authorized to perform this operation, or
    /// the deployemnt was not found.</description></item>
    /// <item><description><see cref="ObjectResult"/> (500) if an unexpected error occurs during service operation.</description></item>
    /// <item><description><see cref="ObjectResult"/> (503) if the data grid is unavailable.</description></item>
    /// <item><description><see cref="BadRequestObjectResult"/> (400) if the model state or an argument is invalid.</description></item>
    /// </list>
    /// </returns>
    [HttpGet("{orgExtId}/{deploymentExtId}")]
    [SwaggerOperation(OperationId = "GetAllDigitalTwins")]
    [SwaggerResponse(200, type: typeof(IEnumerable<DigitalTwinMetadataDTO>))]
    public virtual async Task<IActionResult> GetAllDigitalTwins([FromClaim("emails"), Required] string userId,
                                                                [FromRoute, Required] string orgExtId,
                                                                [FromRoute, Required] string deploymentExtId)
    {
        // Checked before any work, as in every action of this controller.
        if (!_databaseConfigurationStore.IsDatabaseConfigured())
        {
            return _databaseConfigurationStore.DatabaseConfigurationStatus();
        }
        var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);
        try
        {
            // The caller's claim value and the deployment key are the only inputs; every twin of
            // that deployment comes back as one sequence.
            IEnumerable<DigitalTwinMetadataDTO> models = await _digitalTwinMetadataService.GetAllDigitalTwinMetadataAsync(userId, deploymentKey);
            // Any stops at the first element, so an empty result is detected without reading the
            // whole sequence.
            if (models.Any())
            {
                return Ok(models);
            }
            // An empty deployment answers 204 with no body rather than 200 with an empty array, so
            // clients must handle both.
            return NoContent();
        }
        catch (ArgumentException e)
        {
            // ArgumentException becomes 400 here, as in the other read and add actions.
            return BadRequest(e.Message);
        }
        catch (ApplicationException e)
        {
            var msg = "An error occurred when retrieving the digital twin metadata.";
            // Same message text as the single-twin read, so the body does not tell the two
            // endpoints apart.
            return StatusCode(StatusCodes.Status500InternalServerError, $"{msg}. {e.Message}");
        }
        catch (InvalidOperationException e)
        {
            _logger.LogWarning(e, "User {0} was forbidden from retrieving the digital twin metadata.", userId);
            // 401 covers both a permission failure and an unknown deployment, since both arrive as
            // InvalidOperationException.
            return Unauthorized(e.Message);
        }
        catch (Exception e) when (e.AldaTorUnavailableCatchFilter())
        {
            _logger.LogCritical(e, "AldaTor data grid is unavailable");
            // Data grid unavailability reported by the filter becomes 503.
            return StatusCode(StatusCodes.Status503ServiceUnavailable, e.Message);
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, "Internal error in the AldaTor service");
            // Everything else becomes 500 with the raw message.
            return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
        }
    }

    /// <summary>
    /// Updates a digital twin metadata in the specified deployment.
    /// </summary>
    /// <param name="userId">The ID of the user making the request (obtained from authentication claims).</param>
    /// <param name="request">The contains digital twin metadata.</param>
    /// <param name="orgExtId">The external organization identifier.</param>
    /// <param name="deploymentExtId">The external deployment identifier.</param>
    /// <param name="twinName">Unique name of a digital twin.</param>
    /// <returns>
    /// <see cref="IActionResult"/> indicating the result of the operation:
    /// <list type="bullet">
    /// <item><description><see cref="OkResult"/> (200) if the digital twin is successfully updated.</description></item>
    /// <item><description><see cref="NotFoundObjectResult"/> (404) if the digital twin was not found.</description></item>
    /// <item><description><see cref="UnauthorizedResult"/> (401) if the user is not authorized to perform this operation, or
    /// the deployemnt was not found.</description></item>
    /// <item><description><see cref="ObjectResult"/> (500) if an unexpected error occurs during service operation.</description></item>
    /// <item><description><see cref="ObjectResult"/> (503) if the data grid is unavailable.</description></item>
    /// <item><description><see cref="BadRequestObjectResult"/> (400) if the model state is invalid or the name is missing.</description></item>
    /// </list>
    /// </returns>
    [HttpPut("{orgExtId}/{deploymentExtId}/{twinName}")]
    [SwaggerOperation(OperationId = "UpdateDigitalTwin")]
    [SwaggerResponse(200)]
    public virtual async Task<IActionResult> UpdateDigitalTwin([FromClaim("emails"), Required] string userId,
                                                                      [FromRoute, Required] string orgExtId,
                                                                      [FromRoute, Required] string deploymentExtId,
                                                                      [FromBody, Required] DigitalTwinMetadataUpdateRequest request,
                                                                      [FromRoute, Required] string twinName)
    {
        // Gate runs before the name check, so an unconfigured database wins over a missing name.
        if (!_databaseConfigurationStore.IsDatabaseConfigured())
        {
            return _databaseConfigurationStore.DatabaseConfigurationStatus();
        }
        var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);
        // String.IsNullOrEmpty rejects a null or empty name with 400 "Missing name". The check
        // runs before the try, so neither the service nor the logger is called for it.
        if (String.IsNullOrEmpty(twinName))
        {
            return BadRequest("Missing name");
        }
        try
        {
            // Only request.Description is taken from the body; the twin to change is identified by
            // the route name.
            await _digitalTwinMetadataService.UpdateDigitalTwinMetadataAsync(userId, deploymentKey, twinName, request.Description, null);
            // 200 with no body.
            return Ok();
        }
        catch (ArgumentException e)
        {
            // Here ArgumentException is read as a missing twin, giving 404 with the message as the
            // body, whereas the add and get actions return 400 for the same type.
            return NotFound(e.Message);
        }
        catch (ApplicationException e)
        {
            var msg = "An error occurred when updating the digital twin metadata.";
            // 500 for an ApplicationException, with a fixed sentence placed before the exception
            // message.
            return StatusCode(StatusCodes.Status500InternalServerError, $"{msg}. {e.Message}");
        }
        catch (InvalidOperationException e)
        {
            _logger.LogWarning(e, "User {0} was forbidden from updating the digital twin metadata.", userId);
            // A permission failure or unknown deployment becomes 401, logged with the caller's
            // claim value.
            return Unauthorized(e.Message);
        }
        catch (Exception e) when (e.AldaTorUnavailableCatchFilter())
        {
            _logger.LogCritical(e, "AldaTor data grid is unavailable");
            // 503 only when the availability filter accepts the exception.
            return StatusCode(StatusCodes.Status503ServiceUnavailable, e.Message);
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, "Internal error in the AldaTor service");
            // Remaining exceptions become 500 with their raw message.
            return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
        }
    }

    /// <summary>
    /// Deletes a digital twin metadata from the specified deployment.
    /// </summary>
    /// <param name="userId">The ID of the user making the request (obtained from authentication claims).</param>
    /// <param name="orgExtId">The external organization identifier.</param>
    /// <param name="deploymentExtId">The external deployment identifier.</param>
    /// <param name="twinName">Unique name of a digital twin.</param>
    /// <returns>
    /// <see cref="IActionResult"/> indicating the result of the operation:
    /// <list type="bullet">
    /// <item><description><see cref="OkResult"/> (200) if the digital twin is successfully deleted.</description></item>
    /// <item><description><see cref="NotFoundObjectResult"/> (404) if the digital twin was not found.</description></item>
    /// <item><description><see cref="UnauthorizedResult"/> (401) if the user is not authorized to perform this operation, or
    /// the deployemnt was not found.</description></item>
    /// <item><description><see cref="ObjectResult"/> (500) if an unexpected error occurs during service operation.</description></item>
    /// <item><description><see cref="ObjectResult"/> (503) if the data grid is unavailable.</description></item>
    /// <item><description><see cref="BadRequestObjectResult"/> (400) if the model state is invalid.</description></item>
    /// </list>
    /// </returns>
    [HttpDelete("{orgExtId}/{deploymentExtId}/{twinName}")]
    [SwaggerOperation(OperationId = "DeleteDigitalTwin")]
    [SwaggerResponse(200)]
    public virtual async Task<IActionResult> DeleteDigitalTwin([FromClaim("emails"), Required] string userId,
                                                                      [FromRoute, Required] string orgExtId,
                                                                      [FromRoute, Required] string deploymentExtId,
                                                                      [FromRoute, Required] string twinName)
    {
        if (!_databaseConfigurationStore.IsDatabaseConfigured())
        {
            // Same configuration gate as the other actions.
            return _databaseConfigurationStore.DatabaseConfigurationStatus();
        }
        var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);
        try
        {
            // Deletes the twin named in the route; an ArgumentException from the service is
            // answered with 404 below.
            await _digitalTwinMetadataService.DeleteDigitalTwinMetadataAsync(userId, deploymentKey, twinName);
            // 200 with no body once the service call completes.
            return Ok();
        }
        catch (ArgumentException e)
        {
            // ArgumentException becomes 404 with the message as the body.
            return NotFound(e.Message);
        }
        catch (ApplicationException e)
        {
            var msg = "An error occurred when deleting the digital twin metadata.";
            // The body starts with a fixed sentence, followed by the exception message.
            return StatusCode(StatusCodes.Status500InternalServerError, $"{msg}. {e.Message}");
        }
        catch (InvalidOperationException e)
        {
            _logger.LogWarning(e, "User {0} was forbidden from deleting the digital twin metadata.", userId);
            // 401 for a permission failure or unknown deployment, with a warning logged.
            return Unauthorized(e.Message);
        }
        catch (Exception e) when (e.AldaTorUnavailableCatchFilter())
        {
            _logger.LogCritical(e, "AldaTor data grid is unavailable");
            // 503 when the availability filter accepts the exception.
            return StatusCode(StatusCodes.Status503ServiceUnavailable, e.Message);
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, "Internal error in the AldaTor service");
            // All other exceptions become 500.
            return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
        }
    }

    /// <summary>
    /// Deletes all digital twins metadata from the specified deployment.
    /// </summary>
    /// <param name="userId">The ID of the user making the request (obtained from authentication claims).</param>
    /// <param name="orgExtId">The external organization identifier.</param>
    /// <param name="deploymentExtId">The external deployment identifier.</param>
    /// <returns>
    /// <see cref="IActionResult"/> indicating the result of the operation:
    /// <list type="bullet">
    /// <item><description><see cref="OkResult"/> (200) if the digital twins are successfully deleted.</description></item>
    /// <item><description><see cref="NotFoundObjectResult"/> (404) if an argument is not found.</description></item>
    /// <item><description><see cref="UnauthorizedResult"/> (401) if the user is not authorized to perform this operation, or
    /// the deployemnt was not found.</description></item>
    /// <item><description><see cref="ObjectResult"/> (500) if an unexpected error occurs during service operation.</description></item>
    /// <item><description><see cref="ObjectResult"/> (503) if the data grid is unavailable.</description></item>
    /// <item><description><see cref="BadRequestObjectResult"/> (400) if the model state is invalid.</description></item>
    /// </list>
    /// </returns>
    [HttpDelete("{orgExtId}/{deploymentExtId}")]
    [SwaggerOperation(OperationId = "DeleteAllDigitalTwins")]
    [SwaggerResponse(200)]
    public virtual async Task<IActionResult> DeleteAllDigitalTwins([FromClaim("emails"), Required] string userId,
                                                                      [FromRoute, Required] string orgExtId,
                                                                      [FromRoute, Required] string deploymentExtId)
    {
        if (!_databaseConfigurationStore.IsDatabaseConfigured())
        {
            // Gate first; without a database no deletion is attempted.
            return _databaseConfigurationStore.DatabaseConfigurationStatus();
        }
        var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);
        try
        {
            // Removes every twin of the deployment in one service call; an ArgumentException from
            // the service becomes 404 below.
            await _digitalTwinMetadataService.DeleteAllDigitalTwinMetadataAsync(userId, deploymentKey);
            // 200 with no body; no count of removed twins is returned.
            return Ok();
        }
        catch (ArgumentException e)
        {
            // Unlike the single-twin routes, no twin name is involved, so this 404 reflects
            // whatever argument the service rejected.
            return NotFound(e.Message);
        }
        catch (ApplicationException e)
        {
            var msg = "An error occurred when deleting the digital twin metadata.";
            // Same message text as DeleteDigitalTwin.
            return StatusCode(StatusCodes.Status500InternalServerError, $"{msg}. {e.Message}");
        }
        catch (InvalidOperationException e)
        {
            _logger.LogWarning(e, "User {0} was forbidden from deleting the digital twin metadata.", userId);
            // 401 for a permission failure or unknown deployment, logged as a warning.
            return Unauthorized(e.Message);
        }
        catch (Exception e) when (e.AldaTorUnavailableCatchFilter())
        {
            _logger.LogCritical(e, "AldaTor data grid is unavailable");
            // 503 when the availability filter accepts the exception.
            return StatusCode(StatusCodes.Status503ServiceUnavailable, e.Message);
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, "Internal error in the AldaTor service");
            // Final fallback, 500 with the raw message.
            return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
        }
    }
}
