/*
 * Contract for tracking sign-in sessions by session id, each tied to a user, auth time and
 * timeout, with optional front-channel logout URIs.
 */
using System;
using System.Threading.Tasks;

namespace Aldator.Modules.WebService.ServiceLayer.Auth
{
    public interface IOpSessionStore
    {
        Task<bool> AddOrUpdateSessionAsync(string sid, string userId, DateTime authTimeUtc, TimeSpan sessionTimeout, string frontChannelLogoutUri = null);
        Task<bool> AddFrontChannelLogoutUriToSessionAsync(string sid, string frontChannelLogoutUri);
        Task<OpSession> GetSessionAsync(string sid);
        Task RemoveSessionAsync(string sid);

        /// <summary>
        /// Removes all of one user's sessions, where RemoveSessionAsync removes a single session
        /// id.
        /// </summary>
        Task RemoveAllSessionsForUserAsync(string userId);
    }
}
