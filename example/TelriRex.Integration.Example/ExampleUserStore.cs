/*
 * An in-memory account store for the example host that answers the library's provisioning calls
 * and the sign-in step. Roles, fields, email lookup, create, role changes, activation and delete
 * all work on one dictionary keyed by account Guid. That dictionary starts with one active
 * administrator and is locked for every read and write, because Program.cs registers the store as
 * a singleton that concurrent requests share. Account and role ids leave the store as Guid strings
 * and come back through LandingIds, which yields the Guids used as keys. Records are immutable, so
 * every change stores a replacement record.
 */
using TelriRex.Integration.AspNetCore;
using TelriRex.Integration.Contracts;

namespace TelriRex.Integration.Example;

/// <summary>What the example application answers a portal sign-in with.</summary>
public sealed record ExampleTicket(Guid Id, string Email, string DisplayName, IReadOnlyList<string> Roles);

/// <summary>
/// The example application's own accounts, kept in memory, as the portal may provision them and sign them in.
/// </summary>
public sealed class ExampleUserStore : ILandingUserStore, ILandingAccountRemover
{
    /// <summary>
    /// Fixed values, so these ids stay the same from one run to the next, unlike accounts made by
    /// CreateAsync with Guid.NewGuid.
    /// </summary>
    public static readonly Guid AdministratorRoleId = Guid.Parse("6f1e2d3c-4b5a-4968-8776-a5b4c3d2e1f0");
    public static readonly Guid MemberRoleId = Guid.Parse("0a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4d");
    public static readonly Guid SeededAdministratorId = Guid.Parse("11111111-2222-4333-8444-555555555555");

    /// <summary>
    /// Static, so every instance shares it. Ids use Guid.ToString()'s lowercase hyphenated form,
    /// the same form Ids() gives account role ids, so the two compare equal. Administrator grants
    /// accounts.manage, the permission Program.cs passes to AllowActorsWith.
    /// </summary>
    private static readonly IReadOnlyList<AppRole> _roles =
    [
        new(AdministratorRoleId.ToString(), "Administrator", ["accounts.manage"]),
        new(MemberRoleId.ToString(), "Member", []),
    ];

    /// <summary>
    /// Each new store starts with only this account, and nothing survives a restart.
    /// </summary>
    private readonly Dictionary<Guid, Account> _accounts = new()
    {
        [SeededAdministratorId] = new(SeededAdministratorId, "admin@example.test", "Ada Admin", [AdministratorRoleId], true),
    };

    public Task<IReadOnlyList<AppRole>> RolesAsync(CancellationToken cancellationToken = default) => Task.FromResult(_roles);

    /// <summary>
    /// Builds a new list on each call. Login is required, must match the library's
    /// alphanumeric-with-underscore pattern and be 3 to 30 characters long.
    /// </summary>
    public Task<IReadOnlyList<AppField>> FieldsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<AppField>>(
        [
            LandingField.Text("login", "Login").Required().Pattern(LandingLogin.AlphanumericWithUnderscore).Length(3, 30),
            LandingField.Select("department", "Department", [new("sales", "Sales"), new("support", "Support")]),
        ]);

    public Task<IReadOnlyList<LandingUser>> FindByEmailAsync(string email, CancellationToken cancellationToken = default)
    {
        lock (_accounts)
        {
            return Task.FromResult<IReadOnlyList<LandingUser>>(_accounts.Values
                .Where(account => string.Equals(account.Email, email, StringComparison.OrdinalIgnoreCase))
                .Select(account => new LandingUser(
                    account.Id.ToString(), account.Email, account.DisplayName, Ids(account.RoleIds), account.IsActive))
                .ToList());
        }
    }

    public Task<string> CreateAsync(LandingNewUser user, CancellationToken cancellationToken = default)
    {
        // The ids are converted before the lock is taken, so the conversion does not hold up other
        // requests.
        var roleIds = LandingIds.Roles(user.RoleIds);
        lock (_accounts)
        {
            // The duplicate check and the Add share one lock, so two concurrent creates for the
            // same email cannot both pass.
            if (_accounts.Values.Any(account => string.Equals(account.Email, user.Email, StringComparison.OrdinalIgnoreCase)))
            {
                throw LandingProvisioningException.Conflict("This application already has an account for that email.");
            }

            // For example, "Ada" and "" give "Ada " trimmed to "Ada", and two empty names give "".
            // New accounts start active.
            var account = new Account(Guid.NewGuid(), user.Email, $"{user.FirstName} {user.LastName}".Trim(), roleIds, true);
            _accounts.Add(account.Id, account);
            return Task.FromResult(account.Id.ToString());
        }
    }

    public Task SetRolesAsync(string userId, IReadOnlyList<string> roleIds, CancellationToken cancellationToken = default)
    {
        var ids = LandingIds.Roles(roleIds);
        // The new list replaces the old one entirely; it is not merged with it.
        return Change(userId, account => account with { RoleIds = ids });
    }

    public Task SetActiveAsync(string userId, bool isActive, CancellationToken cancellationToken = default) =>
        Change(userId, account => account with { IsActive = isActive });

    public Task DeleteAsync(string externalUserId, CancellationToken cancellationToken = default)
    {
        var id = LandingIds.User(externalUserId);
        lock (_accounts)
        {
            // Remove returns false for an id the store lacks, which becomes the provisioning
            // not-found error.
            return _accounts.Remove(id) ? Task.CompletedTask : throw NotFound();
        }
    }

    /// <summary>The sign-in step: the account the portal's identity names, if it is here and active.</summary>
    public Task<ExampleTicket> SignInAsync(RedeemedIdentity identity, CancellationToken cancellationToken = default)
    {
        lock (_accounts)
        {
            // A non-Guid id, an unknown id and a deactivated account all raise the same exception,
            // so the caller cannot tell them apart.
            if (!Guid.TryParse(identity.AppUserId, out var id) || !_accounts.TryGetValue(id, out var account) || !account.IsActive)
            {
                throw new LandingSignInException();
            }

            return Task.FromResult(new ExampleTicket(account.Id, account.Email, account.DisplayName, Ids(account.RoleIds)));
        }
    }

    private Task Change(string userId, Func<Account, Account> change)
    {
        var id = LandingIds.User(userId);
        lock (_accounts)
        {
            // NotFound is thrown before the indexer assignment runs, so a missing id never adds an
            // entry. Writing back is what makes the change take effect, since `with` returns a
            // copy.
            _accounts[id] = change(_accounts.TryGetValue(id, out var account) ? account : throw NotFound());
            return Task.CompletedTask;
        }
    }

    private static LandingProvisioningException NotFound() =>
        LandingProvisioningException.NotFound("This application has no such account.");

    private static IReadOnlyList<string> Ids(IReadOnlyList<Guid> ids) => ids.Select(id => id.ToString()).ToList();

    private sealed record Account(Guid Id, string Email, string DisplayName, IReadOnlyList<Guid> RoleIds, bool IsActive);
}
