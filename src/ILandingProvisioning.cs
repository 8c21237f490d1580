namespace TelriRex.Integration.AspNetCore;

/// <summary>The provisioning name of <see cref="ILandingDirectory"/>.</summary>
public interface ILandingProvisioning : ILandingDirectory
{
}
