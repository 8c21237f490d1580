using TelriRex.Integration.Contracts;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace TelriRex.Integration.AspNetCore;

// ---------------------------------------------------------------------------
// The builder handed back by AddTelriRex, for registering what this
// application brings: its provisioning, its SSO module's sign-in step, or
// both at once. Nothing is required and nothing needs ordering.
// ---------------------------------------------------------------------------

/// <summary>
/// Registers what this application brings to the landing integration. Returned
/// by <see cref="LandingIntegrationExtensions.AddTelriRex"/>; it is never
/// created any other way.
/// </summary>
public sealed class LandingIntegrationBuilder
{
    private readonly LandingIntegrationRegistration _registration;

    internal LandingIntegrationBuilder(IServiceCollection services, LandingIntegrationRegistration registration)
    {
        Services = services;
        _registration = registration;
    }

    public IServiceCollection Services { get; }

    /// <summary>
    /// Answers the provisioning callbacks with the application's own code: it
    /// implements <see cref="ILandingDirectory"/>, over whatever store it has,
    /// and is registered here as a scoped service.
    /// </summary>
    public LandingIntegrationBuilder WithProvisioning<TProvisioning>()
        where TProvisioning : class, ILandingDirectory
    {
        // WithUserStore sets both flags, so this check catches a user store that was registered
        // first.
        if (_registration.HasUserStore)
        {
            throw new InvalidOperationException(
                "WithUserStore already answers the portal's provisioning calls; do not also call WithProvisioning.");
        }
        // TryAdd keeps any registration of TProvisioning the application already made. The
        // directory then resolves to that same scoped instance.
        Services.TryAddScoped<TProvisioning>();
        Services.AddScoped<ILandingDirectory>(provider => provider.GetRequiredService<TProvisioning>());
        _registration.HasProvisioning = true;
        return this;
    }

    /// <summary>
    /// Answers the portal's provisioning callbacks with the application's
    /// account store, <typeparamref name="TStore"/>, configured through
    /// <paramref name="configure"/>. A store that can also remove accounts
    /// gets an adapter that removes them as well.
    /// </summary>
    public LandingIntegrationBuilder WithUserStore<TStore>(Action<LandingUserStoreOptions> configure)
        where TStore : class, ILandingUserStore
    {
        ArgumentNullException.ThrowIfNull(configure);
        // This check catches both WithProvisioning and an earlier WithUserStore, because both set
        // HasProvisioning.
        if (_registration.HasProvisioning)
        {
            throw new InvalidOperationException(
                "Provisioning is already registered; call either WithProvisioning or WithUserStore, once.");
        }

        var options = new LandingUserStoreOptions();
        // The configure callback runs once, here, at registration. Its options object is captured
        // and shared by every adapter built later.
        configure(options);
        // Fails at startup if the callback left the actor rule unchosen, rather than failing on
        // the first provisioning call.
        options.EnsureActorRuleChosen();

        Services.TryAddScoped<TStore>();
        Services.AddScoped<ILandingDirectory>(provider =>
        {
            var store = provider.GetRequiredService<TStore>();
            // Whether removal is supported is decided per resolved store instance, not from
            // TStore's declared type.
            if (store is not ILandingAccountRemover remover)
            {
                return new LandingUserStoreAdapter(
                    store,
                    options);
            }

            return new LandingRemovingUserStoreAdapter(
                store,
                remover,
                options);
        });
        _registration.HasProvisioning = true;
        _registration.HasUserStore = true;
        return this;
    }

    /// <summary>
    /// Registers the SSO module's sign-in step, implemented by the application
    /// with the services it keeps its users in. It receives the identity the
    /// landing vouched for, and answers with whatever response is natural to
    /// the application - a session, a ticket - which this module returns to
    /// the landing as given.
    /// </summary>
    public LandingIntegrationBuilder WithSignIn<TSignIn, TResponse>()
        where TSignIn : class, ILandingSignIn<TResponse>
    {
        // Each call adds another ILandingSignIn registration. The endpoint that is kept is always
        // the one from the last call.
        Services.AddScoped<ILandingSignIn<TResponse>, TSignIn>();
        return RegisterSignIn<TResponse>();
    }

    /// <summary>
    /// Convenience for an application with no sign-in service of its own: the
    /// step is supplied inline.
    /// </summary>
    public LandingIntegrationBuilder WithSignIn<TResponse>(
        Func<RedeemedIdentity, IServiceProvider, CancellationToken, Task<TResponse>> signIn)
    {
        ArgumentNullException.ThrowIfNull(signIn);

        Services.AddScoped<ILandingSignIn<TResponse>>(provider => new LandingDelegateSignIn<TResponse>(provider, signIn));
        return RegisterSignIn<TResponse>();
    }

    /// <summary>
    /// Convenience for the common shape whose step is a method on a service the
    /// application already registers: resolved inside the request's own scope.
    /// </summary>
    public LandingIntegrationBuilder WithSignIn<TService, TResponse>(
        Func<TService, RedeemedIdentity, CancellationToken, Task<TResponse>> signIn)
    {
        ArgumentNullException.ThrowIfNull(signIn);

        return WithSignIn<TResponse>((identity, services, cancellationToken) =>
            signIn(services.GetRequiredService<TService>(), identity, cancellationToken));
    }

    private LandingIntegrationBuilder RegisterSignIn<TResponse>()
    {
        // Calling this again replaces the endpoint, so the most recent WithSignIn call wins.
        _registration.SignIn = new LandingSignInEndpoint<TResponse>();

        // The OpenID Connect schemes are added at most once. If SSO is not configured when the
        // first sign-in step is registered, they are never added and sign-in cannot run.
        if (!_registration.SignInRegistered && _registration.Options.SsoEnabled)
        {
            LandingOidc.Register(Services, _registration.Options);
            _registration.SignInRegistered = true;
        }

        return this;
    }
}
