using System.Threading;
using System.Threading.Tasks;
using TelriRex.Integration.Contracts;

namespace TelriRex.Integration.AspNetCore;

/// Optional adapter for applications that already use a verifier type.
public interface ILandingSignIn<TResponse>
{
    /// <summary>
    /// Turns an identity the portal has already redeemed into the application's own sign-in
    /// response.
    /// </summary>
    Task<TResponse> SignInAsync(RedeemedIdentity identity, CancellationToken cancellationToken = default);
}
