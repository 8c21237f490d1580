using System.Text.RegularExpressions;
using TelriRex.Integration.Contracts;

namespace TelriRex.Integration.AspNetCore;

// ---------------------------------------------------------------------------
// Server-side enforcement of the shape an application declares for a field:
// required, length bounds, pattern and, for a select, its options. Every value
// is checked here before a user is created, whoever sent it.
// ---------------------------------------------------------------------------

internal static class LandingFieldRules
{
    private const int DefaultMinimumLength = 3;
    private const int DefaultMaximumLength = 50;

    // How long a declared expression may take to decide whether a value matches it.
    // A field's pattern is an application's schema, checked against whatever its
    // users send, so a pathological one must not stall the request; a value that
    // does not decide in time does not match.
    private static readonly TimeSpan _patternTimeout = TimeSpan.FromMilliseconds(100);

    // The login suggested for a new user from their email, within the field's own
    // length bounds (3 to 50 characters where the field declares none). Only a
    // text field gets a suggestion, and only when the suggestion passes every
    // check the field declares; otherwise null.
    public static string? Suggest(AppField field, string email)
    {
        if (!string.Equals(field.Type, "text", StringComparison.Ordinal))
        {
            return null;
        }

        // A declared minimum of zero or less is raised to 1, because the login suggestion rejects
        // a minimum below 1.
        var minimum = Math.Max(1, field.MinLength ?? DefaultMinimumLength);
        // The maximum is never below the minimum. For example, MinLength 60 with no MaxLength
        // gives bounds of 60 to 60 rather than 60 to 50, which the suggestion would reject.
        var maximum = Math.Max(minimum, field.MaxLength ?? DefaultMaximumLength);

        var probe = LandingLogin.Suggest(email, minLength: minimum, maxLength: maximum);
        // The suggestion is checked against the same rules a submitted value faces, so a suggested
        // login whose pattern fails is never offered.
        return Problems(field, probe).Any() ? null : probe;
    }

    /// <summary>
    /// Returns every problem found, not only the first. An empty list means the values may be used
    /// to create the user.
    /// </summary>
    public static IReadOnlyList<string> Validate(IReadOnlyList<AppField> fields, IReadOnlyDictionary<string, string?> values)
    {
        // A key the application never declared is reported even when its value is empty, and key
        // names are compared case-sensitively.
        var problems = values.Keys
            .Where(key => !fields.Any(field => string.Equals(field.Key, key, StringComparison.Ordinal)))
            .Select(key => $"'{key}' is not a field this application asks for.")
            .ToList();

        foreach (var field in fields)
        {
            // A declared field that is missing from the values is treated like an empty value, so
            // only Required decides whether it fails.
            values.TryGetValue(field.Key, out var raw);
            problems.AddRange(Problems(field, raw));
        }

        return problems;
    }

    private static IEnumerable<string> Problems(AppField field, string? raw)
    {
        // The value is trimmed before every check, so the length bounds and the pattern apply to
        // the trimmed text and a whitespace-only value counts as empty.
        var value = (raw ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            if (field.Required)
            {
                yield return $"{field.Label} is required by this application.";
            }

            // An empty optional value passes without any further checks, so its length and pattern
            // are never tested.
            yield break;
        }

        // Length is measured in UTF-16 code units, not in user-visible characters.
        if (field.MinLength is { } minimum && value.Length < minimum)
        {
            yield return $"{field.Label} must be at least {minimum} characters long.";
        }

        if (field.MaxLength is { } maximum && value.Length > maximum)
        {
            yield return $"{field.Label} must be at most {maximum} characters long.";
        }

        // The declared pattern arrives with the application's schema, so an
        // expression .NET refuses is not held against the value.
        var pattern = field.Pattern;
        if (pattern is { Length: > 0 } && !Matches(pattern, value))
        {
            yield return $"{field.Label} does not match the format this application accepts.";
        }

        // The options are checked only for a select that declares at least one option; a select
        // with no options accepts any value.
        if (string.Equals(field.Type, "select", StringComparison.Ordinal)
            && field.Options is { Count: > 0 } options
            && !options.Any(option => string.Equals(option.Value, value, StringComparison.Ordinal)))
        {
            yield return $"{field.Label} is not one of the values this application offers.";
        }
    }

    // Whether the value matches the expression, within the timeout above. A
    // malformed expression counts as a match; a match that times out does not.
    private static bool Matches(string pattern, string value)
    {
        try
        {
            return Regex.IsMatch(
                value,
                pattern,
                RegexOptions.CultureInvariant,
                _patternTimeout);
        }
        catch (ArgumentException)
        {
            return true;
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }
}
