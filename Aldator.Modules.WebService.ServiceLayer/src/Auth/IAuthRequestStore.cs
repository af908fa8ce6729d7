/*
 * Contract for keeping a pending authorization request under its state value, as an object or as a
 * string, with an optional lifetime.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace Aldator.Modules.WebService.ServiceLayer.Auth
{
    public interface IAuthRequestStore
    {
        Task<bool> SaveAsync(string state, AuthorizationRequest request, TimeSpan? ttl = null);
        /// <summary>
        /// String form of SaveAsync, keyed by the same state that GetAsBase64StringAsync reads.
        /// </summary>
        Task<bool> SaveAsBase64StringAsync(string state, string request, TimeSpan? ttl = null);
        Task<AuthorizationRequest> GetAsync(string state);
        Task<string> GetAsBase64StringAsync(string state);
    }
}
