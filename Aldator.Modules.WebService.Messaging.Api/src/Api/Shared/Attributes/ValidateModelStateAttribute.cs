/*
 * Runs the validation attributes placed directly on controller action parameters against the
 * argument values bound for them, and records each failure in model state under the parameter's
 * name. The action is then blocked with a 400 response carrying the model state whenever that
 * state is invalid, including errors recorded earlier during model binding.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Aldator.Modules.WebService.Api.Shared.Attributes
{
    public class ValidateModelStateAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var methodInfo = (context.ActionDescriptor as ControllerActionDescriptor)?.MethodInfo;
            if (methodInfo != null)
            {
                var parameters = (from parameter in methodInfo.GetParameters()
                                  select parameter).ToList();

                foreach (ParameterInfo parameter in parameters)
                {
                    object args = null;

                    // A parameter with no bound argument is validated as null, so an attribute
                    // such as Required reports it as missing.
                    if (context.ActionArguments.ContainsKey(parameter.Name))
                    {
                        args = context.ActionArguments[parameter.Name];
                    }

                    ValidateAttributes(parameter, args, context.ModelState);

                }
            }

            // Setting Result stops the action from running, whether the errors came from this
            // filter or from model binding.
            if (!context.ModelState.IsValid)
            {
                context.Result = new BadRequestObjectResult(context.ModelState);
            }
        }


        private void ValidateAttributes(ParameterInfo parameter, object args, ModelStateDictionary modelState)
        {
            foreach (CustomAttributeData attributeData in parameter.CustomAttributes)
            {
                Attribute attributeInstance = parameter.GetCustomAttribute(attributeData.AttributeType);

                // Attributes that are not ValidationAttribute instances are ignored.
                if (attributeInstance is ValidationAttribute attribute)
                {
                    bool isValid = attribute.IsValid(args);

                    if (!isValid)
                    {
                        // The parameter name is both the model state key and the field name in the
                        // formatted message.
                        modelState.AddModelError(parameter.Name, attribute.FormatErrorMessage(parameter.Name));
                    }
                }
            }
        }
    }
}
