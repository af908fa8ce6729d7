/*
 * Swagger document filter that removes a configured base path prefix from every matching path key.
 * Each matching entry is removed and added again under the shortened key with the same path item,
 * so the document lists paths relative to that base.
 */
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Aldator.Modules.WebService.Api.Shared.Filters
{
    public class BasePathFilter : IDocumentFilter
    {
        public BasePathFilter(string basePath)
        {
            BasePath = basePath;
        }

        public string BasePath { get; }

        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            // The matches are copied into a list first because the loop removes and adds entries
            // in Paths, and enumerating Paths directly would fail after it changes.
            var pathsWithBasePath = swaggerDoc.Paths
                .Where(p => p.Key.StartsWith(BasePath, StringComparison.InvariantCulture))
                .ToList();

            foreach (var pathWithBasePath in pathsWithBasePath)
            {
                if (pathWithBasePath.Key.StartsWith(BasePath, StringComparison.InvariantCulture))
                {
                    // With base path "/api", the key "/api/messages" becomes "/messages".
                    var keyWithoutBasePath = Regex.Replace(pathWithBasePath.Key, "^" + BasePath, string.Empty);
                    swaggerDoc.Paths.Remove(pathWithBasePath.Key);
                    // Add throws if the shortened key is already in Paths.
                    swaggerDoc.Paths.Add(keyWithoutBasePath, pathWithBasePath.Value);
                }
            }
        }
    }
}
