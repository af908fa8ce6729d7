using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Xunit;
using static Backend.Tests.WebApi.WebApiProgram;

namespace Backend.Tests.WebApi;

[CollectionDefinition("WebApi")]
public class WebApiCollection : ICollectionFixture<WebApiProgram> { }

/// <summary>The host page, Swagger, sign-in and twins over HTTP against one started web API (on-prem, PostgreSQL, the grid stand-in of .ci/run).</summary>
[Collection("WebApi")]
public class WebApiTests(WebApiProgram api)
{
    [Fact]
    public async Task HostPageAndSwagger()
    {
        Assert.Contains("Aldator.Modules.WebService.Api", await api.Http.GetStringAsync("/"));

        var swagger = await api.Http.GetFromJsonAsync<JsonElement>("swagger/v1/swagger.json");
        var twins = swagger.GetProperty("paths").GetProperty("/api/v1/Twins/{orgExtId}/{deploymentExtId}").ToString();
        Assert.Contains("AddDigitalTwin", twins);
        Assert.DoesNotContain("emails", twins); // [FromClaim] parameters are no request parameters
    }

    [Fact]
    public async Task SignIn_AuthorizationCodeWithPkce_ThenRefreshRevokeLogout()
    {
        string verifier = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
        string challenge = Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        const string redirect = "http://127.0.0.1:7700/";
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Http.GetAsync("auth/authorize?client_id=ACService&response_type=code&state=s0" +
            $"&redirect_uri={Uri.EscapeDataString("http://127.0.0.1/app/")}&code_challenge={challenge}&code_challenge_method=S256")).StatusCode);
        var authorize = await api.Http.GetAsync("auth/authorize?client_id=ACService&response_type=code&scope=openid%20api.read&state=s1&nonce=n1" +
            $"&redirect_uri={Uri.EscapeDataString(redirect)}&code_challenge={challenge}&code_challenge_method=S256");
        Assert.Contains("<form method=\"post\" action=\"login\">", await authorize.Content.ReadAsStringAsync());

        var login = await api.Http.PostAsync("auth/login", Form(("Username", Admin), ("Password", AdminPassword), ("State", "s1"), ("RedirectUri", redirect)));
        Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);
        string cookie = login.Headers.GetValues("Set-Cookie").First().Split(';')[0];
        string code = login.Headers.Location.Fragment.Split('&')[0]["#code=".Length..];

        var badVerifier = await api.Http.PostAsync("auth/token", Form(("grant_type", "authorization_code"), ("code", code), ("redirect_uri", redirect), ("code_verifier", verifier + "x")));
        Assert.Equal(HttpStatusCode.BadRequest, badVerifier.StatusCode);
        var tokens = await Token(("grant_type", "authorization_code"), ("code", code), ("redirect_uri", redirect), ("code_verifier", verifier));
        Assert.False(string.IsNullOrEmpty(tokens.GetProperty("id_token").GetString()));
        string authTime = new JsonWebToken(tokens.GetProperty("access_token").GetString()).GetClaim("auth_time").Value;

        // signed in already (the cookie), asking for no scope a second later: the code is sent at once, and its tokens keep the sign-in time
        await Task.Delay(1100);
        var again = new HttpRequestMessage(HttpMethod.Get, "auth/authorize?client_id=ACService&response_type=code&state=s3" +
            $"&redirect_uri={Uri.EscapeDataString(redirect)}&code_challenge={challenge}&code_challenge_method=S256");
        again.Headers.Add("Cookie", cookie);
        string code2 = (await api.Http.SendAsync(again)).Headers.Location.Fragment.Split('&')[0]["#code=".Length..];
        var tokens2 = await Token(("grant_type", "authorization_code"), ("code", code2), ("redirect_uri", redirect), ("code_verifier", verifier));
        Assert.Equal(authTime, new JsonWebToken(tokens2.GetProperty("access_token").GetString()).GetClaim("auth_time").Value);

        // a bearer token from this flow is accepted by the API controllers
        var (org, deployment) = api.OnPremDeployment();
        Assert.True((await api.SendAsync(HttpMethod.Get, $"api/v1/Twins/{org}/{deployment}", tokens.GetProperty("access_token").GetString())).IsSuccessStatusCode);

        // refresh rotation: the new refresh token works once, the old one no more
        string oldRefresh = tokens.GetProperty("refresh_token").GetString();
        var refreshed = await Token(("grant_type", "refresh_token"), ("refresh_token", oldRefresh));
        string newRefresh = refreshed.GetProperty("refresh_token").GetString();
        Assert.Equal(Admin, new JsonWebToken(refreshed.GetProperty("access_token").GetString()).GetClaim("name").Value);
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Http.PostAsync("auth/token", Form(("grant_type", "refresh_token"), ("refresh_token", oldRefresh)))).StatusCode);

        var revoke = new HttpRequestMessage(HttpMethod.Post, "auth/revoke") { Content = Form(("token", newRefresh), ("token_type_hint", "refresh_token")) };
        revoke.Headers.Add("Cookie", cookie);
        Assert.Equal(HttpStatusCode.OK, (await api.Http.SendAsync(revoke)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Http.PostAsync("auth/token", Form(("grant_type", "refresh_token"), ("refresh_token", newRefresh)))).StatusCode);

        var logout = await api.Http.GetAsync("auth/logout?id_token_hint=" + tokens.GetProperty("id_token").GetString());
        Assert.Contains("User logged out.", await logout.Content.ReadAsStringAsync());

        // a password reset needs a valid reset code; an unknown user is not revealed
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Http.PostAsJsonAsync("auth/resetpassword", new { userId = Admin, code = "YWJj", password = "New!Pass1" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await api.Http.PostAsJsonAsync("auth/resetpassword", new { userId = "nobody@localhost.net", code = "YWJj", password = "New!Pass1" })).StatusCode);

        var discovery = await api.Http.GetFromJsonAsync<JsonElement>("auth/.well-known/openid-configuration");
        Assert.Equal(api.Issuer + "/token", discovery.GetProperty("token_endpoint").GetString());
        var jwks = await api.Http.GetFromJsonAsync<JsonElement>("auth/.well-known/jwks.json");
        Assert.Equal(Base64UrlEncoder.Encode(api.SigningKey.ExportParameters(false).Modulus), jwks.GetProperty("keys")[0].GetProperty("n").GetString());
    }

    [Fact]
    public async Task SignInAndApi_RejectBadCredentialsAndATokenWithoutEmailsClaim()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.Http.PostAsJsonAsync("auth/loginpwd", new { username = Admin, password = "wrong" })).StatusCode);
        var wrongPassword = await api.Http.PostAsync("auth/login", Form(("Username", Admin), ("Password", "wrong"), ("State", "s2")));
        Assert.Equal(HttpStatusCode.BadRequest, wrongPassword.StatusCode);
        // an unknown user gets the same answers, so they don't tell which accounts exist
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.Http.PostAsJsonAsync("auth/loginpwd", new { username = "nobody@localhost.net", password = "wrong" })).StatusCode);
        var unknownUser = await api.Http.PostAsync("auth/login", Form(("Username", "nobody@localhost.net"), ("Password", "wrong"), ("State", "s2")));
        Assert.Equal(await wrongPassword.Content.ReadAsStringAsync(), await unknownUser.Content.ReadAsStringAsync());

        string token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = api.Issuer,
            Audience = "AldaTorActiveCaching",
            Claims = new Dictionary<string, object> { ["sub"] = Admin },
            SigningCredentials = new SigningCredentials(new RsaSecurityKey(api.SigningKey), SecurityAlgorithms.RsaSha256)
        });
        var (org, deployment) = api.OnPremDeployment();
        Assert.Equal(HttpStatusCode.BadRequest, (await api.SendAsync(HttpMethod.Get, $"api/v1/Twins/{org}/{deployment}", token)).StatusCode);
    }

    [Fact]
    public async Task Twins_AddGetUpdateDeleteUnderTheOnPremDeployment()
    {
        var (org, deployment) = api.OnPremDeployment();
        string token = (await api.LoginAsync()).Tokens.GetProperty("access_token").GetString();
        string twins = $"api/v1/Twins/{org}/{deployment}";

        Assert.Equal(HttpStatusCode.Created, (await api.SendAsync(HttpMethod.Post, twins, token, new { digitalTwinName = "Pump", description = "a pump" })).StatusCode);
        Assert.Equal(HttpStatusCode.Created, (await api.SendAsync(HttpMethod.Post, twins, token, new { digitalTwinName = "Valve", description = "a valve" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await api.SendAsync(HttpMethod.Put, twins + "/Pump", token, new { description = "the pump" })).StatusCode);
        var pump = await (await api.SendAsync(HttpMethod.Get, twins + "/Pump", token)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("the pump", pump.GetProperty("description").GetString());
        Assert.Equal(2, (await (await api.SendAsync(HttpMethod.Get, twins, token)).Content.ReadFromJsonAsync<JsonElement>()).GetArrayLength());

        Assert.Equal(HttpStatusCode.OK, (await api.SendAsync(HttpMethod.Delete, twins + "/Pump", token)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.SendAsync(HttpMethod.Get, twins + "/Pump", token)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.SendAsync(HttpMethod.Put, twins + "/Pump", token, new { description = "x" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await api.SendAsync(HttpMethod.Delete, twins, token)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await api.SendAsync(HttpMethod.Get, twins, token)).StatusCode);

        // a deployment the user has no part in
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.SendAsync(HttpMethod.Get, $"api/v1/Twins/{org}/0", token)).StatusCode);
    }

    private async Task<JsonElement> Token(params (string, string)[] fields)
    {
        var response = await api.Http.PostAsync("auth/token", Form(fields));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private static FormUrlEncodedContent Form(params (string Name, string Value)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)));
}
