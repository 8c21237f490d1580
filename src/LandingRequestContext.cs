using TelriRex.Integration.Contracts;

namespace TelriRex.Integration.AspNetCore;

/// <summary>
/// The portal-vouched request context. <see cref="Actor"/> is nothing when no portal actor
/// context was vouched.
/// </summary>
public sealed class LandingRequestContext
{
    /// <summary>The portal actor who triggered the request; nothing when no portal actor context was vouched.</summary>
    public LandingActor? Actor { get; internal set; }
}
