using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelriRex.Integration.Contracts;

namespace TelriRex.Integration.AspNetCore;

/// <summary>
/// Answers the portal's two questions about this application.
/// </summary>
public interface ILandingDirectory
{
    /// <summary>Lists this host's roles, with their permissions where the host keeps them.</summary>
    Task<IReadOnlyList<AppRole>> RolesAsync(CancellationToken cancellationToken = default);

    /// <summary>Finds the host's account for an email.</summary>
    /// <param name="cancellationToken">Propagates when the portal stops waiting.</param>
    Task<AccountLookup> FindByEmailAsync(string email, CancellationToken cancellationToken = default);

    /// <summary>Whether an account may hold more than one role here.</summary>
    bool SupportsMultipleRoles => true;

    /// <summary>Names this host's facts about its profiles. Empty by default.</summary>
    Task<IReadOnlyList<AppField>> FieldsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<AppField>>([]);
}
