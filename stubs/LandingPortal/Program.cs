// A stand-in for the landing portal's sign-in service, not the portal itself: it does the OpenID Connect
// provider's part that LandingOidc.Register asks for (discovery, JWKS, a code at the authorize endpoint for
// whatever the person signing in types, and an id token for that code) and nothing more.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var clientId = app.Configuration["Portal:ClientId"];
var clientSecret = app.Configuration["Portal:ClientSecret"];

// The signing key is made at start; its public half is published at /jwks.
var rsa = RSA.Create(2048);
var keyId = Guid.NewGuid().ToString("N");
var signingKey = new RsaSecurityKey(rsa) { KeyId = keyId };
var publicKey = JsonWebKeyConverter.ConvertFromRSASecurityKey(new RsaSecurityKey(rsa.ExportParameters(false)) { KeyId = keyId });

var grants = new ConcurrentDictionary<string, Grant>();
var subjects = new ConcurrentDictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);

string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}";
string Encode(string? value) => HtmlEncoder.Default.Encode(value ?? string.Empty);
string Random() => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));

// A page that posts the given fields to the application at once, as response_mode=form_post asks.
IResult PostBack(string redirectUri, Dictionary<string, string?> fields) => Results.Content(
    $"""
    <!DOCTYPE html>
    <html><body onload="document.forms[0].submit()">
    <form method="post" action="{Encode(redirectUri)}">
    {string.Concat(fields.Select(field => $"<input type=\"hidden\" name=\"{field.Key}\" value=\"{Encode(field.Value)}\">"))}
    <noscript><button>Continue</button></noscript>
    </form>
    </body></html>
    """, "text/html");

app.MapGet("/.well-known/openid-configuration", (HttpRequest request) => Results.Json(new Dictionary<string, object>
{
    ["issuer"] = Issuer(request),
    ["authorization_endpoint"] = Issuer(request) + "/authorize",
    ["token_endpoint"] = Issuer(request) + "/token",
    ["jwks_uri"] = Issuer(request) + "/jwks",
    ["response_types_supported"] = new[] { "code" },
    ["response_modes_supported"] = new[] { "form_post" },
    ["subject_types_supported"] = new[] { "public" },
    ["id_token_signing_alg_values_supported"] = new[] { SecurityAlgorithms.RsaSha256 },
}));

app.MapGet("/jwks", () => Results.Json(new { keys = new[] { publicKey } }));

app.MapGet("/authorize", (HttpRequest request) => Results.Content(
    $"""
    <!DOCTYPE html>
    <html><head><title>Portal sign-in (stand-in)</title></head><body>
    <h1>Sign in to {Encode(request.Query["client_id"])}</h1>
    <form method="post" action="/authorize">
      <input type="hidden" name="client_id" value="{Encode(request.Query["client_id"])}">
      <input type="hidden" name="redirect_uri" value="{Encode(request.Query["redirect_uri"])}">
      <input type="hidden" name="state" value="{Encode(request.Query["state"])}">
      <input type="hidden" name="nonce" value="{Encode(request.Query["nonce"])}">
      <p><label>Email <input name="email" type="email" required></label></p>
      <p><label>Given name <input name="given_name"></label></p>
      <p><label>Family name <input name="family_name"></label></p>
      <p><label>Application account id <input name="app_user_id" required></label></p>
      <button name="decision" value="allow">Allow</button>
      <button name="decision" value="deny" formnovalidate>Deny</button>
    </form>
    </body></html>
    """, "text/html"));

app.MapPost("/authorize", (HttpRequest request) =>
{
    var form = request.Form;
    var redirectUri = form["redirect_uri"].ToString();
    if (form["decision"] != "allow")
    {
        return PostBack(redirectUri, new()
        {
            ["error"] = "access_denied",
            ["error_description"] = "The sign-in was refused at the portal.",
            ["state"] = form["state"],
        });
    }

    var code = Random();
    grants[code] = new Grant(
        form["client_id"].ToString(), form["nonce"].ToString(), form["email"].ToString(),
        form["given_name"].ToString(), form["family_name"].ToString(), form["app_user_id"].ToString());
    return PostBack(redirectUri, new() { ["code"] = code, ["state"] = form["state"] });
}).DisableAntiforgery();

app.MapPost("/token", (HttpRequest request) =>
{
    var form = request.Form;
    if (!grants.TryRemove(form["code"].ToString(), out var grant))
    {
        return Results.Json(new { error = "invalid_grant" }, statusCode: StatusCodes.Status400BadRequest);
    }

    if (form["client_id"] != clientId || form["client_secret"] != clientSecret || grant.ClientId != clientId)
    {
        return Results.Json(new { error = "invalid_client" }, statusCode: StatusCodes.Status401Unauthorized);
    }

    var now = DateTime.UtcNow;
    var idToken = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
    {
        Issuer = Issuer(request),
        Audience = clientId,
        IssuedAt = now,
        Expires = now.AddMinutes(5),
        SigningCredentials = new SigningCredentials(signingKey, SecurityAlgorithms.RsaSha256),
        Claims = new Dictionary<string, object>
        {
            ["sub"] = subjects.GetOrAdd(grant.Email, _ => Guid.NewGuid()).ToString(),
            ["nonce"] = grant.Nonce,
            ["email"] = grant.Email,
            ["given_name"] = grant.GivenName,
            ["family_name"] = grant.FamilyName,
            ["tl_app_user_id"] = grant.AppUserId,
        },
    });

    return Results.Json(new { access_token = Random(), token_type = "Bearer", expires_in = 300, id_token = idToken });
}).DisableAntiforgery();

app.Run();

/// <summary>What the person signing in typed, kept under its one-time code until the token exchange.</summary>
internal sealed record Grant(string ClientId, string Nonce, string Email, string GivenName, string FamilyName, string AppUserId);
