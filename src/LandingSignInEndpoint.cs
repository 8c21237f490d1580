/*
 * Registers two anonymous routes for portal sign-in. GET /login starts the OIDC challenge when
 * sign-in is registered; otherwise it sends the browser to the portal error page, or returns a 503
 * problem when no absolute callback URL exists. POST /sso takes a sign-in code, redeems it once
 * through LandingSignInCodes, and passes the stored identity to the host's ILandingSignIn to build
 * the TResponse body. When the options turn on rate limiting, both routes use the same policy.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using TelriRex.Integration.Contracts;

namespace TelriRex.Integration.AspNetCore;

/// <summary>
/// Maps the portal sign-in endpoints: a login challenge and the redemption of a sign-in code into
/// the host's sign-in response.
/// </summary>
internal sealed class LandingSignInEndpoint<TResponse> : ILandingSignInEndpoint
{
    /// <summary>
    /// Issued codes are 32 random bytes in unpadded base64url, which is 43 characters, so this cap
    /// rejects oversized input before it is hashed and looked up.
    /// </summary>
    private const int MaximumCodeLength = 256;

    public void Map(IEndpointRouteBuilder endpoints, LandingIntegrationOptions options)
    {
        var login = endpoints
            .MapGet("/login", Login)
            .AllowAnonymous()
            .ExcludeFromDescription();

        var sso = endpoints
            .MapPost("/sso", Handle)
            .WithName("SignInFromTelriRex")
            .WithTags("TelriRex")
            .Produces<TResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .AllowAnonymous();

        // With the flag off, neither route is rate limited.
        if (options.RateLimitsSignIn)
        {
            login.RequireRateLimiting(options.SsoRateLimitPolicy);
            sso.RequireRateLimiting(options.SsoRateLimitPolicy);
        }
    }

    private static IResult Login(HttpContext httpContext)
    {
        var registration = httpContext.RequestServices.GetRequiredService<LandingIntegrationRegistration>();
        if (registration.SignInRegistered)
        {
            var properties = new AuthenticationProperties { RedirectUri = registration.Options.CallbackUrl };
            // The challenge names the "TelriRex" scheme explicitly and returns to the configured
            // callback URL afterwards.
            return Results.Challenge(properties, [LandingOidc.Scheme]);
        }

        // A redirect needs an absolute callback URL to build the error address from, so without
        // one the caller gets a problem response.
        return Uri.TryCreate(registration.Options.CallbackUrl, UriKind.Absolute, out _)
            ? Results.Redirect(LandingOidc.ErrorUrl(registration.Options, "not_configured",
                "Portal sign-in is not configured for this application."), permanent: false, preserveMethod: false)
            : Results.Problem("Portal sign-in is not configured for this application.",
                statusCode: StatusCodes.Status503ServiceUnavailable, title: "Sso.Disabled");
    }

    private static async Task<IResult> Handle(
        RedeemLaunchCodeRequest request,
        LandingSignInCodes codes,
        ILandingSignIn<TResponse> signIn,
        CancellationToken cancellationToken)
    {
        // Empty, whitespace or over-long codes get a 400 without touching the cache.
        if (request is null || string.IsNullOrWhiteSpace(request.Code) || request.Code.Length > MaximumCodeLength)
        {
            return Results.Problem("The sign-in code is missing or not valid.",
                statusCode: StatusCodes.Status400BadRequest, title: "Sso.InvalidCode");
        }

        // TakeAsync removes the entry as it reads it, so a replayed code, or one older than its
        // 60-second lifetime, comes back null and gets a 401.
        var identity = await codes.TakeAsync(request.Code, cancellationToken);
        if (identity is null)
        {
            return Results.Problem("The sign-in code is invalid or has expired. Open the application from the portal again.",
                statusCode: StatusCodes.Status401Unauthorized, title: "Sso.Rejected");
        }

        // Only LandingSignInException becomes a 401; any other exception from the host's sign-in
        // goes on to the host's error handling.
        try
        {
            return Results.Ok(await signIn.SignInAsync(identity, cancellationToken));
        }
        catch (LandingSignInException exception)
        {
            // This message is deliberate product copy guiding the end user.
            return Results.Problem(exception.Message,
                statusCode: StatusCodes.Status401Unauthorized, title: "Sso.NotProvisioned");
        }
    }
}
