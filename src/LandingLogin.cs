using System.Globalization;
using System.Text;

namespace TelriRex.Integration.AspNetCore;

// ---------------------------------------------------------------------------
// The login this system suggests for a newly provisioned user, derived from
// their email address, and the character patterns an application may declare
// for the logins it accepts.
// ---------------------------------------------------------------------------

/// <summary>
/// Suggests logins for provisioned users and names the common login patterns.
/// </summary>
public static class LandingLogin
{
    /// <summary>
    /// Letters and digits only.
    /// </summary>
    public const string Alphanumeric = "^[a-zA-Z0-9]+$";

    /// <summary>
    /// Letters, digits and the underscore.
    /// </summary>
    public const string AlphanumericWithUnderscore = "^[a-zA-Z0-9_]+$";

    /// <summary>
    /// A login derived from an email address: the characters of the part before
    /// the first '@' that <paramref name="allowed"/> accepts (ASCII letters and
    /// digits by default), lowercased, prefixed with <paramref name="padding"/>
    /// when that leaves fewer than <paramref name="minLength"/> characters, and
    /// cut to <paramref name="maxLength"/>.
    /// </summary>
    public static string Suggest(string email, Func<char, bool>? allowed = null, int minLength = 3, int maxLength = 50, string padding = "user")
    {
        // ThrowIfNullOrWhiteSpace rejects a blank email before anything is derived from it.
        ArgumentException.ThrowIfNullOrWhiteSpace(email);
        ArgumentOutOfRangeException.ThrowIfLessThan(minLength, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxLength, minLength);

        var accepted = allowed ?? char.IsAsciiLetterOrDigit;

        // Only the text before the first '@' is used. An email with no '@' is used whole.
        var mailbox = email.Split('@', 2)[0];

        var kept = new StringBuilder(mailbox.Length);
        foreach (var character in mailbox.Where(accepted))
        {
            kept.Append(character);
        }

        // Lowercased with the invariant culture, so the result does not depend
        // on the culture of the machine it runs on.
        var suggestion = kept.ToString().ToLower(CultureInfo.InvariantCulture);
        if (suggestion.Length < minLength)
        {
            // Padding is added only once and is not checked against the filter. For example,
            // "a.b@x" with a minimum of 3 gives "userab".
            suggestion = string.Concat(padding, suggestion);
        }

        // The result is cut after padding, so it can end up shorter than the minimum only when the
        // padding itself is too short.
        return suggestion.Length <= maxLength
            ? suggestion
            : suggestion[..maxLength];
    }
}
