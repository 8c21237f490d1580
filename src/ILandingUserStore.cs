using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelriRex.Integration.Contracts;

namespace TelriRex.Integration.AspNetCore;

/// <summary>
/// A host's user store as the portal sees it: roles, lookup by email, creation, role assignment and activation.
/// </summary>
public interface ILandingUserStore
{
    /// <summary>Lists this host's roles.</summary>
    Task<IReadOnlyList<AppRole>> RolesAsync(CancellationToken cancellationToken = default);

    /// <summary>Finds the host's users for an email.</summary>
    Task<IReadOnlyList<LandingUser>> FindByEmailAsync(string email, CancellationToken cancellationToken = default);

    /// <summary>Creates a user and returns its id.</summary>
    Task<string> CreateAsync(LandingNewUser user, CancellationToken cancellationToken = default);

    /// <summary>Replaces the user's roles.</summary>
    Task SetRolesAsync(string userId, IReadOnlyList<string> roleIds, CancellationToken cancellationToken = default);

    /// <summary>Switches the user on or off.</summary>
    Task SetActiveAsync(string userId, bool isActive, CancellationToken cancellationToken = default);

    /// <summary>Whether a user may hold more than one role here.</summary>
    bool SupportsMultipleRoles => true;

    /// <summary>Names this host's facts about its users. Empty by default.</summary>
    Task<IReadOnlyList<AppField>> FieldsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<AppField>>([]);
}
