using System;
using System.Collections.Generic;

namespace TelriRex.Integration.AspNetCore;

/// <summary>
/// How the landing reads the application's users -- see <c>WithUserStore</c>.
/// </summary>
/// <remarks>
/// The portal has no notion of a role, a permission or an extra attribute: it only knows that an account exists, that
/// someone entered the portal, and that an application may allow that person to change other accounts. Deciding which
/// roles exist, which ones an administrator may grant, and who counts as an administrator all belongs to the application.
/// </remarks>
public sealed class LandingUserStoreOptions
{
    /// Who may change accounts from the portal. <see cref="LandingUserStoreOptions.AllowActorsWith"/> or
    /// <see cref="LandingUserStoreOptions.AllowAnyPortalAdministrator"/>.
    public string? ActorPermission { get; private set; }
    /// <summary>
    /// Exactly one of this and ActorPermission must be set; EnsureActorRuleChosen rejects neither
    /// and both.
    /// </summary>
    public bool TrustsAnyPortalAdministrator { get; private set; }

    /// <summary>
    /// Field keys are matched ordinally, so suggestion keys must use the same case as the store's
    /// field keys.
    /// </summary>
    private readonly HashSet<string> _suggestedFields = new(StringComparer.Ordinal);

    /// The fields that need no input from the administrator, because the email is enough to derive them -- such as "the
    /// part of the address before the @".
    public IReadOnlyCollection<string> SuggestedFields => _suggestedFields;

    /// Only the accounts that may change other accounts pass this check, and within an application that means holding this
    /// permission through one of their roles.
    public LandingUserStoreOptions AllowActorsWith(string permission)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(permission);
        // The permission is stored trimmed and compared ignoring case when actors are checked.
        ActorPermission = permission.Trim();
        return this;
    }

    /// Every portal administrator may change accounts; nothing inside the application decides otherwise.
    public LandingUserStoreOptions AllowAnyPortalAdministrator()
    {
        TrustsAnyPortalAdministrator = true;
        return this;
    }

    /// Derives the field from the email when the administrator leaves it out.
    public LandingUserStoreOptions SuggestFromEmail(string fieldKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldKey);
        // Adding the same key twice has no further effect.
        _suggestedFields.Add(fieldKey);
        return this;
    }

    /// <summary>
    /// Throws when no actor rule, or both rules, were configured; neither combination is allowed.
    /// </summary>
    internal void EnsureActorRuleChosen()
    {
        var declaredOne = ActorPermission is not null || TrustsAnyPortalAdministrator;
        if (!declaredOne)
            throw new InvalidOperationException(
                "WithUserStore needs to know who may change accounts through the portal: call AllowActorsWith(permission) " +
                "so only portal administrators whose own account here holds that permission may, or " +
                "AllowAnyPortalAdministrator() to let every one of them.");

        // With both set the adapter would grant everyone, because the any-administrator flag is
        // checked first, so the combination is refused.
        if (ActorPermission is not null && TrustsAnyPortalAdministrator)
            throw new InvalidOperationException(
                "WithUserStore was given both AllowActorsWith and AllowAnyPortalAdministrator; choose one.");
    }
}
