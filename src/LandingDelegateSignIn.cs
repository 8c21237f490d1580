using System;
using System.Threading;
using System.Threading.Tasks;
using TelriRex.Integration.Contracts;

namespace TelriRex.Integration.AspNetCore;

/// <summary>
/// Adapts a delegate to ILandingSignIn, handing it the services given at construction: those of the
/// scope it is resolved in, which for a redemption is the request's own scope.
/// </summary>
internal sealed class LandingDelegateSignIn<TResponse>(
    IServiceProvider services,
    Func<RedeemedIdentity, IServiceProvider, CancellationToken, Task<TResponse>> signIn) : ILandingSignIn<TResponse>
{
    public Task<TResponse> SignInAsync(RedeemedIdentity identity, CancellationToken cancellationToken = default) =>
        signIn(identity, services, cancellationToken);
}
