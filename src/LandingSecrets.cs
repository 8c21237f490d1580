using System.Security.Cryptography;

namespace TelriRex.Integration.AspNetCore;

/// <summary>
/// Generation of throwaway passwords. Used for local accounts the portal retains the password for,
/// and for the recovery password an independent user is locked out with.
/// </summary>
public static class LandingSecrets
{
    /// <summary>The minimum length of a generated password.</summary>
    public const int MinimumPasswordLength = 12;

    /// <summary>
    /// The alphabets leave out look-alike characters (I, O, l, o, 0, 1). All therefore has 24 + 24
    /// + 8 + 12 = 68 characters.
    /// </summary>
    private const string Uppercase = "ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const string Lowercase = "abcdefghijkmnpqrstuvwxyz";
    private const string Digits = "23456789";
    private const string Symbols = "!@#$%^&*-_=+";
    private const string All = Uppercase + Lowercase + Digits + Symbols;

    /// <summary>Generates a cryptographically random password containing every required character class.</summary>
    public static string NewPassword(int length = 20)
    {
        // The length must be at least 12, because the first four slots are reserved for one
        // character of each class.
        ArgumentOutOfRangeException.ThrowIfLessThan(length, MinimumPasswordLength);

        var characters = new char[length];
        characters[0] = Pick(Uppercase);
        characters[1] = Pick(Lowercase);
        characters[2] = Pick(Digits);
        characters[3] = Pick(Symbols);
        // The remaining slots draw from the combined alphabet. For the default 20, that is 16
        // characters from 68.
        for (var index = 4; index < length; index++)
        {
            characters[index] = Pick(All);
        }

        // Without the shuffle, the first four positions would always be uppercase, lowercase,
        // digit and symbol, in that order.
        Shuffle(characters);
        return new string(characters);
    }

    private static char Pick(string alphabet) =>
        alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];

    private static void Shuffle(char[] characters)
    {
        for (var index = characters.Length - 1; index > 0; index--)
        {
            // The upper bound is exclusive, so index + 1 lets an element stay in place. This keeps
            // every permutation equally likely.
            var other = RandomNumberGenerator.GetInt32(index + 1);
            (characters[index], characters[other]) = (characters[other], characters[index]);
        }
    }
}
