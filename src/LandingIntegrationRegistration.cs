namespace TelriRex.Integration.AspNetCore;

// ---------------------------------------------------------------------------
// Everything one builder knows, shared by every module: the options read from
// configuration, what has been registered so far, and whether single sign-in
// has already been registered - registering it twice would add the
// authentication schemes twice.
// ---------------------------------------------------------------------------

/// <summary>
/// The state every <see cref="LandingIntegrationBuilder"/> in one service
/// collection shares: the options, whether provisioning or a user store has
/// been registered, and the registered sign-in endpoint.
/// </summary>
internal sealed class LandingIntegrationRegistration
{
    public LandingIntegrationRegistration(LandingIntegrationOptions options)
    {
        // This keeps the options instance itself, so later changes to it are seen by every
        // builder.
        Options = options;
    }

    public LandingIntegrationOptions Options { get; }

    public bool HasProvisioning { get; set; }

    public bool HasUserStore { get; set; }

    public ILandingSignInEndpoint? SignIn { get; set; }

    /// <summary>
    /// This stays false until SSO is configured when a sign-in step is registered. It blocks adding
    /// the same authentication schemes twice.
    /// </summary>
    public bool SignInRegistered { get; set; }
}
