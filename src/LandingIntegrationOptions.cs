using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;

namespace TelriRex.Integration.AspNetCore;

// ---------------------------------------------------------------------------
// The section the landing's registration writes: base URL, credentials and the
// callback this application's single-sign-on registration answers on. The
// SSO fields stay empty when the application does not use single sign-on at
// all - nothing here requires them - but the flag answers the question any
// module that does use it is going to ask first: is this configured, or does
// sign-in need setting up before it can work.
// ---------------------------------------------------------------------------

/// <summary>
/// The section this integration reads from configuration: the base URL and the
/// client credentials the landing registered this application under. Empty
/// strings mean the application did not opt into that exchange.
/// </summary>
public sealed class LandingIntegrationOptions
{
    /// <summary>
    /// The bound section's name in appsettings and environment variables.
    /// </summary>
    public const string SectionName = "Landing";

    // A null or blank configured value falls back to the default prefix.
    private string _routePrefix = "/api/landing";

    /// <summary>Base URL of the landing, for example https://landing.example.</summary>
    public string BaseUrl { get; set; } = String.Empty;

    /// <summary>Client id the landing assigned: sent as the exchange client_id.</summary>
    public string ClientId { get; set; } = String.Empty;

    /// <summary>Client secret the landing assigned.</summary>
    public string ClientSecret { get; set; } = String.Empty;

    /// <summary>
    /// The key for single sign-in redeems; used as the client secret when no
    /// <see cref="ClientSecret"/> is configured.
    /// </summary>
    public string SsoRedeemKey { get; set; } = String.Empty;

    /// <summary>
    /// Fully qualified URL the sign-in result is sent to, exactly as the landing
    /// recorded it when the application registered.
    /// </summary>
    public string CallbackUrl { get; set; } = String.Empty;

    /// <summary>
    /// The key the landing's provisioning calls travel under, when the
    /// registration declared one.
    /// </summary>
    public string ProvisioningKey { get; set; } = String.Empty;

    /// <summary>
    /// The name of the owner's own rate-limiting policy to apply to the
    /// single-sign-in redeem endpoint, when one is configured.
    /// </summary>
    public string SsoRateLimitPolicy { get; set; } = String.Empty;

    /// <summary>
    /// Where the integration's endpoints live, for example
    /// <c>{RoutePrefix}/callback</c>. Defaults to <c>/api/landing</c>.
    /// </summary>
    public string RoutePrefix
    {
        // Never returns null or blank, because the setter replaces those values with the default.
        get => _routePrefix;
        set => _routePrefix = String.IsNullOrWhiteSpace(value)
            ? "/api/landing"
            : value;
    }

    /// <summary>The client secret, or the redeem key where no client secret is configured.</summary>
    public string EffectiveClientSecret => String.IsNullOrWhiteSpace(ClientSecret) ? SsoRedeemKey : ClientSecret;

    /// <summary>
    /// Whether the application has configured the landing SSO exchange: an
    /// absolute <see cref="BaseUrl"/>, an absolute <see cref="CallbackUrl"/>,
    /// a <see cref="ClientId"/> and a secret, <see cref="ClientSecret"/> or
    /// <see cref="SsoRedeemKey"/> standing in for it. Empty settings read
    /// false without throwing.
    /// </summary>
    public bool SsoEnabled =>
        Uri.TryCreate(BaseUrl, UriKind.Absolute, out _)
            && Uri.TryCreate(CallbackUrl, UriKind.Absolute, out _)
            && !String.IsNullOrWhiteSpace(ClientId)
            && !String.IsNullOrWhiteSpace(EffectiveClientSecret);

    /// <summary>
    /// Whether the landing may provision users and roles into this application.
    /// Separate from <see cref="SsoEnabled"/>: an application can be
    /// SSO-only, provisioning-only, both, or neither.
    /// </summary>
    public bool ProvisioningEnabled => !String.IsNullOrWhiteSpace(ProvisioningKey);

    /// <summary>Whether a rate-limiting policy name was configured - see <see cref="SsoRateLimitPolicy"/>.</summary>
    public bool RateLimitsSignIn => !String.IsNullOrWhiteSpace(SsoRateLimitPolicy);
}
