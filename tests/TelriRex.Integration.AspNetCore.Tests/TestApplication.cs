/*
 * Test doubles and an in-memory host for driving the TelriRex landing endpoints over HTTP.
 * Portal.StartAsync builds a WebApplication on the test server, lets the test add services before
 * the library registers its own, then maps the endpoints and starts the app. Its client sends the
 * portal key on every request, and SendAsync adds fresh actor headers per request. TestStore and
 * RemovingStore keep users in one mutable list shared across calls, so a test can inspect Users
 * and Created after a request. SlowReadCache delays reads so that two concurrent redemptions
 * overlap.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using TelriRex.Integration.Contracts;

namespace TelriRex.Integration.AspNetCore.Tests;

/// <summary>The application's own user store, kept in memory. Its look-up matches loosely, as a store may.</summary>
public class TestStore : ILandingUserStore
{
    public static readonly AppRole Manager = new("role-manager", "Manager", ["accounts.manage"]);
    public static readonly AppRole Viewer = new("role-viewer", "Viewer", []);

    /// <summary>
    /// The seeded admin holds the Manager role, which carries "accounts.manage"; the viewer holds
    /// Viewer, which carries no permissions.
    /// </summary>
    public List<LandingUser> Users { get; } =
    [
        new("u-admin", "admin@app.test", "Ada Admin", [Manager.Id]),
        new("u-viewer", "viewer@app.test", "Vic Viewer", [Viewer.Id]),
    ];

    public LandingNewUser? Created { get; private set; }

    public bool SupportsMultipleRoles { get; init; } = true;

    public Task<IReadOnlyList<AppRole>> RolesAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<AppRole>>([Manager, Viewer]);

    /// <summary>
    /// A case-insensitive substring match: "APP.TEST" returns both seeded users, and an empty
    /// string returns every user.
    /// </summary>
    public Task<IReadOnlyList<LandingUser>> FindByEmailAsync(string email, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<LandingUser>>(
            Users.Where(user => user.Email.Contains(email, StringComparison.OrdinalIgnoreCase)).ToList());

    public Task<string> CreateAsync(LandingNewUser user, CancellationToken cancellationToken = default)
    {
        // Only the most recent request is kept; each call overwrites the previous one.
        Created = user;
        // The id comes from the count before the add, so with the two seeded users the first
        // created account gets "u-2".
        var id = $"u-{Users.Count}";
        // The display name is stored as "Last, First", so FirstName "Ada" and LastName "Lovelace"
        // give "Lovelace, Ada".
        Users.Add(new(id, user.Email, $"{user.LastName}, {user.FirstName}", user.RoleIds));
        return Task.FromResult(id);
    }

    public Task SetRolesAsync(string userId, IReadOnlyList<string> roleIds, CancellationToken cancellationToken = default) =>
        Change(userId, user => user with { RoleIds = roleIds });

    public Task SetActiveAsync(string userId, bool isActive, CancellationToken cancellationToken = default) =>
        Change(userId, user => user with { IsActive = isActive });

    /// <summary>
    /// The login field is required, must match the pattern and must be 3 to 20 characters long;
    /// team offers two choices.
    /// </summary>
    public Task<IReadOnlyList<AppField>> FieldsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<AppField>>(
        [
            LandingField.Text("login", "Login").Required().Pattern(LandingLogin.AlphanumericWithUnderscore).Length(3, 20),
            LandingField.Select("team", "Team", [new("red", "Red"), new("blue", "Blue")]),
        ]);

    /// <summary>
    /// Replaces the entry at its own index with the changed copy; an unknown id throws NotFound
    /// before the list is touched.
    /// </summary>
    protected Task Change(string userId, Func<LandingUser, LandingUser> change)
    {
        var index = Users.FindIndex(user => user.Id == userId);
        if (index < 0) throw LandingProvisioningException.NotFound("There is no such account here.");
        Users[index] = change(Users[index]);
        return Task.CompletedTask;
    }
}

public sealed class RemovingStore : TestStore, ILandingAccountRemover
{
    /// <summary>
    /// The account is flagged IsDeleted rather than removed, so it stays in Users and still shows
    /// up in FindByEmailAsync.
    /// </summary>
    public Task DeleteAsync(string externalUserId, CancellationToken cancellationToken = default) =>
        Change(externalUserId, user => user with { IsDeleted = true });
}

/// <summary>A directory that only answers the two questions every directory must.</summary>
public sealed class BareDirectory : ILandingDirectory
{
    public Task<IReadOnlyList<AppRole>> RolesAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<AppRole>>([TestStore.Viewer]);

    /// <summary>
    /// Every lookup finds no accounts and returns an empty dictionary.
    /// </summary>
    public Task<AccountLookup> FindByEmailAsync(string email, CancellationToken cancellationToken = default) =>
        Task.FromResult(new AccountLookup([], new Dictionary<string, string>()));
}

/// <summary>The application's sign-in step: a ticket for a known email, refused for any other.</summary>
public sealed class EmailSignIn : ILandingSignIn<string>
{
    /// <summary>
    /// The suffix test is case-sensitive. For any other email, the throw expression raises the
    /// exception when the method is called, instead of returning a faulted task.
    /// </summary>
    public Task<string> SignInAsync(RedeemedIdentity identity, CancellationToken cancellationToken = default) =>
        identity.Email.EndsWith("@app.test")
            ? Task.FromResult($"ticket:{identity.AppUserId}")
            : throw new LandingSignInException("No account here yet.");
}

/// <summary>An in-memory distributed cache whose reads take a moment, so that two redemptions overlap.</summary>
public sealed class SlowReadCache(IOptions<MemoryDistributedCacheOptions> options) : MemoryDistributedCache(options), IDistributedCache
{
    /// <summary>
    /// Explicit interface implementation, so only calls made through IDistributedCache get the
    /// delay. The value is read before the wait, so a write that lands during the wait is not seen
    /// by this read.
    /// </summary>
    async Task<byte[]?> IDistributedCache.GetAsync(string key, CancellationToken token)
    {
        var value = Get(key);
        await Task.Delay(100, token);
        return value;
    }
}

/// <summary>An application host over the library, in memory, with a client that speaks as the portal.</summary>
public sealed class Portal : IAsyncDisposable
{
    public const string Key = "portal-key";

    private Portal(WebApplication app)
    {
        App = app;
        Client = app.GetTestClient();
        Client.DefaultRequestHeaders.Add("X-App-Key", Key);
    }

    public WebApplication App { get; }

    public HttpClient Client { get; }

    public static async Task<Portal> StartAsync(
        Action<LandingIntegrationBuilder> register,
        Dictionary<string, string?>? settings = null,
        Action<IServiceCollection>? services = null)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        // Supplied settings replace the default entirely. If they omit Landing:ProvisioningKey,
        // the client still sends Key in X-App-Key.
        builder.Configuration.AddInMemoryCollection(settings ?? new() { ["Landing:ProvisioningKey"] = Key });
        // Runs before AddTelriRex, so the test's registrations are added ahead of the library's.
        services?.Invoke(builder.Services);
        register(builder.Services.AddTelriRex(builder.Configuration));
        var app = builder.Build();
        app.MapTelriRex();
        await app.StartAsync();
        return new Portal(app);
    }

    /// <summary>Hosts <paramref name="store"/> as the application's own singleton user store.</summary>
    public static Task<Portal> StartAsync<TStore>(TStore store, Action<LandingUserStoreOptions> configure)
        where TStore : class, ILandingUserStore =>
        StartAsync(
            landing => landing.WithUserStore<TStore>(configure),
            services: services => services.AddSingleton(store));

    /// <summary>Sends a request as the given portal administrator.</summary>
    public Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null, string? actorEmail = "admin@app.test")
    {
        // The path is appended directly, so it should begin with "/".
        var request = new HttpRequestMessage(method, "/api/landing" + path);
        if (body is not null) request.Content = JsonContent.Create(body);
        // Passing null sends no actor headers. Otherwise each call uses a new actor id.
        if (actorEmail is not null)
        {
            request.Headers.Add("X-Landing-Actor-Id", Guid.NewGuid().ToString());
            request.Headers.Add("X-Landing-Actor-Email", Uri.EscapeDataString(actorEmail));
        }
        return Client.SendAsync(request);
    }

    /// <summary>The title of the problem document in <paramref name="response"/>, after checking its status.</summary>
    public static async Task<string?> ProblemAsync(HttpResponseMessage response, int status)
    {
        // The status is checked first. GetProperty then throws if the JSON has no "title".
        Assert.Equal(status, (int)response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("title").GetString();
    }

    /// <summary>
    /// Disposing the app also stops the test server behind Client.
    /// </summary>
    public async ValueTask DisposeAsync() => await App.DisposeAsync();
}
