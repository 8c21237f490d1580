using System.Collections.ObjectModel;

namespace TelriRex.Integration.AspNetCore;

// ---------------------------------------------------------------------------
// Conversions between the strings the contract speaks in and the Guid ids the
// account store speaks in. A value that is not a Guid is refused as an invalid
// request: it is not a user or a role this directory holds.
// ---------------------------------------------------------------------------

public static class LandingIds
{
    /// <summary>
    /// Throws LandingProvisioningException.Invalid for null, empty or non-Guid input instead of
    /// returning a default id.
    /// </summary>
    public static Guid User(string externalUserId)
    {
        if (!Guid.TryParse(externalUserId, out var id))
        {
            throw LandingProvisioningException.Invalid($"'{externalUserId}' is not a user id this application recognises.");
        }

        return id;
    }

    public static Guid Role(string roleId)
    {
        if (!Guid.TryParse(roleId, out var id))
        {
            throw LandingProvisioningException.Invalid($"'{roleId}' is not a role id this application recognises.");
        }

        return id;
    }

    /// <summary>
    /// A single invalid id fails the whole list, so no partial set of roles is ever returned.
    /// </summary>
    public static IReadOnlyList<Guid> Roles(IEnumerable<string> roleIds)
    {
        ArgumentNullException.ThrowIfNull(roleIds);

        return new ReadOnlyCollection<Guid>(roleIds.Select(Role).ToList());
    }
}
