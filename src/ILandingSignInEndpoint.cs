/*
 * Registers a sign-in route on an endpoint builder using the integration options.
 */
using Microsoft.AspNetCore.Routing;

namespace TelriRex.Integration.AspNetCore;

internal interface ILandingSignInEndpoint
{
    void Map(IEndpointRouteBuilder endpoints, LandingIntegrationOptions options);
}
