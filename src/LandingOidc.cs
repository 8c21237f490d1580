using System.Security.Claims;
using TelriRex.Integration.Contracts;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;

namespace TelriRex.Integration.AspNetCore;

// ---------------------------------------------------------------------------
// Sign-in through the portal's OpenID Connect provider. A completed sign-in is
// handed to the application's callback URL as a one-time code; a refused or
// failed one as an error in the URL fragment.
// ---------------------------------------------------------------------------

/// <summary>
/// Registers the portal's OpenID Connect scheme, with a short-lived cookie
/// scheme it signs in to, and handles its ticket, access-denied and failure
/// events.
/// </summary>
internal static class LandingOidc
{
    public const string Scheme = "TelriRex";

    /// <summary>
    /// The cookie scheme the external sign-in is kept in until its callback is handled.
    /// </summary>
    public const string CookieScheme = "TelriRex.External";

    private const string SubjectClaim = "sub";
    private const string EmailClaim = "email";
    private const string GivenNameClaim = "given_name";
    private const string FamilyNameClaim = "family_name";

    private const string ErrorParameter = "error";
    private const string ErrorDescriptionParameter = "error_description";

    private static readonly TimeSpan _backchannelTimeout = TimeSpan.FromSeconds(10);

    public static void Register(IServiceCollection services, LandingIntegrationOptions options)
    {
        services.AddAuthentication()
            .AddCookie(CookieScheme, cookie =>
            {
                // The cookie holds the external sign-in for at most five minutes, until the ticket
                // event replaces it with a one-time code.
                cookie.Cookie.Name = "tl.external";
                cookie.Cookie.SameSite = SameSiteMode.Lax;
                cookie.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                cookie.ExpireTimeSpan = TimeSpan.FromMinutes(5);
            })
            .AddOpenIdConnect(Scheme, oidc =>
            {
                // A trailing slash is removed so that the authority path is not doubled when the
                // discovery document path is added.
                oidc.Authority = options.BaseUrl.TrimEnd('/');
                oidc.ClientId = options.ClientId;
                oidc.ClientSecret = options.EffectiveClientSecret;
                oidc.ResponseType = "code";
                // form_post sends the response back as a cross-site POST, which is why the
                // correlation and nonce cookies below use SameSite=None.
                oidc.ResponseMode = "form_post";
                // PKCE is used alongside the client secret for the code exchange.
                oidc.UsePkce = true;
                oidc.Scope.Clear();

                oidc.Scope.Add("openid");
                oidc.Scope.Add("profile");
                oidc.Scope.Add("email");

                // The callback path is built from RoutePrefix and must match CallbackUrl as the
                // portal registered it. For example, the default prefix gives
                // "/api/landing/callback".
                oidc.CallbackPath = options.RoutePrefix.TrimEnd('/') + "/callback";

                oidc.SignInScheme = CookieScheme;

                // The identity is read from the id token alone; no tokens are kept.
                oidc.SaveTokens = false;
                oidc.GetClaimsFromUserInfoEndpoint = false;

                // Claims arrive under their original names ("sub", "email").
                oidc.MapInboundClaims = false;

                // HTTPS metadata is required whenever the landing itself is on HTTPS.
                oidc.RequireHttpsMetadata = options.BaseUrl.StartsWith(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

                // The form_post response comes back cross-site, so the correlation
                // and nonce cookies must be SameSite=None and secure.
                oidc.BackchannelTimeout = _backchannelTimeout;
                oidc.CorrelationCookie.SameSite = SameSiteMode.None;
                // SameSite=None cookies are dropped by browsers unless they are Secure, so these
                // are always Secure, even on an HTTP request.
                oidc.CorrelationCookie.SecurePolicy = CookieSecurePolicy.Always;
                oidc.NonceCookie.SameSite = SameSiteMode.None;
                oidc.NonceCookie.SecurePolicy = CookieSecurePolicy.Always;

                oidc.Events = new OpenIdConnectEvents
                {
                    OnTicketReceived = context => CompleteAsync(context, options),
                    OnAccessDenied = context => DenyAsync(context, options),
                    OnRemoteFailure = context => FailAsync(context, options),
                };
            });
    }

    /// <summary>
    /// The identity a signed-in principal carries, or null when it lacks a Guid
    /// subject, the application user id or an email.
    /// </summary>
    internal static RedeemedIdentity? IdentityOf(ClaimsPrincipal? principal, string clientId)
    {
        var subject = principal?.FindFirst(SubjectClaim)?.Value;
        var appUserId = principal?.FindFirst("tl_app_user_id")?.Value;
        var email = principal?.FindFirst(EmailClaim)?.Value;
        // All three claims must be present. The subject must also parse as a Guid, and a missing
        // name is allowed and becomes empty.
        if (!Guid.TryParse(subject, out var portalUserId)
            || String.IsNullOrWhiteSpace(appUserId)
            || String.IsNullOrWhiteSpace(email))
        {
            return null;
        }

        return new RedeemedIdentity(
            clientId,
            portalUserId,
            appUserId,
            email,
            principal?.FindFirst(GivenNameClaim)?.Value ?? String.Empty,
            principal?.FindFirst(FamilyNameClaim)?.Value ?? String.Empty);
    }

    /// <summary>
    /// The callback URL with the error and its description in the fragment.
    /// </summary>
    internal static string ErrorUrl(LandingIntegrationOptions options, string error, string? description)
        => $"{options.CallbackUrl}#error={Uri.EscapeDataString(error)}"
           + $"&error_description={Uri.EscapeDataString(description ?? "The portal sign-in did not complete.")}";

    private static async Task CompleteAsync(TicketReceivedContext context, LandingIntegrationOptions options)
    {
        var identity = IdentityOf(context.Principal, options.ClientId);
        if (identity is null)
        {
            // HandleResponse stops the default sign-in to the cookie scheme, so a rejected
            // identity leaves no cookie behind.
            context.Response.Redirect(ErrorUrl(options, "invalid_identity", "The portal did not say who you are."));
            context.HandleResponse();
            return;
        }

        // The identity itself never reaches the callback URL; only a one-time code that refers to
        // it does.
        var code = await context.HttpContext.RequestServices
            .GetRequiredService<LandingSignInCodes>()
            .IssueAsync(identity, context.HttpContext.RequestAborted);

        // The code goes in the fragment, so it stays out of server logs and Referer headers on the
        // callback.
        context.Response.Redirect(options.CallbackUrl + "#code=" + Uri.EscapeDataString(code));
        context.HandleResponse();
    }

    private static async Task DenyAsync(AccessDeniedContext context, LandingIntegrationOptions options)
    {
        var description = await ParameterAsync(context.Request, ErrorDescriptionParameter);
        context.Response.Redirect(ErrorUrl(options, "access_denied",
            description ?? "You do not have access to this application through the portal."));
        context.HandleResponse();
    }

    private static async Task FailAsync(RemoteFailureContext context, LandingIntegrationOptions options)
    {
        var error = await ParameterAsync(context.Request, ErrorParameter);
        var description = await ParameterAsync(context.Request, ErrorDescriptionParameter);
        // The portal's own error code is passed through when present, and sign_in_failed is used
        // when it is absent.
        context.Response.Redirect(ErrorUrl(options, error ?? "sign_in_failed", description));
        context.HandleResponse();
    }

    // A form field wins over the query string; an empty value counts as none.
    private static async Task<string?> ParameterAsync(HttpRequest request, string name)
    {
        // ReadFormAsync is only attempted when the content type is a form, so other requests fall
        // straight through to the query string.
        if (request.HasFormContentType)
        {
            var form = (await request.ReadFormAsync(request.HttpContext.RequestAborted))[name].ToString();
            if (form is { Length: > 0 })
            {
                return form;
            }
        }

        var query = request.Query[name].ToString();
        return query is { Length: > 0 } ? query : null;
    }
}
