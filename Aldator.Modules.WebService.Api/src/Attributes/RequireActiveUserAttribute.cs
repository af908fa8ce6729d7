using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Aldator.Modules.WebService.ServiceLayer.Account;

namespace Aldator.Modules.WebService.Api.Attributes
{
    /// <summary>
    /// Lets the action run only for a user ("emails" claim) whose account is active; others get 403.
    /// </summary>
    public class RequireActiveUserAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var userId = context.HttpContext.User.FindFirst("emails")?.Value;
            var accountService = context.HttpContext.RequestServices.GetRequiredService<IAccountService>();

            if (string.IsNullOrEmpty(userId) || !accountService.IsActive(userId))
            {
                context.Result = new ObjectResult($"The account of user {userId} is not active.") { StatusCode = StatusCodes.Status403Forbidden };
            }
        }
    }
}
