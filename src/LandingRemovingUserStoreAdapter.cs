using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRex.Integration.Contracts;

namespace TelriRex.Integration.AspNetCore;

/// <summary>
/// A user store whose account can also be deleted locally. Deletion is forwarded to the given
/// <see cref="ILandingAccountRemover"/>.
/// </summary>
internal sealed class LandingRemovingUserStoreAdapter : LandingUserStoreAdapter, ILandingAccountRemover
{
    private readonly ILandingAccountRemover _remover;

    public LandingRemovingUserStoreAdapter(
        ILandingUserStore store,
        ILandingAccountRemover remover,
        LandingUserStoreOptions options) : base(store, options)
    {
        // Deletion goes only to the remover. The base store is never asked to delete.
        _remover = remover;
    }

    /// <summary>
    /// The cancellation token is passed through unchanged, and any failure from the remover reaches
    /// the caller as is.
    /// </summary>
    public Task DeleteAsync(string externalUserId, CancellationToken cancellationToken = default) =>
        _remover.DeleteAsync(externalUserId, cancellationToken);
}
