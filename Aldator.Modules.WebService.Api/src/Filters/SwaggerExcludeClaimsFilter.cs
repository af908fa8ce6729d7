/*
 * Removes from each generated Swagger operation the parameters whose action arguments are marked
 * with FromClaim, so they don't appear as inputs in the API document. For each method parameter,
 * it reads the first constructor argument of each FromClaim attribute as a name and deletes the
 * operation parameter with exactly that name, if there is one. Swashbuckle calls Apply once per
 * operation.
 */
using Microsoft.OpenApi.Models;
using Aldator.Modules.WebService.Api.Attributes;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Linq;

namespace Aldator.Modules.WebService.Api.Filters
{
    /// <summary>
    /// Custom swagger filter that filters out parameters that are invoked with [FromClaim] attribute
    /// </summary>
    public class SwaggerExcludeClaimsFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            var fromClaimsParams = context.MethodInfo.GetParameters()
                          .Select(p => p.CustomAttributes.Where(a => a.AttributeType == typeof(FromClaimAttribute)
                                                                  && a.ConstructorArguments.Count > 0));

            foreach (var parameterInfo in context.MethodInfo.GetParameters())
            {
                var attributes = parameterInfo.CustomAttributes.Where(a => a.AttributeType == typeof(FromClaimAttribute));
                foreach (var att in attributes)
                {
                    if (att.ConstructorArguments.Count >= 1)
                    {
                        string realParameterName = att.ConstructorArguments[0].Value as string;
                        // SingleOrDefault throws if two operation parameters share this name.
                        var oaParameter= operation.Parameters.SingleOrDefault(p => p.Name == realParameterName);
                        if(oaParameter != null)
                        {
                            operation.Parameters.Remove(oaParameter);
                            // Stops at the first removal for this method parameter, so any further
                            // FromClaim attributes on it are not checked.
                            break;
                        }
                    }
                }
            }
        }
    }
}
