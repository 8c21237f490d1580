using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelriRex.Integration.Contracts;

namespace TelriRex.Integration.AspNetCore;

/// <summary>The host's answer to "who am I, who may use me, and which profile facts do you hold".</summary>
internal static class LandingCapabilities
{
    /// <summary>Lists the host's roles and fields and reports which account operations the portal may use.</summary>
    public static async Task<AppDescription> DescribeAsync(ILandingDirectory directory, CancellationToken cancellationToken)
    {
        var roles = await directory.RolesAsync(cancellationToken);
        var fields = await directory.FieldsAsync(cancellationToken);

        // Each flag follows from which optional interfaces the directory implements, so a host
        // advertises create, deactivate, activate and delete just by implementing the matching
        // interface; the endpoints refuse the same operations with NotSupported when the cast
        // fails.
        var capabilities = new AppCapabilities(
            true,
            directory is ILandingAccountWriter,
            directory is ILandingAccountRevoker,
            directory.SupportsMultipleRoles,
            roles.Any(role => role.Permissions.Count > 0),
            directory is ILandingAccountActivator,
            directory is ILandingAccountRemover);

        return new AppDescription(capabilities, roles, fields);
    }
}
