using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;
using TelriRex.Integration.Contracts;

namespace TelriRex.Integration.AspNetCore;

/// <summary>
/// Single-use, short-lived sign-in codes. Only a hash of a code is stored — the code itself lives
/// solely in the browser's URL — and a code is removed the moment it is redeemed.
/// </summary>
internal sealed class LandingSignInCodes
{
    /// <summary>
    /// This is an absolute expiry: a code is valid for at most 60 seconds after issue, however
    /// often it is looked up.
    /// </summary>
    private static readonly TimeSpan _lifetime = TimeSpan.FromSeconds(60);
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    private readonly IDistributedCache _cache;

    // The cache cannot read and remove in one step, so redemptions in this process take their
    // turn: a second redemption of the same code reads only after the first has removed it.
    private readonly SemaphoreSlim _taking = new(1, 1);

    private const string KeyPrefix = "telrirex:sign-in:";

    public LandingSignInCodes(IDistributedCache cache)
    {
        _cache = cache;
    }

    public async Task<string> IssueAsync(RedeemedIdentity identity, CancellationToken cancellationToken = default)
    {
        var bytes = RandomNumberGenerator.GetBytes(CodeBytes);
        // This is the URL-safe Base64 form. 32 bytes give 44 characters with one '=', so a code is
        // 43 characters after trimming.
        var code = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        // Only the hashed key is stored. The plain code is returned to the caller and is never
        // written to the cache.
        await _cache.SetStringAsync(
            Key(code),
            JsonSerializer.Serialize(identity, _json),
            new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = _lifetime },
            cancellationToken);

        return code;
    }

    /// <summary>Redeems a code exactly once, returning null when it is unknown or already used.</summary>
    public async Task<RedeemedIdentity?> TakeAsync(string code, CancellationToken cancellationToken = default)
    {
        var key = Key(code);
        await _taking.WaitAsync(cancellationToken);
        try
        {
            var stored = await _cache.GetStringAsync(key, cancellationToken);
            if (stored is null)
            {
                return null;
            }

            // The entry is removed before it is deserialized, so a stored value that cannot be parsed
            // is still used up.
            await _cache.RemoveAsync(key, cancellationToken);
            return JsonSerializer.Deserialize<RedeemedIdentity>(stored, _json);
        }
        finally
        {
            _taking.Release();
        }
    }

    // Hashed, so the cache key leaks nothing if the cache contents are ever exposed.
    private static string Key(string code) =>
        KeyPrefix + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code)));


    private const int CodeBytes = 32;
}
