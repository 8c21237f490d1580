namespace TelriRex.Integration.AspNetCore;

/// <summary>
/// A user the landing is provisioning into this application: the fields the
/// provisioning directory is handed to create them from.
/// </summary>
public sealed record LandingNewUser(
    string Email,
    string FirstName,
    string LastName,
    IReadOnlyList<string> RoleIds,
    IReadOnlyDictionary<string, string?> Attributes,
    string? Password);
