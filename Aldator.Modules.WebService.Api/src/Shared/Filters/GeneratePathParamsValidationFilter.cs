/*
 * Copies DataAnnotation validation rules from controller action parameters into the OpenAPI
 * description of each operation. Swashbuckle calls Apply once per operation. For each described
 * API parameter it finds the OpenAPI parameter with the same name and reads the attribute metadata
 * through reflection (CustomAttributeData, without creating attribute instances). It then sets
 * required, pattern, length and numeric bounds on that parameter's schema. ToRangeBound turns
 * Range bounds, given as numbers or strings, into decimals for the schema.
 */
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;

namespace Aldator.Modules.WebService.Api.Shared.Filters
{
    /// <summary>
    /// Inspects the DataAnnotation attributes on controller actions and generators
    /// the appropriate validation property on the swagger doc, eg [MaxLength(10)] => maxLength: 10
    /// </summary>
    public class GeneratePathParamsValidationFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            var contextParams = context.ApiDescription.ParameterDescriptions;
            
            foreach (var par in contextParams)
            {
                // Parameters with no OpenAPI counterpart of the same name yield null here and are
                // passed over by the check below.
                var operationParameter = operation.Parameters.SingleOrDefault(p => p.Name == par.Name);
                var attributeCustomAttributes = ((ControllerParameterDescriptor)par.ParameterDescriptor).ParameterInfo.CustomAttributes;

                // Only parameters that carry attributes and have a matching OpenAPI parameter are
                // changed.
                if (attributeCustomAttributes != null && attributeCustomAttributes.Count() > 0 && operationParameter != null)
                {
                    // Validate required
                    var requiredAttribute = attributeCustomAttributes.FirstOrDefault(p => p.AttributeType == typeof(RequiredAttribute));
                    if (requiredAttribute != null)
                    {
                        operationParameter.Required = true;
                    }

                    // Validate regex, apply 'pattern'
                    var regexAttribute = attributeCustomAttributes.FirstOrDefault(p => p.AttributeType == typeof(RegularExpressionAttribute));
                    // Pattern is only written for string schemas, so a regex on a numeric
                    // parameter is left out of the document.
                    if (regexAttribute != null)
                    {
                        var regex = (string)regexAttribute.ConstructorArguments[0].Value; // RegularExpresionAttribute only has one constructor parameter
                        if (operationParameter.Schema.Type == "string")
                        {
                            operationParameter.Schema.Pattern = regex;
                        }
                    }

                    // Validate length, apply 'minLength' and 'maxLength'
                    int? minLength = null;
                    int? maxLength = null;

                    // StringLength is read first, so MinLength and MaxLength attributes read after
                    // it override its values; [StringLength(20, MinimumLength = 2)] with
                    // [MaxLength(10)] gives minLength 2 and maxLength 10.
                    var stringLengthAttribute = attributeCustomAttributes.FirstOrDefault(p => p.AttributeType == typeof(StringLengthAttribute));
                    if (stringLengthAttribute != null)
                    {
                        if (stringLengthAttribute.NamedArguments.Any(p => p.MemberName == "MinimumLength")) // this is for testing the presence of the NamedArgument
                        {
                            minLength = (int)stringLengthAttribute.NamedArguments // MinLength is NamedArgument, (not) MaximumLength is ConstructorArgument 
                                               .Single(p => p.MemberName == "MinimumLength").TypedValue.Value;
                        }
                        maxLength = (int)stringLengthAttribute.ConstructorArguments[0].Value; // MaximumLength is always the first and only constructor argument because MinimumLength is a NamedArgument
                    }

                    var minLengthAttribute = attributeCustomAttributes.FirstOrDefault(p => p.AttributeType == typeof(MinLengthAttribute));
                    if (minLengthAttribute != null)
                    {
                        minLength = (int)minLengthAttribute.ConstructorArguments[0].Value;
                    }
                    var maxLengthAttribute = attributeCustomAttributes.FirstOrDefault(p => p.AttributeType == typeof(MaxLengthAttribute));
                    if (maxLengthAttribute != null)
                    {
                        maxLength = (int)maxLengthAttribute.ConstructorArguments[0].Value;
                    }
                    // Both values are assigned even when null, so a string parameter with no
                    // length attributes ends with neither bound set.
                    if (operationParameter.Schema.Type == "string")
                    {
                        operationParameter.Schema.MinLength = minLength;
                        operationParameter.Schema.MaxLength = maxLength;
                    }

                    // Validate range and apply 'min' and 'max'
                    var rangeAttribute = attributeCustomAttributes.FirstOrDefault(p => p.AttributeType == typeof(RangeAttribute));
                    if (rangeAttribute != null)
                    {
                        // With [Range(1, 10)] the offset is 0 and the bounds are 1 and 10; with
                        // [Range(typeof(decimal), "0.5", "9.5")] the offset is 1 and the bounds
                        // come from the two strings.
                        var offset = rangeAttribute.ConstructorArguments.Count == 3 ? 1 : 0; // Range(Type, string, string) has the operand type first
                        var min = ToRangeBound(rangeAttribute.ConstructorArguments[offset].Value);
                        var max = ToRangeBound(rangeAttribute.ConstructorArguments[offset + 1].Value);

                        // Bounds are only applied to integer and number schemas; a Range on a
                        // string parameter is ignored.
                        if (operationParameter.Schema.Type == "integer" || operationParameter.Schema.Type == "number")
                        {
                            operationParameter.Schema.Minimum = min;
                            operationParameter.Schema.Maximum = max;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// String bounds are parsed with the invariant culture and float style, so "1e3" becomes
        /// 1000, and text that does not parse gives null, leaving that bound unset; numeric bounds
        /// such as int or double go through Convert.ToDecimal.
        /// </summary>
        private static decimal? ToRangeBound(object value)
        {
            if (value is string text)
            {
                return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : (decimal?)null;
            }

            return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }
    }
}
