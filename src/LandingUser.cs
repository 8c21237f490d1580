namespace TelriRex.Integration.AspNetCore;

/// <summary>
/// A portal user as this application knows it.
/// </summary>
public sealed record LandingUser(string Id, string Email, string? DisplayName, IReadOnlyList<string> RoleIds, bool IsActive = true, bool IsDeleted = false);
