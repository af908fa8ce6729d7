/*
 * Runs an OAuth 2.0 / OpenID Connect style sign-in service on top of ASP.NET Core Identity. It
 * covers direct password login that returns tokens, the authorization-code flow with PKCE, code
 * and refresh-token exchange, revocation, logout, password reset, and discovery and JWKS metadata.
 * The code flow spans three requests in a fixed order. Authorize validates the client and caches
 * the request under its state value. Login checks the password, signs in the cookie, reloads that
 * cached request by state and saves a one-time code. Token then redeems the code. Each successful
 * sign-in mints a random session id (sid) that goes into the cookie, the server session record,
 * the code record and the tokens, so Logout can revoke by session. Most endpoints first ask the
 * store checker for a result and return it unchanged when it is non-null.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Aldator.Modules.WebService.Api.Models;
using Aldator.Modules.WebService.Api.Services;
using Aldator.Modules.WebService.DataLayer.EfIdentity;
using Aldator.Modules.WebService.ServiceLayer.Auth;
using Aldator.Modules.WebService.ServiceLayer.StoreChecker;
using Swashbuckle.AspNetCore.Annotations;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Web;
using Microsoft.IdentityModel.Tokens;
using System.Text.Json.Nodes;

namespace Aldator.Modules.WebService.Api.Controllers
{
    /// <summary>
    /// Primary-constructor controller whose dependencies are copied into readonly fields; every
    /// action is routed under the auth prefix. Identity's UserManager and SignInManager handle
    /// users, roles and password checks. The injected stores hold refresh tokens, one-time
    /// authorization codes, cached authorize requests (keyed by state) and server session records
    /// (keyed by sid).
    /// </summary>
    [Route("auth")]
    public class AuthController(
        IConfiguration config,
        SignInManager<AldatorUser> signInManager,
        UserManager<AldatorUser> userManager,
        IJwtService jwtService,
        IRefreshTokenStore refreshTokenStore,
        IAuthorizationCodeStore authorizationCodeStore,
        IAuthRequestStore authRequestStore,
        IStoreCheckerService storeCheckerService,
        IIdentityClients identityClients,
        IRsaKeyService rsaService,
        IOpSessionStore opSessionStore,
        ILogger<AuthController> logger) : Controller
    {
        private readonly IConfiguration _config = config;
        private readonly IRsaKeyService _rsaService = rsaService;
        private readonly IJwtService _jwtService = jwtService;
        private readonly IRefreshTokenStore _refreshTokenStore = refreshTokenStore;
        private readonly IAuthorizationCodeStore _authorizationCodeStore = authorizationCodeStore;
        private readonly IAuthRequestStore _authRequestStore = authRequestStore;
        private readonly IStoreCheckerService _storeCheckerService = storeCheckerService;
        private readonly IIdentityClients _identityClients = identityClients;
        private readonly IOpSessionStore _opSessionStore = opSessionStore;
        private readonly ILogger<AuthController> _logger = logger;
        private readonly SignInManager<AldatorUser> _signInManager = signInManager;
        private readonly UserManager<AldatorUser> _userManager = userManager;
        /// <summary>
        /// Names the one registered client whose settings this controller reads in
        /// LoginWithPassword, Login, Revoke and Logout: cookie lifetime, login form URI and
        /// post-logout URIs. Token also binds refresh tokens to it. Authorize alone looks up the
        /// client_id sent in the request. When the config key is absent, the value falls back to
        /// "ACService".
        /// </summary>
        private readonly string _clientId = config.GetValue<string>("Security:Authentication:ClientId") ?? "ACService";
        /// <summary>
        /// The same scheme string is passed to SignInAsync, AuthenticateAsync and SignOutAsync, so
        /// all three act on one cookie handler, which must be registered under this name.
        /// </summary>
        private readonly string _authScheme = config.GetValue<string>("Security:Authentication:AuthScheme") ?? "SISAuth"; // cookie scheme

        /// <summary>
        /// Password login without the authorize/state round trip. It sets the session cookie and
        /// also returns an access token and a refresh token in the JSON body. Unlike Login, it keys
        /// the session and tokens by the submitted username, not the email, and it issues no id
        /// token.
        /// </summary>
        [HttpPost("loginpwd")]
        [SwaggerOperation("loginpwd")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400)]
        [SwaggerResponse(401)]
        public async Task<IActionResult> LoginWithPassword([FromBody] LoginRequest request)
        {
            // Validation attributes on LoginRequest are checked before any store or user lookup,
            // so malformed bodies never reach Identity.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // A non-null result short-circuits the request before any user lookup; null means the
            // stores can be used.
            var checkResult = _storeCheckerService.GetActionResultFromStoreConnection();

            if (checkResult != null)
            {
                return checkResult;
            }

            // Find user.
            AldatorUser user = await _userManager.FindByNameAsync(request.Username);
            // An unknown username gets the same 401 text as a wrong password, so the response does
            // not reveal whether the account exists.
            if (user is null)
            {
                return Unauthorized("Invalid username or password.");
            }

            // Because lockoutOnFailure is true, each failed attempt counts toward Identity's
            // lockout threshold for this user.
            var result = await _signInManager.CheckPasswordSignInAsync(user, request.Password, lockoutOnFailure: true);
            if (!result.Succeeded)
            {
                // Do not reveal which part failed (user existence, lockout, MFA, etc.)
                if (result.IsLockedOut)
                {
                    // Lockout and not-allowed both become a bare 403 with no body; every other
                    // failure falls through to the 401 below.
                    return Forbid();
                }
                if (result.IsNotAllowed)
                {
                    // e.g., email not confirmed and required
                    return Forbid();
                }
                return Unauthorized("Invalid username or password.");
            }

            // this retrieves the client and obtains inactivity timeout - limit is read here as well
            var registeredClient = _identityClients.Get(_clientId);
            // Captured once and reused for the cookie claims, the cookie expiry, the session
            // record and both tokens, so their auth times agree.
            DateTime authTimeUtc = DateTime.UtcNow;
            // generate a JWT token with sid claim
            var roles = await _userManager.GetRolesAsync(user);
            // The "N" format gives 32 hex digits with no dashes. This sid is the key that ties the
            // cookie, the session store entry and the tokens together.
            var sessionId = Guid.NewGuid().ToString("N");
            var claims = _jwtService.CreateClaimsForOPSessionCookie(request.Username, request.Username, roles, sessionId, authTimeUtc);

            // Stamp session so password changes invalidate the cookie.
            var securityStamp = await _userManager.GetSecurityStampAsync(user);
            // Identity's security-stamp claim type is used so stamp validation can reject the
            // cookie after a password change. A null stamp is stored as an empty string.
            claims.Add(new Claim(_userManager.Options.ClaimsIdentity.SecurityStampClaimType, securityStamp ?? string.Empty));

            var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, _authScheme));

            // set cookie lifetime bounded by client absolute lifetime
            var absoluteRefreshTokenLifetimeSec = registeredClient?.AbsoluteRefreshTokenLifetime;
            // A missing, zero or negative client lifetime falls back to 86400 seconds, which is
            // one day.
            if (absoluteRefreshTokenLifetimeSec is null or <= 0) { absoluteRefreshTokenLifetimeSec = 86400; }

            // The ticket's ExpiresUtc is set 60 seconds before the session timeout. For example,
            // with 86400 the cookie expires at authTime + 86340 s, while the session record below
            // gets the full 86400 s.
            await HttpContext.SignInAsync(
                _authScheme,
                principal,
                new AuthenticationProperties
                {
                    IsPersistent = false,
                    ExpiresUtc = new DateTimeOffset(authTimeUtc.AddSeconds(Convert.ToDouble(absoluteRefreshTokenLifetimeSec) - 60))
                });

            // Server-side session record keyed by sid. Logout later reads its front-channel URIs
            // and removes it.
            await _opSessionStore.AddOrUpdateSessionAsync(
            sid: sessionId,
            userId: request.Username,
            authTimeUtc: authTimeUtc,
            sessionTimeout: TimeSpan.FromSeconds(Convert.ToDouble(absoluteRefreshTokenLifetimeSec))
            );

            // Build a standard scope list (include admin if user is in Administrator role)
            var scopes = new List<string> { "email", "profile", "offline_access", "api.read", "api.write" };
            // Membership in the Administrator role is the only thing that adds api.admin. Unlike
            // the list in Login, this fixed list has no openid.
            bool isAdmin = await _userManager.IsInRoleAsync(user, "Administrator");
            if (isAdmin) { scopes.Add("api.admin"); }

            // Issue access token with identity claims and session id (sid)
            var (accessToken, expiresSec) = _jwtService.GenerateAccessToken(
                userId: request.Username,
                userName: user.UserName ?? user.Email!,
                roles: roles,
                scopes: scopes.ToArray(),
                sessionId: sessionId,
                authTimeUtc: authTimeUtc
            );

            // The refresh token is bound to _clientId and to this sid, so RevokeAllForSidAsync in
            // Logout and RotateAsync in Token can find it.
            var refresh = await _refreshTokenStore.GenerateRefreshTokenAsync(
                userId: request.Username,              // internal id you use elsewhere
                userName: user.UserName ?? user.Email!,
                clientId: _clientId,
                roles: roles,
                scopes: scopes.ToArray(),
                sessionId: sessionId,
                authTime: authTimeUtc
            );

            // The field names follow the OAuth token response; expires_in is the lifetime reported
            // by the JWT service.
            return Ok(new { access_token = accessToken, token_type = "Bearer", expires_in = expiresSec, refresh_token = refresh.Token });
        }

        // this is the authorization entry point from an application.
        // call to style of "...../authorize?response_type=code&redirect_uri=http%3A%2F%2Flocalhost%3A44325%2Flogin&client_id=ACService&state=12345&code_challenge=YJOyjXiouE-CDtMMOHCjtWLQchQhvy0XAE0f3C-b1mk&code_challenge_method=S256&nonce=123"
        [HttpGet("authorize")]
        [SwaggerOperation("Authorize")]
        [SwaggerResponse(302)]
        [SwaggerResponse(400)]
        public async Task<IActionResult> Authorize(
            [FromQuery(Name = "client_id")] string clientId,
            [FromQuery(Name = "redirect_uri")] string redirectUri,
            [FromQuery(Name = "response_type")] string responseType,
            [FromQuery] string scope,
            [FromQuery] string state,
            [FromQuery(Name = "code_challenge")] string codeChallenge,
            [FromQuery(Name = "code_challenge_method")] string codeChallengeMethod,
            [FromQuery] string nonce)
        {
            // The browser reached this endpoint by redirect, so a store problem is sent back to
            // the caller's login page instead of as a status code. NotReady maps to 503; any other
            // non-Ready status maps to 502.
            var checkResult = _storeCheckerService.GetStoreStatus();
            if (checkResult != StoreStatusResult.Ready)
            {
                int errorCode = checkResult == StoreStatusResult.NotReady ? 503 : 502; //502 - bad gateway - store not found. 
                // A slash is added only when the URI lacks a trailing one. For example, "X"
                // becomes "X/login?errorCode=503" and "X/" becomes "X/login?errorCode=503".
                string paramPrefix = redirectUri.EndsWith("/") ? "login?errorCode=" : "/login?errorCode=";
                var redirectUrl = $"{redirectUri}{paramPrefix}{errorCode}"; // potential that redirectUri has ? in it
                return Redirect(redirectUrl);
            }

            // validate client id
            var acServiceClient = _identityClients.Get(clientId);
            // Get may return null for an unknown id. The check also requires the stored ClientId
            // to equal the requested one under ordinal comparison.
            if (acServiceClient == null || clientId != acServiceClient.ClientId)
            {
                return BadRequest("Invalid clientId");
            }

            // the code is only ever sent to a redirect URI registered for the client
            if (!acServiceClient.RedirectUris.Contains(redirectUri))
            {
                return BadRequest(new { error = "invalid_request", error_description = "redirect_uri is not registered for this client." });
            }

            // response_type is split on spaces and searched for an exact, case-sensitive "code"
            // token. So "code id_token" passes, "Code" does not, and a null value gives false.
            bool requestedCode = (responseType?.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains("code", StringComparer.Ordinal) ?? false) ? true : false;
            // A missing method defaults to plain. Uppercasing makes "s256" equal "S256", and this
            // normalized value is what gets cached and stored on the code for later PKCE
            // validation.
            string casedCodeChallengeMethod = (codeChallengeMethod ?? "plain").ToUpperInvariant();
            // These checks run only for clients that require PKCE. Otherwise the challenge and
            // method are cached as received, even when empty.
            if (acServiceClient.RequirePkce)
            {
                // check for PKCE requirements
                if (!requestedCode)
                {
                    return BadRequest(new { error = "unsupported_response_type", error_description = "This client requires authorization code flow with PKCE." });
                }

                // enforce S256
                if (acServiceClient.RequireS256 && casedCodeChallengeMethod != "S256")
                {
                    return BadRequest(new { error = "unsupported_code_challenge_method", error_description = "Only S256 is allowed." });
                }

                // The empty check runs first, so the helper's format check only sees non-empty
                // input.
                if (string.IsNullOrEmpty(codeChallenge) || !PkceHelper.IsValidCodeChallenge(codeChallenge))
                {
                    return BadRequest(new { error = "invalid_request", error_description = "code_challenge is required and must be a valid Base64url string (43–128 chars)." });
                }
            }

            // May be null or empty. It decides every fallback below: either redirect to an
            // external login form or render the built-in Login view.
            var internalLoginURI = acServiceClient.InternalLoginFormUri;

            // Create a Base64-encoded JSON of select parts of the received request’s query string. This must be passed to the UI login form to validate the request.
            var authRequest = new AuthorizationRequest
            {
                ClientId = clientId,
                RedirectUri = redirectUri,
                Scope = scope,
                State = state,
                CodeChallenge = codeChallenge,
                CodeChallengeMethod = casedCodeChallengeMethod,
                Nonce = nonce
            };

            // The cache key is the state value, so Login can only find this request if the form
            // posts back the same state.
            string json = JsonSerializer.Serialize(authRequest); // This is what is cached
            // Base64 of the UTF-8 JSON. Login reverses both steps, and a mismatch there surfaces
            // as FormatException or JsonException.
            string base64String = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));

            // The request is cached before the cookie check, so it is stored on the silent sign-in
            // path as well as on the form path.
            var result = await _authRequestStore.SaveAsBase64StringAsync(authRequest.State, base64String);

            // Check if user is already authenticated
            var authResult = await Microsoft.AspNetCore.Authentication.AuthenticationHttpContextExtensions.AuthenticateAsync(HttpContext, _authScheme);
            // An existing cookie session allows silent sign-in: a code is issued straight away and
            // the form is never shown.
            if (authResult.Succeeded)
            {
                // any principal needs an sid claim to be valid in future use.
                if (authResult.Principal?.Identity?.IsAuthenticated ?? false)
                {
                    var principal = authResult.Principal;

                    // need the sid claim to match a non-revoked refresh token
                    var cookieSessionId = principal.FindFirst("sid")?.Value;
                    // A cookie principal without a sid skips the silent path and falls through to
                    // the login form below.
                    if (!string.IsNullOrEmpty(cookieSessionId))
                    {
                        // get sub or email or name claims from various possible claim types
                        // first try to parse emails claim (as JSON array) and take the first entry.
                        string? userId = null;

                        // The emails claim is read as a JSON array of strings, and its first
                        // non-blank entry is used as the user id.
                        var emailsRaw = principal.FindFirst("emails")?.Value;
                        if (!string.IsNullOrWhiteSpace(emailsRaw))
                        {
                            try
                            {
                                // emails should be a JSON array, e.g. ["user@example.com","..."]
                                var emailsArray = JsonSerializer.Deserialize<string[]>(emailsRaw);
                                userId = emailsArray?.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e));
                            }
                            catch (JsonException ex)
                            {
                                // A parse failure is only logged; the sub, NameIdentifier and Name
                                // fallbacks below are still tried.
                                _logger.LogError(ex, "Failed to parse 'emails' claim (as JSON): {ClaimValue}", emailsRaw);
                            }

                        }

                        // If we couldn't get a userId from 'emails', attempt the usual fallbacks.
                        if (userId == null)
                        {
                            // The first non-null value wins, in order sub, NameIdentifier, Name.
                            // An empty string here still fails the emptiness check that follows.
                            userId = principal.FindFirstValue("sub")
                                    ?? principal.FindFirstValue(ClaimTypes.NameIdentifier)
                                    ?? principal.FindFirstValue(ClaimTypes.Name);
                        }

                        // Could not determine user identity
                        if (string.IsNullOrEmpty(userId))
                        {
                            // With no usable id the user is sent to sign in again, by the same two
                            // routes as an unauthenticated request.
                            _logger.LogError("No suitable user id claim found for principal {Name}", principal.Identity?.Name);
                            if (!string.IsNullOrEmpty(internalLoginURI))
                            {
                                return Redirect(internalLoginURI + "?state=" + state);
                            }
                            else
                            {
                                return View("Login", new LoginViewModel { Username = string.Empty, Password = string.Empty, RedirectUri = redirectUri, State = state });
                            }
                        }

                        // Persist authorization code and associate with session
                        var code = Guid.NewGuid().ToString("N");
                        // AuthTimeUtc comes from the cookie's auth_time claim, parsed as Unix
                        // seconds, so tokens from this code report the original login time. If the
                        // claim is missing or not numeric, long.Parse throws.
                        _authorizationCodeStore.Save(code, new AuthorizationCode
                        {
                            UserId = userId,
                            ClientId = clientId,       // required for PKCE-only SPA clients
                            Scope = scope,
                            CodeChallenge = codeChallenge,
                            CodeChallengeMethod = casedCodeChallengeMethod,
                            RedirectUri = redirectUri,
                            Nonce = nonce,
                            SessionId = cookieSessionId,
                            AuthTimeUtc = EpochTime.DateTime(long.Parse(principal.FindFirstValue("auth_time")!))
                        });

                        // Construct redirect back to client app
                        string fullPath = $"{authRequest.RedirectUri}#code={code}&state={authRequest.State}";
                        // Code and state travel in the URL fragment, which browsers do not send to
                        // the server, so they reach the client page's script only.
                        return Redirect(fullPath);
                    }
                }
            }

            // User NOT signed in → redirect to an authentication Controller (where the AC form is)
            if (!string.IsNullOrEmpty(internalLoginURI))
            {
                // State is appended so the external form can post it back to Login, which uses it
                // to reload the cached request.
                return Redirect(internalLoginURI + "?state=" + state);
            }
            else
            {
                return View("Login", new LoginViewModel { Username = string.Empty, Password = string.Empty, RedirectUri = redirectUri, State = state });
            }
        }


        // This endpoint handles authentication via a form posted from a static webpage at Login.cs.html
        [HttpPost("login")]
        [SwaggerOperation("login")]
        [SwaggerResponse(200)]
        public async Task<IActionResult> Login(LoginViewModel model)
        {
            // Completes the code flow begun in Authorize. It checks the password and starts a new
            // cookie session. It then reloads the cached authorize request by model.State and
            // redirects to that request's redirect URI with a new one-time code.
            var storeCheck = _storeCheckerService.GetActionResultFromStoreConnection();
            if (storeCheck != null)
            {
                return storeCheck;
            }

            // This uses the configured _clientId registration, not the client in the cached
            // request, to decide how errors are reported.
            var registeredClient = _identityClients.Get(_clientId);
            string? internalLoginURI = registeredClient?.InternalLoginFormUri;
            // When a login form URI is registered, every error becomes a redirect back to it
            // carrying state, status and error. Otherwise each error is a 400 with the message
            // text, including the lockout and bad-password cases.
            bool useRedirectToLoginForm = !string.IsNullOrEmpty(internalLoginURI);

            // A blank state fails before the password is checked, so it does not touch the lockout
            // counter or start a session.
            if (string.IsNullOrWhiteSpace(model.State))
            {
                // replay-of-bad-request state not exist and failed.
                return ReturnHandler(useRedirectToLoginForm, internalLoginURI + "?state=" + model.State + "&status=BadRequest&error=Missing or expired state.",
                    "Missing or expired state.");
            }

            // Find user.
            AldatorUser user = await _userManager.FindByNameAsync(model.Username);

            if (user is null)
            {
                return ReturnHandler(useRedirectToLoginForm, internalLoginURI + "?state=" + model.State + "&status=Unauthorized&error=Invalid username or password.",
                    "Invalid username or password.");
            }

            // Failed attempts count toward lockout, as in LoginWithPassword; each failure kind
            // maps to its own status label in the redirect URL.
            var result = await _signInManager.CheckPasswordSignInAsync(user, model.Password, lockoutOnFailure: true);
            if (!result.Succeeded)
            {
                // Do not reveal which part failed (user existence, lockout, MFA, etc.)
                if (result.IsLockedOut)
                {
                    return ReturnHandler(useRedirectToLoginForm, internalLoginURI + "?state=" + model.State + "&status=Forbid&error=Account is locked out.",
                        "Account is locked out.");
                }
                if (result.IsNotAllowed)
                {
                    return ReturnHandler(useRedirectToLoginForm, internalLoginURI + "?state=" + model.State + "&status=Forbid&error=Sign-in not allowed.",
                        "Sign-in not allowed.");
                }
                return ReturnHandler(useRedirectToLoginForm, internalLoginURI + "?state=" + model.State + "&status=Unauthorized&error=Invalid username or password.",
                    "Invalid username or password.");
            }

            // One timestamp is shared by the cookie claims, the cookie expiry, the session record
            // and the code's AuthTimeUtc.
            DateTime authTimeUtc = DateTime.UtcNow;

            var roles = await _userManager.GetRolesAsync(user);

            // generate a JWT token with sid claim
            var sessionId = Guid.NewGuid().ToString("N");
            // The submitted username becomes the subject argument and Identity's UserName the name
            // argument. Authorize later reads these claims back from the cookie.
            var claims = _jwtService.CreateClaimsForOPSessionCookie(model.Username, user.UserName, roles, sessionId, authTimeUtc);

            // Stamp session so password changes invalidate the cookie.
            var securityStamp = await _userManager.GetSecurityStampAsync(user);
            claims.Add(new Claim(_userManager.Options.ClaimsIdentity.SecurityStampClaimType, securityStamp ?? string.Empty));

            var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, _authScheme));

            // set cookie lifetime bounded by client absolute lifetime
            registeredClient = _identityClients.Get(_clientId);
            var absoluteRefreshTokenLifetimeSec = registeredClient?.AbsoluteRefreshTokenLifetime;
            // A missing, zero or negative lifetime falls back to 86400 seconds, the same as in
            // LoginWithPassword.
            if (absoluteRefreshTokenLifetimeSec is null or <= 0) { absoluteRefreshTokenLifetimeSec = 86400; }

            // The cookie is issued before the state is resolved below. A later state failure
            // therefore still leaves the user signed in, and a fresh Authorize call can then take
            // its silent sign-in path.
            await HttpContext.SignInAsync(
                _authScheme,
                principal,
                new AuthenticationProperties
                {
                    IsPersistent = false,
                    ExpiresUtc = new DateTimeOffset(authTimeUtc.AddSeconds(Convert.ToDouble(absoluteRefreshTokenLifetimeSec) - 60))
                });

            // Here the session record is keyed to the user's email, whereas LoginWithPassword uses
            // the username.
            await _opSessionStore.AddOrUpdateSessionAsync(
            sid: sessionId,
            userId: user.Email!,
            authTimeUtc: authTimeUtc,
            sessionTimeout: TimeSpan.FromSeconds(Convert.ToDouble(absoluteRefreshTokenLifetimeSec))
            );

            // Resolve AuthorizationRequest from state parameter
            var json = await _authRequestStore.GetAsBase64StringAsync(model.State);
            // An empty or whitespace result is treated as a missing or expired state.
            if (string.IsNullOrWhiteSpace(json))
            {
                //replay-of-bad-request state not exist and failed.
                return ReturnHandler(useRedirectToLoginForm, internalLoginURI + "?state=" + model.State + "&status=BadRequest&error=Missing or expired state.",
                    "Missing or expired state.");
            }

            AuthorizationRequest? authRequest;
            try
            {
                // we are only using the base64State to redirect back to the client app - and do not care if the client is still known.
                byte[] rBytes = Convert.FromBase64String(json);
                // Reverses Authorize's encoding: base64 to bytes to UTF-8 JSON.
                var rState = Encoding.UTF8.GetString(rBytes);

                authRequest = JsonSerializer.Deserialize<AuthorizationRequest>(rState);
                // A stored JSON literal null deserializes to null and is reported as an expired
                // request.
                if (authRequest == null)
                {
                    return ReturnHandler(useRedirectToLoginForm, internalLoginURI + "?state=" + model.State + "&status=BadRequest&error=Authorization request expired.",
                    "Authorization request expired");
                }
            }
            catch (FormatException)
            {
                // Convert.FromBase64String throws FormatException on input that is not base64.
                return ReturnHandler(useRedirectToLoginForm, internalLoginURI + "?state=" + model.State + "&status=BadRequest&error=Invalid state format.",
                    "Invalid state format.");
            }
            catch (JsonException)
            {
                // JsonSerializer throws JsonException when the text is not a valid
                // AuthorizationRequest.
                return ReturnHandler(useRedirectToLoginForm, internalLoginURI + "?state=" + model.State + "&status=BadRequest&error=Invalid state payload.",
                    "Invalid state payload.");
            }

            // Create one-time authorization code and store it
            var scopes = new List<string> { "openid", "email", "profile", "offline_access", "api.read", "api.write" };
            bool isAdmin = await _userManager.IsInRoleAsync(user, "Administrator");
            if (isAdmin) { scopes.Add("api.admin"); }

            // The code record copies the client, scope, PKCE values, redirect URI and nonce from
            // the cached authorize request, so Token checks against what the client originally
            // sent. Only SessionId and AuthTimeUtc come from this new session.
            var code = Guid.NewGuid().ToString("N");
            // Persist authorization code and associate with session
            _authorizationCodeStore.Save(code, new AuthorizationCode
            {
                UserId = user.Email!,
                ClientId = authRequest.ClientId,       // required for PKCE-only SPA clients
                Scope = authRequest.Scope,
                CodeChallenge = authRequest.CodeChallenge,
                CodeChallengeMethod = authRequest.CodeChallengeMethod,
                RedirectUri = authRequest.RedirectUri,
                Nonce = authRequest.Nonce,
                SessionId = sessionId,
                AuthTimeUtc = authTimeUtc,
            });

            // Construct redirect back to client app
            string fullPath = authRequest.RedirectUri + "#code=" + code + "&state=" + authRequest.State;
            // The redirect target and the echoed state both come from the cached request, not from
            // the posted form.
            return Redirect(fullPath);
        }

        /// <summary>
        /// Turns one error into either a redirect to the login form, with the prebuilt query
        /// string, or a 400 whose body is the plain message.
        /// </summary>
        private ActionResult ReturnHandler(bool useRedirect, string redirectUrlWithParams, string errorMessage)
        {
            ActionResult retValue;

            if (useRedirect)
            {
                retValue = Redirect(redirectUrlWithParams);
            }
            else
            {
                retValue = BadRequest(errorMessage);
            }
            return retValue;
        }

        // this endpoint is the token handler that processes a received authorization_code or a refresh_token.
        [HttpPost("token")]
        [Consumes("application/x-www-form-urlencoded")]
        [SwaggerOperation("token")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400)]
        [SwaggerResponse(401)]
        public async Task<IActionResult> Token([FromForm] TokenRequest request)
        {
            // Handles both grants behind one store check. Any other grant_type, including none,
            // ends with unsupported_grant_type.
            var checkResult = _storeCheckerService.GetActionResultFromStoreConnection();
            if (checkResult != null)
            {
                return checkResult;
            }
            // The code branch overwrites this with roles loaded from Identity. The refresh branch
            // ignores it and uses the roles stored with the refresh token.
            var roles = new List<string>();
            if (request.GrantType == "authorization_code")
            {
                // retrieve the record saved in the first phase of authentication
                var codeInfo = _authorizationCodeStore.Get(request.Code);
                // A null record means the code is unknown to the store or no longer held there.
                if (codeInfo == null)
                {
                    return BadRequest(new { error = "invalid_grant", error_description = "Invalid or expired authorization code." });
                }

                // Ordinal, exact comparison: redirect_uri must be identical to the value stored
                // with the code, including case and trailing slashes.
                if (!string.Equals(codeInfo.RedirectUri, request.RedirectUri, StringComparison.Ordinal))
                {
                    return BadRequest(new { error = "invalid_request", error_description = "redirectUri mismatch." });
                }

                // A code with no stored challenge is always rejected. Redemption therefore needs
                // PKCE even for clients whose RequirePkce is false and whose Authorize call
                // skipped the PKCE checks.
                if (string.IsNullOrEmpty(codeInfo.CodeChallenge)
                    || !PkceHelper.Validate(request.CodeVerifier!, codeInfo.CodeChallenge, codeInfo.CodeChallengeMethod))
                {
                    return BadRequest(new { error = "invalid_grant", error_description = "PKCE validation failed." });
                }
                // Load user and compute roles
                var user = await _userManager.FindByNameAsync(codeInfo.UserId);
                if (user != null)
                {
                    // The cast needs the returned IList to be a List<string>; any other
                    // implementation throws InvalidCastException.
                    roles = (List<string>)await _userManager.GetRolesAsync(user);
                }
                else
                {
                    return BadRequest(new { error = "invalid_user", error_description = "The user was not found." });
                }

                // When the authorization code was initially generated, the login form or other POST request had passed the session id, so we use that here for refresh token association.
                var sid = codeInfo.SessionId;
                // Access token scopes should be the requested scopes (PKCE public client, no implicit admin grants here)
                var requestedScopes = (codeInfo.Scope ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
                _logger.LogInformation("/auth/token[refresh_token](6a.) userId: {user}, authTimeUtc={Time:o}, Kind={Kind}", codeInfo.UserId, codeInfo.AuthTimeUtc, codeInfo.AuthTimeUtc.Kind);

                // The code's user id is passed as both user id and user name. Scopes are the ones
                // requested at authorize time, not the fixed lists used at login.
                var (accessToken, expiresSec) = _jwtService.GenerateAccessToken(
                    codeInfo.UserId,
                    codeInfo.UserId,
                    roles: roles,
                    scopes: requestedScopes.ToArray(),
                    sessionId: sid,
                    authTimeUtc: codeInfo.AuthTimeUtc
                );
                // The nonce from the original authorize request is passed into the id token,
                // together with the code's client id, sid and auth time.
                var idToken = _jwtService.GenerateIdToken(codeInfo.UserId, codeInfo.ClientId, codeInfo.UserId, sid, codeInfo.AuthTimeUtc, nonce: codeInfo.Nonce);

                // The refresh token is keyed to the user's email and to _clientId, not to
                // codeInfo.ClientId. It keeps the code's sid and auth time, so later refreshes and
                // Logout's sid revocation apply to it.
                var refresh = await _refreshTokenStore.GenerateRefreshTokenAsync(
                    user.Email!, // denotes the internal uid of the user that needs to be refreshed ...
                    user.UserName!,
                    _clientId,
                    roles: roles,
                    scopes: requestedScopes.ToArray(),
                    sid,
                    codeInfo.AuthTimeUtc
                );

                // Usually this token would be used by the acclient to invoke our service.
                // In this application we don't have such a claim so we add a tenant for consumption by the client.
                // This is just for example purposes, we can eliminate this once it is known to work as the state store contains the user name.

                var sessionState = new { token = codeInfo.UserId, tenant = "tenant.example" }; // State obj
                string sessionStateJsonString = JsonSerializer.Serialize(sessionState);
                // session_state is the UTF-8 JSON of the anonymous object in plain base64, not
                // encrypted.
                string sessionStateBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(sessionStateJsonString));  // session_state is the token + tenant

                // Lifetimes are derived from the store's timestamps and clamped at zero. For
                // example, created 10:00 with sliding expiry 10:30 gives 1800, and an absolute
                // expiry of 18:00 gives 28800.
                int refExp = (int)Math.Max(0, (refresh.ExpiresAtUtc - refresh.CreatedAtUtc).TotalSeconds);
                int refAbsExp = (int)Math.Max(0, (refresh.AbsoluteExpiresAtUtc - refresh.CreatedAtUtc).TotalSeconds);

                // The code is removed only after every check has passed; an earlier failure leaves
                // the code in the store.
                _authorizationCodeStore.Remove(request.Code); // clean up code after access token issued.
                return Ok(new
                {
                    access_token = accessToken,
                    id_token = idToken,
                    token_type = "Bearer",
                    expires_in = expiresSec,
                    refresh_token = refresh.Token,
                    session_state = sessionStateBase64,
                    refresh_expires_in = refExp,
                    refresh_absolute_expires_in = refAbsExp
                });
            }
            else if (request.GrantType == "refresh_token")
            {
                // Client sent refresh_token — validate & rotate
                var stored = await _refreshTokenStore.ValidateAndGetIfNotRevokedAsync(request.RefreshToken);
                // A null record means the token is unknown or revoked.
                if (stored == null) // probably not reached due to controller checks
                {
                    return BadRequest(new { error = "invalid_grant" });
                }

                var sid = stored.SessionId;

                // Rotation exchanges the presented token for a new one under the same user and
                // client. On failure, err is returned in a 401 body.
                var (ok, newRt, err) = await _refreshTokenStore.RotateAsync(request.RefreshToken, stored.UserId, stored.ClientId);
                if (!ok)
                {
                    return Unauthorized(new { error = err });
                }

                _logger.LogInformation("/auth/token[refresh_token](3) userId: {user}, authTimeUtc={Time:o}, Kind={Kind}", stored.UserId, stored.AuthTimeUtc, stored.AuthTimeUtc.Kind);

                // The new access token reuses the roles, scopes, sid and auth time saved with the
                // old refresh token. Role changes made in Identity since login do not appear in
                // it.
                var (accessToken, expiresSec) = _jwtService.GenerateAccessToken(stored.UserId, stored.UserName, roles: stored.Roles, scopes: stored.Scopes, sessionId: sid, authTimeUtc: stored.AuthTimeUtc);

                // Computed the same way as in the code branch, but from the rotated token's
                // timestamps.
                int refExp = (int)Math.Max(0, (newRt.ExpiresAtUtc - newRt.CreatedAtUtc).TotalSeconds);
                int refAbsExp = (int)Math.Max(0, (newRt.AbsoluteExpiresAtUtc - newRt.CreatedAtUtc).TotalSeconds);

                return Ok(new
                {
                    access_token = accessToken,
                    token_type = "Bearer",
                    expires_in = expiresSec,
                    refresh_token = newRt.Token,
                    refresh_expires_in = refExp,
                    refresh_absolute_expires_in = refAbsExp
                });
            }

            return BadRequest(new { error = "unsupported_grant_type" });
        }

        /// <summary>
        /// Revokes a refresh token.
        /// </summary>
        /// <param name="token">Refresh token or access token to revoke</param>
        /// <param name="hint">Optional hint: "refresh_token" or "access_token"</param>
        [HttpPost("revoke")]
        [SwaggerOperation("Revoke")]
        [SwaggerResponse(200)]
        [Consumes("application/x-www-form-urlencoded")]

        public async Task<IActionResult> Revoke([FromForm] string token, [FromForm(Name = "token_type_hint")] string hint)
        {
            // Revocation needs a valid session cookie. A token is revoked only when it belongs to
            // _clientId and to the cookie's sub. Every other outcome after authentication returns
            // 200.
            var storeCheck = _storeCheckerService.GetActionResultFromStoreConnection();
            if (storeCheck != null)
            {
                return storeCheck;
            }

            var acServiceClient = _identityClients.Get(_clientId);

            // Confirm cookie is still valid.
            var authResult = await Microsoft.AspNetCore.Authentication.AuthenticationHttpContextExtensions.AuthenticateAsync(HttpContext, _authScheme);

            // A failed cookie authentication returns 401. An identity that is not authenticated
            // returns 401 only when a registration for _clientId exists.
            if (authResult == null || !authResult.Succeeded || (authResult.Principal?.Identity?.IsAuthenticated != true && acServiceClient is not null))
            {
                return Unauthorized(new { error = "invalid_client", error_description = "The user is not authenticated." });
            }

            // Get the record first - needed for userId and clientId checks - can only revoke if they match the cookie claims.
            var principal = authResult.Principal;
            // The cookie's sub is compared with the UserId stored on the token before anything is
            // revoked.
            var retrievedUserId = principal.FindFirst("sub")?.Value;

            // A missing hint or one of these two values is looked up; any other hint skips the
            // lookup and still returns 200.
            if (string.IsNullOrEmpty(hint) || hint == "refresh_token" || hint == "access_token")
            {
                // Only a value the refresh store recognizes as a live token is revoked; anything
                // else falls through to 200.
                var oldRecord = await _refreshTokenStore.ValidateAndGetIfNotRevokedAsync(token);
                if (oldRecord != null)
                {
                    if (!string.IsNullOrEmpty(_clientId) && !string.Equals(oldRecord.ClientId, _clientId, StringComparison.Ordinal))
                        return Ok(); // Silent success per RFC if client mismatch else allow revocation of refresh token 
                    // A missing sub, or a sub that differs from the token's user, returns 200
                    // without revoking.
                    if (string.IsNullOrEmpty(retrievedUserId) || !string.IsNullOrEmpty(retrievedUserId) && !string.Equals(retrievedUserId, oldRecord.UserId, StringComparison.Ordinal))
                    {
                        return Ok(); // Silent success per RFC if user mismatch
                    }

                    // Revoke the refresh token.
                    await _refreshTokenStore.RevokeAsync(token);
                }
            }
            return Ok(); // Be idempotent per RFC: return 200 even if token already invalid
        }

        /// <summary>
        /// Logout identifies the user from id_token_hint, or else from the cookie. It then clears
        /// the cookie and revokes refresh tokens by sid, or by user and client when there is no
        /// sid. Finally it renders front-channel iframes, redirects to a matching post-logout URI,
        /// or returns a JSON message.
        /// </summary>
        [HttpGet("logout")]
        public async Task<IActionResult> Logout(
    [FromQuery(Name = "post_logout_redirect_uri")] string? postLogoutRedirectUri,
    [FromQuery(Name = "id_token_hint")] string? idTokenHint)
        {
            var checkResult = _storeCheckerService.GetActionResultFromStoreConnection();
            if (checkResult != null) return checkResult;

            var acServiceClient = _identityClients.Get(_clientId);

            // 1) Get principal robustly
            HashSet<string>? iframes = null;
            ClaimsPrincipal? principal = null;

            // An expired or invalid hint is logged and treated as absent, and the cookie is tried
            // next.
            if (!string.IsNullOrEmpty(idTokenHint))
            {
                try
                {
                    principal = _jwtService.ValidateIdToken(idTokenHint);
                }
                catch (SecurityTokenExpiredException ex)
                {
                    _logger.LogWarning(ex, $"Failed to validate id_token_hint during logout due to: {ex.Message}.");
                    principal = null;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, $"Failed to validate id_token_hint during logout.");
                    principal = null;
                }
            }

            if (principal == null)
            {
                // Fall back to cookie if present
                var authResult = await AuthenticationHttpContextExtensions.AuthenticateAsync(HttpContext, _authScheme);
                // A missing or failed cookie authentication leaves principal null. The cookie is
                // still signed out, but nothing is revoked.
                principal = (authResult is { Succeeded: true }) ? authResult.Principal : null;
            }

            // 2) End cookie session (best-effort even if principal is null)
            await HttpContext.SignOutAsync(_authScheme);

            // 3) Revoke by 'sid' if we have it
            if (principal != null)
            {
                var sessionId = principal.FindFirst("sid")?.Value;
                var retrievedUserId = principal.FindFirst("sub")?.Value;
                _logger.LogInformation("/auth/logout userId: {user}", retrievedUserId);

                // With a sid, every refresh token of that session is revoked. Without one, the
                // fallback revokes all of the user's tokens for _clientId.
                if (!string.IsNullOrEmpty(sessionId))
                {
                    await _refreshTokenStore.RevokeAllForSidAsync(sessionId, "logout");
                    // The session is read before it is removed because its front-channel logout
                    // URIs are needed after removal.
                    iframes = (await _opSessionStore.GetSessionAsync(sessionId))?.FrontLogoutUris;
                    await _opSessionStore.RemoveSessionAsync(sessionId);
                }
                else if (!string.IsNullOrEmpty(retrievedUserId))
                {
                    // Fallback: revoke all for user + client (normal logout convention)
                    await _refreshTokenStore.RevokeAllForUserClientAsync(retrievedUserId, _clientId);
                }
            }

            // If UI provided front-channel logout URIs, return a page to fire them
            if (iframes is { Count: > 0 })
            {
                // The page loads each logout URI in a hidden iframe so every client can clear its
                // own session.
                var sb = new StringBuilder()
                    .Append("<!DOCTYPE html><html><head><title>Logout</title></head><body>");

                // Distinct drops duplicate URIs so no client is called twice.
                foreach (var uri in iframes.Distinct())
                {
                    sb.Append($"<iframe src=\"{uri}\" style=\"display:none;width:0;height:0\"></iframe>");
                }

                // The redirect is allowed when any registered URI contains the given value as a
                // substring.
                if (!string.IsNullOrWhiteSpace(postLogoutRedirectUri) && acServiceClient is not null
                    && acServiceClient.PostLogoutRedirectUris.Any(c => c.Contains(postLogoutRedirectUri)))
                {
                    // The URI is encoded for a JavaScript string. The 800 ms delay gives the
                    // iframes time to load before navigation.
                    sb.Append($"<script>setTimeout(function(){{window.location='{System.Text.Encodings.Web.JavaScriptEncoder.Default.Encode(postLogoutRedirectUri)}'}},800);</script>");
                }

                sb.Append("</body></html>");
                return Content(sb.ToString(), "text/html");
            }

            // 4) Optional immediate redirect to post-logout URI (only if it matches a registered one)
            if (!string.IsNullOrEmpty(postLogoutRedirectUri) && acServiceClient is not null)
            {
                // Same substring match as the iframe path. If nothing matches, the request falls
                // through to the JSON message.
                var allowed = acServiceClient.PostLogoutRedirectUris
                                             .Any(c => c.Contains(postLogoutRedirectUri));
                if (allowed)
                {
                    return Redirect(postLogoutRedirectUri);
                }
            }

            return Ok(new { message = "User logged out." });
        }


        // this endpoint is the actual Password Reset  endpoint (the Forgot endpoint is in OPController)
        [HttpPost("resetpassword")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400)]
        public async Task<IActionResult> PasswordReset([FromBody] ResetPasswordRequest resetPasswordData)
        {
            // Validation attributes on ResetPasswordRequest are checked before the user lookup.
            if (!ModelState.IsValid)
            {
                return BadRequest(new { error = "invalid_request", error_description = "the model state is invalid." });
            }

            var userId = resetPasswordData.UserId;
            var code = resetPasswordData.Code;
            var pwd = resetPasswordData.Password;

            // The UserId field is looked up as an email address, not as a user name.
            var user = (await _userManager.FindByEmailAsync(userId));
            if (user == null)
            {
                // An unknown email returns a bare 200, so the response does not show whether the
                // account exists.
                return Ok(); // don't reveal that the user does not exist
            }
            // The reset token arrives as base64url-encoded UTF-8 and is decoded back before
            // Identity checks it. Malformed input makes Base64UrlDecode throw FormatException.
            code = Encoding.UTF8.GetString(Microsoft.AspNetCore.WebUtilities.WebEncoders.Base64UrlDecode(code));
            var result = await _userManager.ResetPasswordAsync(user, code, pwd);
            if (result.Succeeded)
            {
                return Ok(new { message = "The password has been successfully reset for user " + userId + "." });
            }
            else
            {
                string resultMessage = string.Empty;
                // Identity's error descriptions are joined into one string, each followed by a
                // space.
                foreach (var error in result.Errors)
                {
                    resultMessage += (error.Description + " ");
                }
                return BadRequest(new { error = "invalid_request", error_description = "Password reset failed.", result = resultMessage });
            }
        }

        // get the well known endpoint
        [HttpGet]
        [Route(".well-known/openid-configuration")]
        public IActionResult Get()
        {
            // Every endpoint URL below is formed by appending a path to the issuer string. For
            // example, issuer X gives X/token and X/.well-known/jwks.json.
            var issuer = _config["Security:Authentication:ValidIssuer"];

            // Discovery metadata: it lists only code and refresh grants, public clients with no
            // endpoint authentication ("none"), and S256 for PKCE.
            var meta = new
            {
                issuer = issuer,
                jwks_uri = issuer + "/.well-known/jwks.json",
                token_endpoint = issuer + "/token",
                authorization_endpoint = issuer + "/authorize",
                grant_types_supported = new[] { "authorization_code", "refresh_token" },
                token_endpoint_auth_methods_supported = new[] { "none" },
                scopes_supported = new[] { "openid", "profile", "api.read", "api.write" },
                response_types_supported = new[] { "code" },
                subject_types_supported = new[] { "public" },
                id_token_signing_alg_values_supported = new[] { "RS256" },
                code_challenge_methods_supported = new[] { "S256" },
                end_session_endpoint = issuer + "/logout",
                frontchannel_logout_supported = true,
                frontchannel_logout_session_supported = true
            };

            return new JsonResult(meta);
        }

        [HttpGet(".well-known/jwks.json")]
        public IActionResult GetJwks()
        {
            // Base64url as used by JOSE: the padding is stripped and + and / become - and _. For
            // example, bytes FB FF encode to "+/8=", which becomes "-_8".
            static string Base64UrlEncode(byte[] input)
                => Convert.ToBase64String(input)
                          .TrimEnd('=').Replace('+', '-').Replace('/', '_');


            // The signing key and certificate come from the RSA key service. The JWK below exposes
            // only their public parts.
            var rsaKey = _rsaService.Key;        // Microsoft.IdentityModel.Tokens.RsaSecurityKey
            var cert = _rsaService.Certificate; // the X509 you generated/persisted

            // Without an underlying RSA instance, no modulus or exponent can be exported, so the
            // request fails with 400.
            if (rsaKey.Rsa == null)
            {
                return BadRequest("RSA key not found.");
            }

            // Passing false exports only the public modulus and exponent, never the private
            // parameters.
            var rsaParams = rsaKey.Rsa.ExportParameters(false);

            // kid is the key's KeyId. Verifiers pick a key by matching a token header's kid
            // against this value.
            var jwk = new
            {
                kty = "RSA",
                use = "sig",
                kid = rsaKey.KeyId,
                alg = "RS256",

                // JWK public params
                n = Base64UrlEncode(rsaParams.Modulus!),
                e = Base64UrlEncode(rsaParams.Exponent!),

                // Optional but useful for clients
                x5t = Base64UrlEncode(cert.GetCertHash()),      // SHA-1 thumbprint
                x5c = new[] { Convert.ToBase64String(cert.RawData) }
            };

            // The JWK set always contains exactly one key.
            return new JsonResult(new
            {
                keys = new[] { jwk }
            });
        }

    }
}
