/*
 * Rewrites the generated OpenAPI document so that paths beginning with the configured base path
 * lose that prefix. Apply collects the matching entries first, then removes each one and re-adds
 * its value under the shortened key; for BasePath "/api", "/api/users" becomes "/users".
 */
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Aldator.Modules.WebService.Api.Shared.Filters
{
    /// <summary>
    /// Uses BasePath to rewrite the swagger doc for the API
    /// so that paths are relative to the service
    /// </summary>
    public class BasePathFilter : IDocumentFilter
    {
        public BasePathFilter(string basePath)
        {
            BasePath = basePath;
        }

        public string BasePath { get; }

        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            // ToList takes a snapshot of the matches because Paths is modified inside the loop,
            // and enumerating it directly while changing it would throw.
            var pathsToModify = swaggerDoc.Paths.Where(p => p.Key.StartsWith(BasePath, StringComparison.InvariantCulture)).ToList();

            foreach (var path in pathsToModify)
            {
                if (path.Key.StartsWith(BasePath, StringComparison.InvariantCulture))
                {
                    // BasePath is inserted into the pattern as-is, so it is read as a regular
                    // expression anchored at the start of the key.
                    var updatedKey = Regex.Replace(path.Key, "^" + BasePath, string.Empty);
                    swaggerDoc.Paths.Remove(path.Key);
                    // Add throws if the shortened key already exists in the document.
                    swaggerDoc.Paths.Add(updatedKey, path.Value);
                }
            }
        }
    }
}
