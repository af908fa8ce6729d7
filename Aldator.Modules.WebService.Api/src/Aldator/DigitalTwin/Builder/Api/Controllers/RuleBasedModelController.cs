/*
 * Exposes rule validation, model validation and schema lookup for the rules engine over HTTP.
 * Every action passes its input to the injected IRulesEngineService and only turns the outcome
 * into a status code. A null or empty list of ValidationError means valid, while errors,
 * exceptions or a missing schema become 400 or 404. The actions differ in how they return errors:
 * as a list with 200, as a raw list with 400, or as flattened strings. They also differ in which
 * exceptions they catch.
 */
using System.ComponentModel.DataAnnotations;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Aldator.Modules.DigitalTwin.RulesEngine.ModelParser;
using Aldator.Modules.WebService.Api.Shared.Attributes;
using Aldator.Modules.WebService.ServiceLayer;
using Aldator.Modules.WebService.ServiceLayer.RulesEngine;
using Swashbuckle.AspNetCore.Annotations;

namespace Aldator.DigitalTwin.Builder.Api.Controllers
{
    /// <summary>
    /// Authorize covers every action, so no validation or schema lookup runs for an unauthenticated
    /// caller.
    /// </summary>
    [Authorize]
    [ApiController]
    [ValidateModelState]
    [Route("api/v1/[controller]")]
    public class RuleBasedModelController : ControllerBase
    {
        private readonly DataContext _context;
        private readonly IRulesEngineService _rulesEngineService;
        private readonly ILogger<RuleBasedModelController> _logger;

        public RuleBasedModelController(DataContext datacontext, IRulesEngineService rulesEngineService, ILogger<RuleBasedModelController> logger)
        {
            _context = datacontext;
            _rulesEngineService = rulesEngineService;
            _logger = logger;
        }
        /// <response code="200">Success</response>
        [HttpGet("ValidateRule")]
        [SwaggerOperation("ValidateRule")]
        [SwaggerResponse(statusCode: 200, type: typeof(List<ValidationError>))]
        public virtual IActionResult ValidateRule([FromBody][Required]RuleValidationRequest validationRequest)
        {
            List<ValidationError>? result = new();

            try
            {
                // Any exception from the service becomes a 400 that carries only its message.
                // Otherwise the error list, empty or not, is returned with 200, unlike the
                // route-based overload below.
                result = _rulesEngineService.ValidateRule(validationRequest.RuleToValidate, validationRequest.ModelToValidateAgainst);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }

            return Ok(result);
        }
        /// <param name="orgExtId">The organization's external ID</param>
        /// <param name="deploymentExtId">The deployment's external ID</param>
        /// <param name="modelName">The name of the model to validate against.</param>
        /// <param name="ruleDefinition">The model rule definition.</param>
        /// <response code="200">Valid Rule Definition</response>
        [HttpGet("{orgExtId}/{deploymentExtId}/{modelName}/ValidateRule")]
        [SwaggerOperation("ValidateRule")]
        [SwaggerResponse(statusCode: 200, type: typeof(List<ValidationError>))]
        public virtual IActionResult ValidateRule([FromRoute][Required]string orgExtId, [FromRoute][Required]string deploymentExtId, [FromRoute][Required] string modelName, [FromBody][Required]ModelRuleDTO ruleDefinition)
        {
            var deploymentKey = new ExternalDeploymentKey(orgExtId, deploymentExtId);
            // The two route IDs form one deployment key, which is passed to the service with the
            // model name. Exceptions here are not caught and propagate.
            List<ValidationError>? result = _rulesEngineService.ValidateRule(ruleDefinition, modelName, deploymentKey);

            // Null and empty both mean valid and give a 200 with no body. Any error returns 400
            // with the raw ValidationError list.
            if (result is null || result.Count == 0)
            {
                return Ok();
            }

            return BadRequest(result);
        }

        /// <param name="model">The model.</param>
        /// <response code="200">Success</response>
        [HttpPost("ValidateModel")]
        [SwaggerOperation("ValidateModel")]
        [SwaggerResponse(statusCode: 200, type: typeof(List<string>))]
        public virtual IActionResult ValidateModel([FromBody][Required]RulesEngineModelDTO model)
        {
            List<ValidationError>? result = _rulesEngineService.ValidateModel(model);


            // When the model is valid, the null or empty list itself is returned with 200.
            if (result is null || result.Count == 0)
            {
                return Ok(result);
            }

            List<string> errorResult = [];
            foreach (ValidationError error in result)
            {
                // Each error becomes one string. RuleName R1, a Position other than its default
                // shown as 12, and message Unknown field give "In rule R1 (at position 12):
                // Unknown field". With neither RuleName nor Position set, only the message
                // remains, because ": " is added only after a prefix was built.
                string finalMessage = string.Empty;

                if (!string.IsNullOrEmpty(error.RuleName))
                {
                    finalMessage = $"In rule {error.RuleName} ";
                }

                if (error.Position != default)
                {
                    finalMessage += $"(at position {error.Position})";
                }

                if (finalMessage.Length > 0)
                {
                    finalMessage += ": ";
                }

                finalMessage += error.ErrorMessage;

                errorResult.Add(finalMessage);
            }

            return BadRequest(errorResult);
        }

        /// <param name="version">The expected version of the schema.</param>
        /// <response code="200">Success</response>
        [HttpGet("SchemaDefinitions/{version}")]
        [SwaggerOperation("GetSchemaDefinition")]
        [SwaggerResponse(statusCode: 200, type: typeof(SchemaDefinitionDTO))]
        public virtual IActionResult GetSchemaForVersion([FromRoute][Required] string version)
        {
            SchemaDefinitionDTO? result = null;

            try
            {
                // Only ArgumentNullException maps to 400, and any other exception propagates. A
                // null result maps to 404.
                result = _rulesEngineService.GetSchemaDefinitionForVersion(version);
            }
            catch (ArgumentNullException)
            {
                return BadRequest("A version needs to be provided.");
            }

            if (result is null)
            {
                return NotFound("No definition could be found for this version.");
            }

            return Ok(result);
        }
    }
}
