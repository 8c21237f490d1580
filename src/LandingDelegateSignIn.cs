using System;
using System.Threading;
using System.Threading.Tasks;
using TelriRex.Integration.Contracts;

namespace TelriRex.Integration.AspNetCore;

/// <summary>
/// Adapts a delegate to ILandingSignIn, handing it the root services given at construction rather
/// than a per-request scope.
/// </summary>
internal sealed class LandingDelegateSignIn<TResponse>(
    IServiceProvider services,
    Func<RedeemedIdentity, IServiceProvider, CancellationToken, Task<TResponse>> signIn) : ILandingSignIn<TResponse>
{
    public Task<TResponse> SignInAsync(RedeemedIdentity identity, CancellationToken cancellationToken = default) =>
        signIn(identity, services, cancellationToken);
}
