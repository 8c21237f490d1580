namespace TelriRex.Integration.AspNetCore;

/// <summary>The answer to <c>/ping</c>.</summary>
public sealed record LandingPing(string ContractVersion, string PackageVersion, bool SignInRegistered, bool ProvisioningEnabled);
