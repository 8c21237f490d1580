using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelriRex.Integration.Contracts;

namespace TelriRex.Integration.AspNetCore;

/// <summary>
/// Implemented by the user-store adapter by setting the account's active flag back to true.
/// </summary>
public interface ILandingAccountActivator
{
    /// Turns a disabled application account back into one its owner may actually use.
    Task ActivateAsync(string externalUserId, CancellationToken cancellationToken = default);
}

/// Optional support for deleting an application account directly from the landing portal.
///
/// Some applications do not support deleting accounts at all -- they only deactivate them -- so
/// this is a separate capability rather than part of <see cref="ILandingAccountRevoker"/>.
public interface ILandingAccountRemover
{
    /// Permanently removes the account for the requested application. Must NOT be
    /// called merely because the account no longer has roles -- that is revocation,
    /// so keep "removed" and "hard-deleted" as separate requests in the application.
    Task DeleteAsync(string externalUserId, CancellationToken cancellationToken = default);
}

/// <summary>
/// The user-store adapter implements this by clearing the active flag, leaving the account and its
/// roles in place.
/// </summary>
public interface ILandingAccountRevoker
{
    /// Removes the requested application's authorization for the external account.
    Task DeactivateAsync(string externalUserId, CancellationToken cancellationToken = default);
}

public interface ILandingAccountWriter
{
    /// Creates the account in the application.
    Task<ExternalAccount> CreateAsync(CreateAccountRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces the account's roles; implementations validate the ids the same way as on creation.
    /// </summary>
    Task SetRolesAsync(string externalUserId, IReadOnlyList<string> roleIds,
        CancellationToken cancellationToken = default);
}

/// Distinguishes people allowed to administer accounts from ordinary authenticated users.
/// The portal cannot infer this safely from the absence or presence of a role.
public interface ILandingActorPolicy
{
    /// <summary>
    /// False means the actor may not change accounts through the portal at all.
    /// </summary>
    Task<bool> MayChangeAccountsAsync(LandingActor actor, CancellationToken cancellationToken = default);
}
