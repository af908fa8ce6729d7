/*
 * Copies data-annotation validation rules from controller action parameters onto the matching
 * Swagger operation parameters, so the generated OpenAPI document shows the same constraints the
 * action declares. For each API parameter description, Apply finds the OpenAPI parameter with the
 * same name and reads the custom attributes of the underlying method parameter. It translates
 * Required, RegularExpression, StringLength, MinLength, MaxLength and Range into schema fields,
 * using ToRangeBound to turn Range bounds into decimals. Each constraint is written only where the
 * schema type fits it: patterns and lengths on strings, bounds on integers and numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Aldator.Modules.WebService.Api.Shared.Filters
{
    public class GeneratePathParamsValidationFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            IList<ApiParameterDescription> descriptions = context.ApiDescription.ParameterDescriptions;

            foreach (ApiParameterDescription par in descriptions)
            {
                // Parameters are matched by name only, so a parameter that Swashbuckle did not put
                // in operation.Parameters, such as a body model, gives null and is skipped by the
                // check below.
                OpenApiParameter uriParameter = operation.Parameters.SingleOrDefault(p => p.Name == par.Name);
                ControllerParameterDescriptor descriptor = (ControllerParameterDescriptor)par.ParameterDescriptor;
                IEnumerable<CustomAttributeData> attributes = descriptor.ParameterInfo.CustomAttributes;

                // Nothing is changed when the parameter has no attributes or has no OpenAPI
                // counterpart.
                if (attributes != null && attributes.Count() > 0 && uriParameter != null)
                {

                    CustomAttributeData required = attributes.FirstOrDefault(p => p.AttributeType == typeof(RequiredAttribute));

                    if (required != null)
                        uriParameter.Required = true;

                    CustomAttributeData regex = attributes.FirstOrDefault(p => p.AttributeType == typeof(RegularExpressionAttribute));

                    if (regex != null)
                    {
                        // The pattern is the attribute's single constructor argument, and it is
                        // attached only to string schemas, so a regex on an integer parameter is
                        // dropped.
                        string patternValue = (string)regex.ConstructorArguments[0].Value;

                        if (uriParameter.Schema.Type == "string")
                        {
                            uriParameter.Schema.Pattern = patternValue;
                        }
                    }

                    //MinLength and MaxLength
                    int? minLengthValue = null;
                    int? maxLengthValue = null;

                    CustomAttributeData length = attributes.FirstOrDefault(p => p.AttributeType == typeof(StringLengthAttribute));
                    if (length != null)
                    {
                        // MinimumLength is a named property on StringLength, so it appears in
                        // NamedArguments only when it is set explicitly, while the constructor
                        // argument is always the maximum.
                        if (length.NamedArguments.Any(p => p.MemberName == "MinimumLength"))
                        {
                            minLengthValue =
                                (from p in length.NamedArguments
                                 where p.MemberName == "MinimumLength"
                                 select (int)p.TypedValue.Value).Single();
                        }

                        maxLengthValue = (int)length.ConstructorArguments[0].Value;
                    }

                    // MinLength and MaxLength are read after StringLength and overwrite its
                    // values, so [StringLength(10, MinimumLength = 2)] with [MaxLength(8)] ends as
                    // min 2 and max 8.
                    CustomAttributeData minLength = attributes.FirstOrDefault(p => p.AttributeType == typeof(MinLengthAttribute));
                    if (minLength != null)
                    {
                        minLengthValue = (int)minLength.ConstructorArguments[0].Value;
                    }

                    CustomAttributeData maxLength = attributes.FirstOrDefault(p => p.AttributeType == typeof(MaxLengthAttribute));
                    if (maxLength != null)
                    {
                        maxLengthValue = (int)maxLength.ConstructorArguments[0].Value;
                    }

                    // Both values are assigned even when null, so a string parameter with no
                    // length attributes has its schema MinLength and MaxLength cleared.
                    if (uriParameter.Schema.Type == "string")
                    {
                        uriParameter.Schema.MinLength = minLengthValue;
                        uriParameter.Schema.MaxLength = maxLengthValue;
                    }

                    //Range, Min, Max
                    CustomAttributeData range = attributes.FirstOrDefault(p => p.AttributeType == typeof(RangeAttribute));
                    if (range != null)
                    {
                        // RangeAttribute(Type, string, string) has three constructor arguments,
                        // with the bounds second and third, while the int and double overloads
                        // have two; for [Range(typeof(decimal), "0.5", "10")] offset is 1 and the
                        // bounds are 0.5 and 10.
                        int offset = range.ConstructorArguments.Count == 3 ? 1 : 0;
                        decimal? min = ToRangeBound(range.ConstructorArguments[offset].Value);
                        decimal? max = ToRangeBound(range.ConstructorArguments[offset + 1].Value);

                        if (uriParameter.Schema.Type == "integer" || uriParameter.Schema.Type == "number")
                        {
                            uriParameter.Schema.Minimum = min;
                            uriParameter.Schema.Maximum = max;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// String bounds are parsed with the invariant culture and give null when they cannot be
        /// parsed, so "1,5" yields no bound; int and double bounds go through Convert.ToDecimal.
        /// </summary>
        private static decimal? ToRangeBound(object value)
        {
            if (value is string text)
            {
                return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal parsed) ? parsed : null;
            }

            return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }
    }
}
