using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Aldator.Modules.WebService.Api.Attributes
{
    /// <summary>
    /// Binds an action parameter to the value of a claim of the signed-in user, e.g. [FromClaim("emails")].
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property)]
    public class FromClaimAttribute : Attribute, IBindingSourceMetadata, IModelNameProvider
    {
        public static readonly BindingSource Claims = new BindingSource("Claims", "Claims", isGreedy: false, isFromRequest: true);

        public FromClaimAttribute(string claimType)
        {
            Name = claimType;
        }

        /// <summary>
        /// The claim type, which is the name the parameter is bound by.
        /// </summary>
        public string Name { get; }

        public BindingSource BindingSource => Claims;
    }

    /// <summary>
    /// Gives the values of the user's claims, by claim type, to parameters bound with <see cref="FromClaimAttribute"/>.
    /// </summary>
    public class ClaimsValueProvider : BindingSourceValueProvider
    {
        private readonly ClaimsPrincipal _user;

        public ClaimsValueProvider(ClaimsPrincipal user) : base(FromClaimAttribute.Claims)
        {
            _user = user;
        }

        public override bool ContainsPrefix(string prefix) => _user?.HasClaim(c => c.Type == prefix) ?? false;

        public override ValueProviderResult GetValue(string key)
        {
            var values = _user?.FindAll(key).Select(c => c.Value).ToArray();
            return values is { Length: > 0 } ? new ValueProviderResult(values) : ValueProviderResult.None;
        }
    }

    public class ClaimsValueProviderFactory : IValueProviderFactory
    {
        public Task CreateValueProviderAsync(ValueProviderFactoryContext context)
        {
            context.ValueProviders.Add(new ClaimsValueProvider(context.ActionContext.HttpContext.User));
            return Task.CompletedTask;
        }
    }

    public static class ClaimsValueProviderExtensions
    {
        /// <summary>
        /// Lets [FromClaim] parameters be bound from the user's claims.
        /// </summary>
        public static void AddClaimsValueProvider(this MvcOptions options)
        {
            options.ValueProviderFactories.Add(new ClaimsValueProviderFactory());
        }
    }
}
