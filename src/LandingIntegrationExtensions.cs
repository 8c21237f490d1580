using System.Diagnostics.CodeAnalysis;
using TelriRex.Integration.Contracts;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace TelriRex.Integration.AspNetCore;

// ---------------------------------------------------------------------------
// Registration: one call in Program.cs reads the "Landing" section of the
// configuration and returns a builder, whose own calls register what the
// application brings to the integration.
// ---------------------------------------------------------------------------

/// <summary>
/// Registration for the landing integration. One call in Program.cs:
/// <code>
/// builder.Services.AddTelriRex(builder.Configuration)
///                 .WithProvisioning&lt;MyApplicationDirectory&gt;()
///                 .WithSignIn&lt;MyApplicationSignIn, MySessionTicket&gt;();
/// </code>
/// Several modules can share the section and each appends its own registrations;
/// repeating the call returns a builder over the first registration.
/// </summary>
public static class LandingIntegrationExtensions
{
    /// <summary>
    /// Binds the "Landing" section, registers what the landing integration
    /// depends on, and returns the builder for the application's own calls.
    /// </summary>
    public static LandingIntegrationBuilder AddTelriRex(this IServiceCollection services, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        // A repeated call ignores the configuration passed to it. Its sections are not bound again
        // and its defaults are not registered twice.
        if (Existing(services) is { } existing)
        {
            // Another module already ran this: its options are the ones every
            // endpoint answers from, and its builder accumulates on top of them.
            return new LandingIntegrationBuilder(services, existing);
        }

        var section = configuration.GetSection(LandingIntegrationOptions.SectionName);
        services.Configure<LandingIntegrationOptions>(section);

        // One-time sign-in codes are kept in the distributed cache. An in-memory cache only works
        // while one instance issues and redeems the codes, and it does not replace a distributed
        // cache the application has already registered.
        services.AddDistributedMemoryCache();
        services.TryAddSingleton<LandingSignInCodes>();
        services.TryAddScoped<LandingRequestContext>();

        // The registration keeps its own bound copy of the options; an empty
        // section yields the defaults.
        var options = section.Get<LandingIntegrationOptions>()
            ?? new LandingIntegrationOptions();

        var registration = new LandingIntegrationRegistration(options);
        services.AddSingleton(registration);

        return new LandingIntegrationBuilder(services, registration);
    }

    private static LandingIntegrationRegistration? Existing(IServiceCollection services)
    {
        // Only an instance registration is recognised, which is how the registration is always
        // added above.
        return services.FirstOrDefault(descriptor => descriptor.ServiceType == typeof(LandingIntegrationRegistration))
            ?.ImplementationInstance as LandingIntegrationRegistration;
    }
}
