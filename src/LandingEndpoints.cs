/*
 * Serves the portal's side of the integration over HTTP. MapTelriRex reads the options and
 * registration once, refuses to map when neither provisioning nor sign-in was registered, logs
 * warnings for half-finished configuration, then maps the provisioning group and lets the sign-in
 * registration map its own routes on the same prefix. Each provisioning request passes through
 * AppKeyEndpointFilter first; it checks the key and stores the requesting administrator in the
 * scoped LandingRequestContext. Handlers then run inside Guarded, and the write operations check
 * that administrator before casting the directory to the optional interface for the operation.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRex.Integration.Contracts;

namespace TelriRex.Integration.AspNetCore;

/// <summary>The endpoints the portal calls, and the sign-in routes on the same prefix.</summary>
public static class LandingEndpoints
{
    /// <summary>The protocol version this release serves, reported by <c>/ping</c>.</summary>
    public const string ContractVersion = "1.1";

    /// <summary>Maps <c>/ping</c>, <c>/describe</c> and the account operations under the configured route prefix.</summary>
    /// <remarks>
    /// The provisioning group admits anonymous callers; the shared <c>X-App-Key</c> header, checked by an endpoint
    /// filter, is what lets the portal in. The registered sign-in maps its own routes on the same prefix.
    /// </remarks>
    public static IEndpointRouteBuilder MapTelriRex(this IEndpointRouteBuilder endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);

        // The filter below is built from this same options value, so the key it checks is the one
        // read here when the routes are mapped.
        var options = endpoints.ServiceProvider.GetRequiredService<IOptions<LandingIntegrationOptions>>().Value;
        var registration = endpoints.ServiceProvider.GetRequiredService<LandingIntegrationRegistration>();

        // With neither piece registered there would be no routes at all, so startup fails here
        // instead of serving a prefix that answers nothing.
        if (!registration.HasProvisioning && registration.SignIn is null)
        {
            throw new InvalidOperationException(
                "AddTelriRex was called without WithProvisioning or WithSignIn, so MapTelriRex has nothing to "
                + "map. Register at least one of them.");
        }

        // Warnings only log, so an application whose configuration is incomplete still starts; the
        // endpoints then give their disabled or not-configured answers.
        WarnAboutIncompleteConfiguration(endpoints.ServiceProvider, registration, options);

        if (registration.HasProvisioning)
        {
            MapProvisioning(endpoints, options);
        }

        // Sign-in gets its own group on the same prefix, so its routes do not pass through the
        // app-key filter or the anonymous and description settings of the provisioning group.
        registration.SignIn?.Map(endpoints.MapGroup(options.RoutePrefix), options);

        return endpoints;
    }

    private static void MapProvisioning(IEndpointRouteBuilder endpoints, LandingIntegrationOptions options)
    {
        // AllowAnonymous keeps the host's own authorization policies from blocking the portal, and
        // the endpoint filter then runs before every handler in the group.
        var group = endpoints.MapGroup(options.RoutePrefix)
            .WithTags("TelriRex")
            .ExcludeFromDescription()
            .AllowAnonymous()
            .AddEndpointFilter(new AppKeyEndpointFilter(options));

        // Ping sits inside the filtered group as well, so it also answers 503 or 401 until the key
        // is configured and presented.
        group.MapGet("/ping", Ping);
        group.MapGet("/describe", Describe);
        group.MapGet("/accounts", FindByEmail);
        group.MapPost("/accounts", Create);
        group.MapPut("/accounts/{externalUserId}/roles", SetRoles);
        group.MapPost("/accounts/{externalUserId}/activate", Activate);
        group.MapPost("/accounts/{externalUserId}/deactivate", Deactivate);
        group.MapDelete("/accounts/{externalUserId}", Delete);
    }

    /// <summary>
    /// Not wrapped in Guarded, because it calls no host code and so has no host decision to
    /// translate.
    /// </summary>
    private static IResult Ping(LandingIntegrationRegistration registration) =>
        Results.Ok(new LandingPing(
            ContractVersion,
            PackageVersion(),
            registration.SignInRegistered,
            registration.Options.ProvisioningEnabled));

    /// <summary>
    /// Read-only, so no administrator check applies; only the key filter stands in front of it.
    /// </summary>
    private static async Task<IResult> Describe(ILandingDirectory directory, CancellationToken cancellationToken) =>
        await Guarded(async () => Results.Ok(await LandingCapabilities.DescribeAsync(directory, cancellationToken)));

    private static async Task<IResult> FindByEmail(string email, ILandingDirectory directory, CancellationToken cancellationToken)
    {
        // A blank or missing email is rejected with the same code and 400 status that Guarded
        // would give, without calling the directory.
        if (string.IsNullOrWhiteSpace(email))
        {
            return Problem("Provisioning.Invalid", "An email address is required.", StatusCodes.Status400BadRequest);
        }

        return await Guarded(async () => Results.Ok(await directory.FindByEmailAsync(email, cancellationToken)));
    }

    private static async Task<IResult> Create(
        CreateAccountRequest request, ILandingDirectory directory, LandingRequestContext context, CancellationToken cancellationToken) =>
        await Guarded(async () =>
        {
            // The administrator check runs before the capability cast, so a refused administrator
            // gets 403 even where the operation itself would answer 501.
            await RequireActorAsync(directory, context, cancellationToken);
            return Results.Ok(await Writer(directory).CreateAsync(request, cancellationToken));
        });

    private static async Task<IResult> SetRoles(
        string externalUserId,
        SetAccountRolesRequest request,
        ILandingDirectory directory,
        LandingRequestContext context,
        CancellationToken cancellationToken) =>
        await Guarded(async () =>
        {
            await RequireActorAsync(directory, context, cancellationToken);
            // The role ids are handed to the writer as sent; any check on them is the host's, and
            // its decisions come back through Guarded.
            await Writer(directory).SetRolesAsync(externalUserId, request.RoleIds, cancellationToken);
            return Results.NoContent();
        });

    private static async Task<IResult> Activate(string externalUserId, ILandingDirectory directory, LandingRequestContext context, CancellationToken cancellationToken) =>
        await Guarded(async () =>
        {
            await RequireActorAsync(directory, context, cancellationToken);
            await Activator(directory).ActivateAsync(externalUserId, cancellationToken);
            return Results.NoContent();
        });

    private static async Task<IResult> Deactivate(string externalUserId, ILandingDirectory directory, LandingRequestContext context, CancellationToken cancellationToken) =>
        await Guarded(async () =>
        {
            await RequireActorAsync(directory, context, cancellationToken);
            await Revoker(directory).DeactivateAsync(externalUserId, cancellationToken);
            return Results.NoContent();
        });

    private static async Task<IResult> Delete(string externalUserId, ILandingDirectory directory, LandingRequestContext context, CancellationToken cancellationToken) =>
        await Guarded(async () =>
        {
            await RequireActorAsync(directory, context, cancellationToken);
            await Remover(directory).DeleteAsync(externalUserId, cancellationToken);
            return Results.NoContent();
        });

    /// <summary>Holds back the change unless the directory says the named administrator may make it.</summary>
    /// <remarks>
    /// A directory that does not implement <see cref="ILandingActorPolicy"/> is treated as one with no separate
    /// administrators: authenticating the app key then admits any person signed in to the portal.
    /// </remarks>
    private static async Task RequireActorAsync(
        ILandingDirectory directory, LandingRequestContext context, CancellationToken cancellationToken)
    {
        // The directory opts in to administrator checks by implementing the policy interface;
        // without it, the actor headers are ignored.
        if (directory is not ILandingActorPolicy policy)
        {
            return;
        }

        // Actor is null whenever the filter could not build one, for example when the id header is
        // not a GUID or the email header is empty.
        if (context.Actor is null)
        {
            throw LandingProvisioningException.Forbidden(
                "The portal did not say which administrator asked for this change.");
        }

        if (!await policy.MayChangeAccountsAsync(context.Actor, cancellationToken))
        {
            throw LandingProvisioningException.Forbidden(
                $"{context.Actor.Email} is not allowed to manage accounts in this application.");
        }
    }

    /// <summary>
    /// The NotSupported exception thrown here is caught by Guarded and becomes a 501 problem
    /// response; the same holds for the three casts below.
    /// </summary>
    private static ILandingAccountWriter Writer(ILandingDirectory directory) =>
        directory as ILandingAccountWriter
        ?? throw LandingProvisioningException.NotSupported("This application does not let the portal create accounts.");

    private static ILandingAccountActivator Activator(ILandingDirectory directory) =>
        directory as ILandingAccountActivator
        ?? throw LandingProvisioningException.NotSupported("This application does not let the portal switch accounts back on.");

    private static ILandingAccountRevoker Revoker(ILandingDirectory directory) =>
        directory as ILandingAccountRevoker
        ?? throw LandingProvisioningException.NotSupported("This application does not let the portal deactivate accounts.");

    private static ILandingAccountRemover Remover(ILandingDirectory directory) =>
        directory as ILandingAccountRemover
        ?? throw LandingProvisioningException.NotSupported("This application does not let the portal delete accounts.");

    /// <summary>
    /// Turns a host decision into the answer the portal expects: a problem document titled with the decision's code,
    /// at the matching status.
    /// </summary>
    private static async Task<IResult> Guarded(Func<Task<IResult>> action)
    {
        // Only LandingProvisioningException is translated; any other exception leaves this method
        // and reaches the rest of the ASP.NET Core pipeline.
        try
        {
            return await action();
        }
        catch (LandingProvisioningException decision)
        {
            // The exception's code becomes the problem title and its message the detail.
            return Problem(decision.Code, decision.Message, StatusFor(decision.Code));
        }
    }

    /// <summary>
    /// Codes match exactly and case-sensitively: "Provisioning.AccountGone" gives 404 like
    /// NotFound, while a code not listed, such as "Provisioning.Other", falls through to 422.
    /// </summary>
    private static int StatusFor(string code) => code switch
    {
        "Provisioning.Conflict" => StatusCodes.Status409Conflict,
        "Provisioning.NotFound" => StatusCodes.Status404NotFound,
        "Provisioning.AccountGone" => StatusCodes.Status404NotFound,
        "Provisioning.Forbidden" => StatusCodes.Status403Forbidden,
        "Provisioning.Invalid" => StatusCodes.Status400BadRequest,
        "Provisioning.NotSupported" => StatusCodes.Status501NotImplemented,
        _ => StatusCodes.Status422UnprocessableEntity,
    };

    private static IResult Problem(string code, string message, int status) =>
        Results.Problem(message, statusCode: status, title: code);

    /// <summary>
    /// An informational version of "2.0.1+4f2a" gives "2.0.1"; if the attribute is absent, the
    /// null-conditional chain yields null and "unknown" is reported.
    /// </summary>
    private static string PackageVersion() =>
        typeof(LandingEndpoints).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            .Split('+')[0]
        ?? "unknown";

    private static void WarnAboutIncompleteConfiguration(
        IServiceProvider services, LandingIntegrationRegistration registration, LandingIntegrationOptions options)
    {
        var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(LandingEndpoints));

        // SignIn is set but SignInRegistered is false, which the message ties to one of the
        // Landing settings being empty.
        if (registration.SignIn is not null && !registration.SignInRegistered)
        {
            logger.LogWarning(
                "TelriRex sign-in is registered but Landing:BaseUrl, ClientId, ClientSecret or CallbackUrl is "
                + "empty, so the portal button and tile will answer that sign-in is not configured");
        }

        // Provisioning is registered, but without a key ProvisioningEnabled is false, so the
        // filter answers every call with 503.
        if (registration.HasProvisioning && !options.ProvisioningEnabled)
        {
            logger.LogWarning(
                "TelriRex provisioning is registered but Landing:ProvisioningKey is empty, so the portal cannot "
                + "manage accounts here");
        }
    }

    /// <summary>Rejects every provisioning call whose key is missing, unconfigured, or different.</summary>
    private sealed class AppKeyEndpointFilter(LandingIntegrationOptions options) : IEndpointFilter
    {
        public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
        {
            // This check comes before the key comparison, so even a request carrying a key gets
            // 503 while provisioning is disabled.
            if (!options.ProvisioningEnabled)
            {
                return Results.Problem(
                    "This application is not configured to accept portal provisioning.",
                    statusCode: StatusCodes.Status503ServiceUnavailable,
                    title: "Provisioning.Disabled");
            }

            var request = context.HttpContext.Request;
            // A missing header reads as an empty string, which Matches rejects before hashing.
            var presented = request.Headers["X-App-Key"].ToString();

            if (!Matches(presented, options.ProvisioningKey))
            {
                return Results.Problem(
                    "The portal key is missing or not valid.",
                    statusCode: StatusCodes.Status401Unauthorized,
                    title: "Provisioning.Unauthorized");
            }

            // The context is resolved from the request's own services, so the handler in the same
            // request sees this actor. It is set only after the key has matched.
            context.HttpContext.RequestServices.GetRequiredService<LandingRequestContext>().Actor =
                ActorOf(request);

            return await next(context);
        }

        private static LandingActor? ActorOf(HttpRequest request)
        {
            var id = request.Headers["X-Landing-Actor-Id"].ToString();
            var email = Uri.UnescapeDataString(request.Headers["X-Landing-Actor-Email"].ToString());

            return Guid.TryParse(id, out var parsed) && email.Length > 0
                ? new LandingActor(parsed, email)
                : null;
        }

        /// <summary>
        /// The keys are hashed first because <see cref="CryptographicOperations.FixedTimeEquals"/> returns at once on
        /// unequal lengths, and a length difference already tells an observer how long the configured key is.
        /// </summary>
        private static bool Matches(string presented, string expected) =>
            presented.Length > 0 &&
            CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(Encoding.UTF8.GetBytes(presented)),
                SHA256.HashData(Encoding.UTF8.GetBytes(expected)));
    }
}
