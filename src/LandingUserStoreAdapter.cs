/*
 * Adapts an application-supplied ILandingUserStore to the landing's provisioning, directory,
 * account-writing, activation, revocation and actor-policy interfaces. Email lookups go through
 * UsersAsync, which narrows the store's candidates to an exact, case-insensitive address match;
 * lookup, creation and the actor check all rely on it. Creation trims and validates input, fills
 * email-derived fields, resolves roles against the store's role list, stores the user with a
 * generated password, then re-reads the row to report what was stored. Role changes pass through
 * the same role check, while activation and deactivation forward to SetActiveAsync. Options decide
 * which fields are derived from the email and who may change accounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelriRex.Integration.Contracts;

namespace TelriRex.Integration.AspNetCore;

/// <summary>
/// The landing's provisioning perspective over the application's own user store. The store says "this email, these
/// extra attributes, these roles"; everything domain-specific it answers stays that side of the seam.
/// </summary>
internal class LandingUserStoreAdapter : ILandingProvisioning, ILandingDirectory, ILandingAccountWriter,
    ILandingAccountActivator, ILandingAccountRevoker, ILandingActorPolicy
{
    /// <summary>
    /// Upper bound on a trimmed id, enforced by Checked both on the id returned from creation and
    /// on every user turned into an account.
    /// </summary>
    private const int MaxExternalIdLength = 200;

    private readonly ILandingUserStore _store;
    private readonly LandingUserStoreOptions _options;

    public LandingUserStoreAdapter(ILandingUserStore store, LandingUserStoreOptions options)
    {
        _store = store;
        _options = options;
    }

    /// <summary>
    /// EnsureAcceptable reads the same store flag to reject more than one role per account.
    /// </summary>
    public bool SupportsMultipleRoles => _store.SupportsMultipleRoles;

    public Task<IReadOnlyList<AppField>> FieldsAsync(CancellationToken cancellationToken = default) =>
        _store.FieldsAsync(cancellationToken);

    public Task<IReadOnlyList<AppRole>> RolesAsync(CancellationToken cancellationToken = default) =>
        _store.RolesAsync(cancellationToken);

    /// <summary>
    /// The field list is fetched only when some field is configured for suggestion, because
    /// otherwise Suggestions would yield nothing anyway.
    /// </summary>
    public async Task<AccountLookup> FindByEmailAsync(string email, CancellationToken cancellationToken = default)
    {
        var users = await UsersAsync(email, cancellationToken);
        var fields = _options.SuggestedFields.Count == 0
            ? Array.Empty<AppField>() : await _store.FieldsAsync(cancellationToken);

        // Account runs Checked on each user id, so a single matching user with an empty or
        // over-long id makes the whole lookup throw.
        return new AccountLookup(users.Select(Account).ToList(), Suggestions(fields, email.Trim()));
    }

    public async Task<ExternalAccount> CreateAsync(CreateAccountRequest request, CancellationToken cancellationToken = default)
    {
        // A null or whitespace-only email is rejected before any store call is made.
        var email = (request.Email ?? string.Empty).Trim();
        if (email.Length == 0) throw LandingProvisioningException.Invalid("An email address is required.");

        // Every rule the administrator must meet is enforced here too.
        var fields = await _store.FieldsAsync(cancellationToken);
        // Supplied attributes win and suggestions only fill missing keys, so validation below sees
        // the derived values too.
        var attributes = Completed(fields, request.Attributes, email);

        var problems = LandingFieldRules.Validate(fields, attributes);
        if (problems.Count > 0) throw LandingProvisioningException.Invalid(string.Join(" ", problems));

        // Throws on unknown ids, an empty selection, or several roles when the store allows one;
        // field problems are reported before role problems.
        var roleIds = await KnownRolesAsync(request.RoleIds, cancellationToken);

        var firstName = (request.FirstName ?? string.Empty).Trim();
        var lastName = (request.LastName ?? string.Empty).Trim();
        // The returned id is trimmed and must be 1 to 200 characters, otherwise creation throws
        // even though the store has already accepted the user.
        var id = Checked(await _store.CreateAsync(new LandingNewUser(
            email, firstName, lastName, roleIds, attributes, LandingSecrets.NewPassword(20)), cancellationToken));

        // Re-read the row before answering, so creation reports the very account the store stored rather than echoing
        // the request back.
        var created = (await UsersAsync(email, cancellationToken)).FirstOrDefault(user => SameId(user.Id, id));
        // When the re-read does not find the id, the answer is built from the request and reported
        // active; first name "Ada" with an empty last name gives display name "Ada" after Trim.
        return created is null
            ? new ExternalAccount(id, email, $"{firstName} {lastName}".Trim(), true, roleIds, "active")
            : Account(created);
    }

    /// <summary>
    /// Ids reach the store in the store's own spelling, and an empty list throws "Choose at least
    /// one role.", so this path cannot clear every role.
    /// </summary>
    public async Task SetRolesAsync(string externalUserId, IReadOnlyList<string> roleIds,
        CancellationToken cancellationToken = default) =>
        await _store.SetRolesAsync(externalUserId, await KnownRolesAsync(roleIds, cancellationToken), cancellationToken);

    public Task ActivateAsync(string externalUserId, CancellationToken cancellationToken = default) =>
        _store.SetActiveAsync(externalUserId, true, cancellationToken);

    public Task DeactivateAsync(string externalUserId, CancellationToken cancellationToken = default) =>
        _store.SetActiveAsync(externalUserId, false, cancellationToken);

    /// <summary>
    /// Checked in order: blanket trust wins; otherwise a permission must be configured, the actor
    /// must own an active, non-deleted account here, and one of its roles must carry the
    /// permission.
    /// </summary>
    public async Task<bool> MayChangeAccountsAsync(LandingActor actor, CancellationToken cancellationToken = default)
    {
        if (_options.TrustsAnyPortalAdministrator) return true;

        var permission = _options.ActorPermission; // capture before await
        if (permission is null) return false;

        // Only the first active, non-deleted exact match is used, so roles on any other account
        // sharing that email are ignored.
        var own = (await UsersAsync(actor.Email, cancellationToken)).FirstOrDefault(
            user => user.IsActive && !user.IsDeleted);
        if (own is null) return false;

        var roles = await _store.RolesAsync(cancellationToken);
        // Role ids on the account that the store no longer lists contribute nothing; ids and
        // permissions both compare ignoring case.
        return roles.Where(role => own.RoleIds.Contains(role.Id, StringComparer.OrdinalIgnoreCase))
            .Any(role => role.Permissions.Contains(permission, StringComparer.OrdinalIgnoreCase));
    }

    private async Task<IReadOnlyList<LandingUser>> UsersAsync(string email, CancellationToken cancellationToken)
    {
        // A user whose email is null never matches, since the trimmed null cannot equal the wanted
        // address.
        var wanted = email.Trim();
        var candidates = await _store.FindByEmailAsync(wanted, cancellationToken);

        // A store is free to match loosely ("contains"); the account answers about one exact address.
        return candidates.Where(user => string.Equals(user.Email?.Trim(), wanted, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// Turns the role identifiers into the store's own roles, refusing the ones it does not have and -- when it holds one
    /// role per user -- more than one.
    private async Task<IReadOnlyList<string>> KnownRolesAsync(IReadOnlyList<string>? requested, CancellationToken cancellationToken)
    {
        var known = await _store.RolesAsync(cancellationToken);

        var roleIds = new List<string>();
        var unknown = new List<string>();
        // Blanks are dropped, ids trimmed, and duplicates removed ignoring case: ["Admin", " admin
        // ", ""] becomes ["Admin"].
        foreach (var roleId in (requested ?? Array.Empty<string>()).Where(roleId => !string.IsNullOrWhiteSpace(roleId))
                     .Select(roleId => roleId.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var role = known.FirstOrDefault(candidate => SameId(candidate.Id, roleId));
            // The store's own Id is kept, so a request for "admin" against store role "Admin"
            // yields "Admin"; unknown ids are collected so all are reported together.
            if (role is null) unknown.Add(roleId); else roleIds.Add(role.Id);
        }

        EnsureAcceptable(roleIds, unknown);
        return roleIds;
    }

    /// <summary>
    /// Unknown ids are reported before an empty selection, so ["x"] with no known role fails naming
    /// "x" rather than asking for a role.
    /// </summary>
    private void EnsureAcceptable(List<string> known, List<string> unknown)
    {
        if (unknown.Count > 0)
            throw LandingProvisioningException.Invalid("This application has no role with the id " + string.Join(", ", unknown) + ".");
        if (known.Count == 0)
            throw LandingProvisioningException.Invalid("Choose at least one role.");
        if (!_store.SupportsMultipleRoles && known.Count > 1)
            throw LandingProvisioningException.Invalid("This application allows only one role per account.");
    }

    /// <summary>
    /// What the administrator submitted, with the email suggestion -- the one derived, not chosen, value -- applied for
    /// every field that did not come with one.
    /// </summary>
    private Dictionary<string, string> Completed(IReadOnlyList<AppField> fields, IReadOnlyDictionary<string, string>? supplied, string email)
    {
        // Keys compare ordinally, so "Code" and "code" are separate attributes; blank values are
        // dropped so a blank counts as missing and can receive a suggestion.
        var attributes = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var attribute in (supplied ?? new Dictionary<string, string>(StringComparer.Ordinal)).Where(attribute => !string.IsNullOrWhiteSpace(attribute.Value)))
            attributes[attribute.Key] = attribute.Value.Trim();

        // TryAdd leaves an administrator's own value in place.
        foreach (var (key, value) in Suggestions(fields, email))
            attributes.TryAdd(key, value);

        return attributes;
    }

    private Dictionary<string, string> Suggestions(IReadOnlyList<AppField> fields, string email)
    {
        var suggestions = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only fields both listed by the store and named in SuggestedFields are considered, and a
        // null suggestion leaves the field out.
        foreach (var field in fields.Where(field => _options.SuggestedFields.Contains(field.Key, StringComparer.Ordinal)))
        {
            var value = LandingFieldRules.Suggest(field, email);
            if (value is not null) suggestions[field.Key] = value;
        }
        return suggestions;
    }

    /// <summary>
    /// The account's active flag is false for a deleted user even when the store still marks it
    /// active.
    /// </summary>
    private static ExternalAccount Account(LandingUser user) => new(
        Checked(user.Id), user.Email, user.DisplayName,
        user.IsActive && !user.IsDeleted, user.RoleIds, StatusOf(user));

    private static string StatusOf(LandingUser user)
    {
        // Deleted takes precedence, so a user that is both deleted and inactive reports "deleted".
        if (user.IsDeleted) return "deleted";
        if (!user.IsActive) return "disabled";
        return "active";
    }

    private static string Checked(string externalUserId)
    {
        var id = (externalUserId ?? string.Empty).Trim();
        if (id.Length == 0 || id.Length > MaxExternalIdLength)
            throw new LandingProvisioningException("The application returned an account without a usable id.");
        return id;
    }

    private static bool SameId(string left, string right) =>
        string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
}
