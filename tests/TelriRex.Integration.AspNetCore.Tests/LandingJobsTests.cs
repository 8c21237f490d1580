/*
 * Runs one test for each job the library does, through the same AddTelriRex and MapTelriRex calls
 * an application makes. The registration tests inspect the ServiceCollection and resolved services
 * directly. The rest start a host through Portal.StartAsync with a fresh store, then call the
 * landing routes over HTTP. After each call they check the reply and the store instance they kept.
 * Refusals are read with Portal.ProblemAsync, given the expected status and compared to a problem
 * code string.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using TelriRex.Integration.Contracts;

namespace TelriRex.Integration.AspNetCore.Tests;

/// <summary>One test for each job the library does, through AddTelriRex and MapTelriRex as an application joins them.</summary>
public class LandingJobsTests
{
    /// <summary>
    /// The four settings sign-in needs. The login test expects ClientId to appear as client_id in
    /// the portal redirect.
    /// </summary>
    private static readonly Dictionary<string, string?> _signInSettings = new()
    {
        ["Landing:BaseUrl"] = "https://portal.test",
        ["Landing:ClientId"] = "app-client",
        ["Landing:ClientSecret"] = "app-secret",
        ["Landing:CallbackUrl"] = "https://app.test/signed-in",
    };

    [Fact]
    public void Registration_shares_one_registration_and_registers_each_part()
    {
        var services = new ServiceCollection();
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Landing:ProvisioningKey"] = "first",
        }).Build();
        // AddTelriRex is called twice on one collection. The first call's settings carry
        // ProvisioningKey "first", while the second passes empty configuration.
        services.AddTelriRex(settings).WithUserStore<RemovingStore>(users => users.AllowAnyPortalAdministrator());
        services.AddTelriRex(new ConfigurationBuilder().Build()).WithSignIn<EmailSignIn, string>();

        // Single asserts that both calls share one registration. It kept the first call's key and
        // records both the user store and the sign-in step.
        var registration = (LandingIntegrationRegistration)Assert.Single(
            services, descriptor => descriptor.ServiceType == typeof(LandingIntegrationRegistration)).ImplementationInstance!;
        Assert.Equal("first", registration.Options.ProvisioningKey);
        Assert.True(registration.HasUserStore);
        Assert.NotNull(registration.SignIn);

        // Which directory is resolved depends on the store. A store that can also remove accounts
        // gets the removing adapter, a plain store gets the plain adapter, and WithProvisioning
        // registers the given directory itself, unwrapped.
        Assert.IsType<LandingRemovingUserStoreAdapter>(DirectoryOf(services));

        var plain = new ServiceCollection();
        plain.AddTelriRex(settings).WithUserStore<TestStore>(users => users.AllowAnyPortalAdministrator());
        Assert.IsType<LandingUserStoreAdapter>(DirectoryOf(plain));

        var direct = new ServiceCollection();
        direct.AddTelriRex(settings).WithProvisioning<BareDirectory>();
        Assert.IsType<BareDirectory>(DirectoryOf(direct));

        static ILandingDirectory DirectoryOf(IServiceCollection services) =>
            services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<ILandingDirectory>();
    }

    /// <summary>
    /// The three ways a sign-in step can be registered: by class, by inline delegate, and by a
    /// delegate over a registered service.
    /// </summary>
    public static TheoryData<string> SignInForms => ["class", "delegate", "service"];

    [Theory]
    [MemberData(nameof(SignInForms))]
    public async Task Each_WithSignIn_form_registers_the_sign_in_step(string form)
    {
        var services = new ServiceCollection();
        services.AddSingleton<EmailSignIn>();
        var landing = services.AddTelriRex(new ConfigurationBuilder().Build());
        // The discard only lets the switch be an expression; each arm registers the step as a side
        // effect.
        _ = form switch
        {
            "class" => landing.WithSignIn<EmailSignIn, string>(),
            "delegate" => landing.WithSignIn((identity, _, _) => Task.FromResult($"ticket:{identity.AppUserId}")),
            _ => landing.WithSignIn<EmailSignIn, string>((service, identity, token) => service.SignInAsync(identity, token)),
        };

        using var scope = services.BuildServiceProvider().CreateScope();
        var signIn = scope.ServiceProvider.GetRequiredService<ILandingSignIn<string>>();
        Assert.Equal("ticket:u-admin", await signIn.SignInAsync(new("app-client", Guid.NewGuid(), "u-admin", "admin@app.test", "", "")));
    }

    [Fact]
    public async Task Ping_answers_the_versions_and_the_flags()
    {
        // A user store but no sign-in, so the ping should report provisioning on and sign-in off.
        await using var portal = await Portal.StartAsync(new TestStore(), users => users.AllowAnyPortalAdministrator());

        var ping = await portal.Client.GetFromJsonAsync<LandingPing>("/api/landing/ping");

        Assert.Equal(LandingEndpoints.ContractVersion, ping!.ContractVersion);
        // The package version is pinned here, so it must change whenever the package version does.
        Assert.Equal("1.0.0", ping.PackageVersion);
        Assert.False(ping.SignInRegistered);
        Assert.True(ping.ProvisioningEnabled);
    }

    [Fact]
    public async Task Describe_follows_the_interfaces_the_directory_implements()
    {
        await using var store = await Portal.StartAsync(new RemovingStore(), users => users.AllowAnyPortalAdministrator());
        var full = await store.Client.GetFromJsonAsync<AppDescription>("/api/landing/describe");
        // The order of flags is CanLookUp, CanCreate, CanDeactivate, SupportsMultipleRoles,
        // SupportsPermissions, CanActivate, CanDelete. A store that also removes accounts turns on
        // all seven.
        Assert.Equal(new AppCapabilities(true, true, true, true, true, true, true), full!.Capabilities);
        Assert.Equal(["role-manager", "role-viewer"], full.Roles.Select(role => role.Id));
        Assert.Equal(["login", "team"], full.Fields.Select(field => field.Key));

        await using var bare = await Portal.StartAsync(landing => landing.WithProvisioning<BareDirectory>());
        var least = await bare.Client.GetFromJsonAsync<AppDescription>("/api/landing/describe");
        // A bare directory turns on only CanLookUp and SupportsMultipleRoles.
        Assert.Equal(new AppCapabilities(true, false, false, true, false, false, false), least!.Capabilities);
    }

    [Fact]
    public async Task Look_up_answers_the_exact_email_and_the_suggestions()
    {
        var store = new TestStore();
        store.Users.Add(new("u-other", "old.admin@app.test", null, []));
        await using var portal = await Portal.StartAsync(store, users => users.AllowAnyPortalAdministrator().SuggestFromEmail("login"));

        // The upper-case "ADMIN" checks that the lookup ignores case.
        var lookup = await portal.Client.GetFromJsonAsync<AccountLookup>("/api/landing/accounts?email=ADMIN@app.test");

        var account = Assert.Single(lookup!.Accounts);
        Assert.Equal(("u-admin", "active"), (account.ExternalUserId, account.Status));
        // SuggestFromEmail("login") suggests the local part of the email, "admin".
        Assert.Equal("admin", lookup.Suggestions["login"]);

        // "%20" decodes to a single space; a blank email is refused with 400 rather than answered
        // with no accounts.
        var blank = await portal.Client.GetAsync("/api/landing/accounts?email=%20");
        Assert.Equal("Provisioning.Invalid", await Portal.ProblemAsync(blank, 400));
    }

    [Fact]
    public async Task Create_completes_and_checks_the_fields_and_answers_the_stored_account()
    {
        var store = new TestStore();
        await using var portal = await Portal.StartAsync(store, users => users.AllowActorsWith("accounts.manage").SuggestFromEmail("login"));

        // The padded email and the padded, upper-case role id must come back trimmed and
        // lower-cased.
        var response = await portal.SendAsync(HttpMethod.Post, "/accounts", new CreateAccountRequest(
            " new.person@app.test ", "New", "Person", [" ROLE-VIEWER "], new Dictionary<string, string> { ["team"] = "red" }));

        response.EnsureSuccessStatusCode();
        var account = await response.Content.ReadFromJsonAsync<ExternalAccount>();
        // The id "u-2" and the "Person, New" display name are what the test expects the store to
        // give the created account.
        Assert.Equal(("u-2", "new.person@app.test", "Person, New", "active"),
            (account!.ExternalUserId, account.Email, account.DisplayName, account.Status));
        Assert.Equal(["role-viewer"], account.RoleIds);
        // The login is suggested from "new.person" with the dot dropped, and a password of at
        // least the library's minimum length is generated.
        Assert.Equal("newperson", store.Created!.Attributes["login"]);
        Assert.True(store.Created.Password!.Length >= LandingSecrets.MinimumPasswordLength);

        // "green" is not a team option, which the rules tests also rely on, so the create is
        // refused with 400.
        var refused = await portal.SendAsync(HttpMethod.Post, "/accounts", new CreateAccountRequest(
            "x@app.test", "X", "", [TestStore.Viewer.Id], new Dictionary<string, string> { ["team"] = "green" }));
        Assert.Equal("Provisioning.Invalid", await Portal.ProblemAsync(refused, 400));
        // Three accounts means the two the store starts with plus the one created above, so the
        // refused request added nothing.
        Assert.Equal(3, store.Users.Count);
    }

    [Fact]
    public async Task Set_roles_replaces_the_roles_of_the_account()
    {
        var store = new TestStore();
        await using var portal = await Portal.StartAsync(store, users => users.AllowActorsWith("accounts.manage"));

        // Users[1] is the u-viewer account, here and in the tests below. A successful PUT answers
        // 204 with no body.
        var response = await portal.SendAsync(HttpMethod.Put, "/accounts/u-viewer/roles", new SetAccountRolesRequest([TestStore.Manager.Id]));

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Equal([TestStore.Manager.Id], store.Users[1].RoleIds);
    }

    [Fact]
    public async Task Deactivate_and_activate_switch_the_account()
    {
        var store = new TestStore();
        await using var portal = await Portal.StartAsync(store, users => users.AllowActorsWith("accounts.manage"));

        Assert.Equal(HttpStatusCode.NoContent, (await portal.SendAsync(HttpMethod.Post, "/accounts/u-viewer/deactivate")).StatusCode);
        Assert.False(store.Users[1].IsActive);
        Assert.Equal(HttpStatusCode.NoContent, (await portal.SendAsync(HttpMethod.Post, "/accounts/u-viewer/activate")).StatusCode);
        Assert.True(store.Users[1].IsActive);

        // An id the store does not know gives 404 rather than being ignored.
        var missing = await portal.SendAsync(HttpMethod.Post, "/accounts/u-none/activate");
        Assert.Equal("Provisioning.NotFound", await Portal.ProblemAsync(missing, 404));
    }

    [Fact]
    public async Task Delete_removes_the_account_only_where_the_store_can()
    {
        var removing = new RemovingStore();
        // The braces dispose this host before the second one starts.
        await using (var portal = await Portal.StartAsync(removing, users => users.AllowAnyPortalAdministrator()))
        {
            Assert.Equal(HttpStatusCode.NoContent, (await portal.SendAsync(HttpMethod.Delete, "/accounts/u-viewer")).StatusCode);
            // The removing store only marks the account IsDeleted, so the record is still at
            // Users[1] to check.
            Assert.True(removing.Users[1].IsDeleted);
        }

        await using var plain = await Portal.StartAsync(new TestStore(), users => users.AllowAnyPortalAdministrator());
        var refused = await plain.SendAsync(HttpMethod.Delete, "/accounts/u-viewer");
        // A store without removal answers 501, not 404, so the portal can tell unsupported from
        // missing.
        Assert.Equal("Provisioning.NotSupported", await Portal.ProblemAsync(refused, 501));
    }

    [Fact]
    public async Task Login_challenges_the_portal_when_sign_in_is_configured()
    {
        await using var portal = await Portal.StartAsync(
            landing => landing.WithSignIn<EmailSignIn, string>(),
            _signInSettings,
            services => services.PostConfigure<OpenIdConnectOptions>(LandingOidc.Scheme, oidc =>
                oidc.Configuration = new OpenIdConnectConfiguration { AuthorizationEndpoint = "https://portal.test/authorize" }));

        var response = await portal.Client.GetAsync("/api/landing/login");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var location = response.Headers.Location!.ToString();
        Assert.StartsWith("https://portal.test/authorize?client_id=app-client", location);
        // The redirect_uri is the library's own callback on the test host (escaped in the query),
        // not the configured CallbackUrl.
        Assert.Contains(Uri.EscapeDataString("http://localhost/api/landing/callback"), location);
    }

    [Fact]
    public async Task Login_answers_not_configured_without_the_sign_in_settings()
    {
        // Only CallbackUrl is set, so login can report the failure by redirecting there with
        // error=not_configured in the fragment.
        var settings = new Dictionary<string, string?> { ["Landing:CallbackUrl"] = "https://app.test/signed-in" };
        await using (var portal = await Portal.StartAsync(landing => landing.WithSignIn<EmailSignIn, string>(), settings))
        {
            var response = await portal.Client.GetAsync("/api/landing/login");
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.StartsWith("https://app.test/signed-in#error=not_configured", response.Headers.Location!.ToString());
        }

        // With nothing configured, not even CallbackUrl, login answers 503 instead of redirecting.
        await using var bare = await Portal.StartAsync(landing => landing.WithSignIn<EmailSignIn, string>(), []);
        Assert.Equal("Sso.Disabled", await Portal.ProblemAsync(await bare.Client.GetAsync("/api/landing/login"), 503));
    }

    [Fact]
    public async Task Redeem_answers_the_sign_in_response_once_per_code()
    {
        // The concurrent redemption below runs with SlowReadCache registered as the
        // IDistributedCache.
        await using var portal = await Portal.StartAsync(landing => landing.WithSignIn<EmailSignIn, string>(), _signInSettings,
            services => services.AddSingleton<IDistributedCache, SlowReadCache>());
        var codes = portal.App.Services.GetRequiredService<LandingSignInCodes>();
        var admin = new RedeemedIdentity("app-client", Guid.NewGuid(), "u-admin", "admin@app.test", "Ada", "Admin");
        // The code is issued directly through LandingSignInCodes, skipping the OpenID Connect
        // round trip.
        var code = await codes.IssueAsync(admin);

        var first = await portal.Client.PostAsJsonAsync("/api/landing/sso", new RedeemLaunchCodeRequest(code));
        // The reply body is the ticket the sign-in step returns, "ticket:u-admin".
        Assert.Equal("ticket:u-admin", await first.Content.ReadFromJsonAsync<string>());

        var again = await portal.Client.PostAsJsonAsync("/api/landing/sso", new RedeemLaunchCodeRequest(code));
        // A code works once; the second redemption is refused with 401.
        Assert.Equal("Sso.Rejected", await Portal.ProblemAsync(again, 401));

        var shared = await codes.IssueAsync(admin);
        var both = await Task.WhenAll(
            portal.Client.PostAsJsonAsync("/api/landing/sso", new RedeemLaunchCodeRequest(shared)),
            portal.Client.PostAsJsonAsync("/api/landing/sso", new RedeemLaunchCodeRequest(shared)));
        // Exactly one of the two parallel redemptions may succeed. Order() sorts the statuses (OK
        // is 200, Unauthorized is 401), so the test does not depend on which request finishes
        // first.
        Assert.Equal([HttpStatusCode.OK, HttpStatusCode.Unauthorized], both.Select(response => response.StatusCode).Order());

        var missing = await portal.Client.PostAsJsonAsync("/api/landing/sso", new RedeemLaunchCodeRequest(null));
        // A null code is a malformed request (400), not a rejected one (401).
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);

        // The code itself is valid, but the registered sign-in step does not accept the identity,
        // so the refusal is NotProvisioned rather than Rejected.
        var stranger = await codes.IssueAsync(new("app-client", Guid.NewGuid(), "u-9", "someone@else.test", "", ""));
        var refused = await portal.Client.PostAsJsonAsync("/api/landing/sso", new RedeemLaunchCodeRequest(stranger));
        Assert.Equal("Sso.NotProvisioned", await Portal.ProblemAsync(refused, 401));
    }
}
