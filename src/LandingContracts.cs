namespace TelriRex.Integration.Contracts;

// ---------------------------------------------------------------------------
// The contract the portal and this library speak: the shapes of the
// provisioning answers and requests, and of a redeemed sign-in.
// ---------------------------------------------------------------------------

/// <summary>A role of the application, with the permissions it grants.</summary>
public sealed record AppRole(string Id, string Name, IReadOnlyList<string> Permissions);

/// <summary>One value a select field offers.</summary>
public sealed record AppFieldOption(string Value, string Label);

/// <summary>A profile fact the application asks for, with the rules a value must meet.</summary>
public sealed record AppField(
    string Key,
    string Label,
    string Type,
    bool Required,
    string? Pattern,
    int? MinLength,
    int? MaxLength,
    IReadOnlyList<AppFieldOption>? Options);

/// <summary>Which account operations the portal may use here.</summary>
public sealed record AppCapabilities(
    bool CanLookUp,
    bool CanCreate,
    bool CanDeactivate,
    bool SupportsMultipleRoles,
    bool SupportsPermissions,
    bool CanActivate,
    bool CanDelete);

/// <summary>The answer to <c>/describe</c>.</summary>
public sealed record AppDescription(AppCapabilities Capabilities, IReadOnlyList<AppRole> Roles, IReadOnlyList<AppField> Fields);

/// <summary>An application account as the portal sees it.</summary>
public sealed record ExternalAccount(
    string ExternalUserId,
    string Email,
    string? DisplayName,
    bool IsActive,
    IReadOnlyList<string> RoleIds,
    string Status);

/// <summary>The accounts found for an email, and the field values suggested from it.</summary>
public sealed record AccountLookup(IReadOnlyList<ExternalAccount> Accounts, IReadOnlyDictionary<string, string> Suggestions);

/// <summary>The portal's request to create an account.</summary>
public sealed record CreateAccountRequest(
    string? Email,
    string? FirstName,
    string? LastName,
    IReadOnlyList<string>? RoleIds,
    IReadOnlyDictionary<string, string>? Attributes);

/// <summary>The portal's request to replace an account's roles.</summary>
public sealed record SetAccountRolesRequest(IReadOnlyList<string> RoleIds);

/// <summary>A person the portal signed in, as a one-time code redeems them.</summary>
public sealed record RedeemedIdentity(
    string ClientId,
    Guid PortalUserId,
    string AppUserId,
    string Email,
    string GivenName,
    string FamilyName);

/// <summary>The application front end's request to redeem a one-time sign-in code.</summary>
public sealed record RedeemLaunchCodeRequest(string? Code);
