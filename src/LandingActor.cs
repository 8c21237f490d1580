using System;

namespace TelriRex.Integration.AspNetCore;

/// <summary>The portal administrator who asked for an account change.</summary>
public sealed record LandingActor(Guid UserId, string Email);
