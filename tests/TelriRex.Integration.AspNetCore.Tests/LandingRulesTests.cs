/*
 * Tests the rules the jobs rest on, one broken input per case. It covers
 * LandingFieldRules.Validate over declared fields and the role checks of LandingUserStoreAdapter.
 * It also covers, over HTTP through Portal, the actor rule and the app key filter. Finally it
 * covers the claims LandingOidc.IdentityOf needs and the builder combinations that must throw.
 * Cases compare exact messages or problem codes, so changing any wording breaks them.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TelriRex.Integration.Contracts;

namespace TelriRex.Integration.AspNetCore.Tests;

/// <summary>The rules the jobs rest on: fields, roles, actors, the app key, the portal's identity and the builder.</summary>
public class LandingRulesTests
{
    [Theory]
    [InlineData("login", "  ", "Login is required by this application.")]
    [InlineData("login", "ab", "Login must be at least 3 characters long.")]
    [InlineData("login", "a_very_long_login_name", "Login must be at most 20 characters long.")]
    [InlineData("login", "ada lovelace", "Login does not match the format this application accepts.")]
    [InlineData("team", "green", "Team is not one of the values this application offers.")]
    [InlineData("Team", "red", "'Team' is not a field this application asks for.")]
    [InlineData("code", "(anything)", null)]
    public async Task Field_rules_report_each_broken_declaration(string key, string value, string? problem)
    {
        // Adds a "code" field whose pattern cannot compile as a regular expression; the last case
        // expects that field to report no problem.
        var fields = new List<AppField>(await new TestStore().FieldsAsync()) { LandingField.Text("code", "Code").Pattern("([a-z") };
        // The base values "ada_l" and "blue" pass every rule, and the row's key overrides one
        // entry, so each row breaks at most one rule. "Team" differs from "team" under the default
        // ordinal comparer, so it adds an unknown key while "team" stays valid.
        var values = new Dictionary<string, string?> { ["login"] = "ada_l", ["team"] = "blue", [key] = value };

        var problems = LandingFieldRules.Validate(fields, values);

        // Validate returns one message per broken rule, naming the field by its label. For
        // example, the 22-character "a_very_long_login_name" exceeds the limit of 20.
        Assert.Equal(problem is null ? [] : [problem], problems);
    }

    [Theory]
    [InlineData(true, new[] { "role-manager", "role-ghost" }, "This application has no role with the id role-ghost.")]
    [InlineData(true, new[] { " " }, "Choose at least one role.")]
    [InlineData(false, new[] { "role-manager", "role-viewer" }, "This application allows only one role per account.")]
    public async Task Role_rules_refuse_unknown_missing_and_extra_roles(bool multiple, string[] roleIds, string message)
    {
        var store = new TestStore { SupportsMultipleRoles = multiple };
        // The adapter is built directly, so these cases run without HTTP.
        var adapter = new LandingUserStoreAdapter(store, new LandingUserStoreOptions().AllowAnyPortalAdministrator());

        var refusal = await Assert.ThrowsAsync<LandingProvisioningException>(() => adapter.SetRolesAsync("u-viewer", roleIds));

        Assert.Equal(("Provisioning.Invalid", message), (refusal.Code, refusal.Message));
        // After a refusal the viewer still has only its original role, so the checks run before
        // anything is written.
        Assert.Equal([TestStore.Viewer.Id], store.Users[1].RoleIds);
    }

    [Fact]
    public async Task Actor_rule_admits_only_the_actors_the_application_allows()
    {
        // The permission is given in upper case. Below, a missing actor, a known viewer and an
        // email with no account are all refused with 403.
        await using (var portal = await Portal.StartAsync(new TestStore(), users => users.AllowActorsWith("ACCOUNTS.MANAGE")))
        {
            var anonymous = await portal.SendAsync(HttpMethod.Post, "/accounts/u-viewer/deactivate", actorEmail: null);
            Assert.Equal("Provisioning.Forbidden", await Portal.ProblemAsync(anonymous, 403));

            var viewer = await portal.SendAsync(HttpMethod.Post, "/accounts/u-viewer/deactivate", actorEmail: "viewer@app.test");
            Assert.Equal("Provisioning.Forbidden", await Portal.ProblemAsync(viewer, 403));

            var stranger = await portal.SendAsync(HttpMethod.Post, "/accounts/u-viewer/deactivate", actorEmail: "boss@portal.test");
            Assert.Equal("Provisioning.Forbidden", await Portal.ProblemAsync(stranger, 403));
        }

        await using var trusting = await Portal.StartAsync(new TestStore(), users => users.AllowAnyPortalAdministrator());
        var any = await trusting.SendAsync(HttpMethod.Post, "/accounts/u-viewer/deactivate", actorEmail: "boss@portal.test");
        // AllowAnyPortalAdministrator admits even an email the store does not know.
        Assert.Equal(204, (int)any.StatusCode);
    }

    [Fact]
    public async Task Key_filter_refuses_a_wrong_key_and_an_unconfigured_application()
    {
        await using (var portal = await Portal.StartAsync(new TestStore(), users => users.AllowAnyPortalAdministrator()))
        {
            // The header is removed first because Add would otherwise keep the correct key as a
            // second value. A wrong key is refused even on ping.
            portal.Client.DefaultRequestHeaders.Remove("X-App-Key");
            portal.Client.DefaultRequestHeaders.Add("X-App-Key", Portal.Key + "x");
            Assert.Equal("Provisioning.Unauthorized", await Portal.ProblemAsync(await portal.Client.GetAsync("/api/landing/ping"), 401));
        }

        // With no ProvisioningKey configured, every request is refused with 503.
        await using var unconfigured = await Portal.StartAsync(landing => landing.WithProvisioning<BareDirectory>(), []);
        Assert.Equal("Provisioning.Disabled", await Portal.ProblemAsync(await unconfigured.Client.GetAsync("/api/landing/ping"), 503));
    }

    [Theory]
    [InlineData("0b7c2f6e-3a52-4c4e-9d8e-4f2b1a9c7d10", "u-admin", true)]
    [InlineData("portal-user-7", "u-admin", false)]
    [InlineData("0b7c2f6e-3a52-4c4e-9d8e-4f2b1a9c7d10", null, false)]
    public void Identity_needs_a_Guid_subject_and_the_application_user_id(string subject, string? appUserId, bool known)
    {
        var claims = new List<Claim> { new("sub", subject), new("email", "admin@app.test"), new("given_name", "Ada") };
        // Without tl_app_user_id, or with a subject that is not a Guid, IdentityOf gives null.
        // With no family_name claim, FamilyName is "".
        if (appUserId is not null) claims.Add(new("tl_app_user_id", appUserId));

        var identity = LandingOidc.IdentityOf(new ClaimsPrincipal(new ClaimsIdentity(claims)), "app-client");

        Assert.Equal(known ? new RedeemedIdentity("app-client", Guid.Parse(subject), "u-admin", "admin@app.test", "Ada", "") : null,
            identity);
    }

    [Fact]
    public void Builder_refuses_registrations_that_cannot_work()
    {
        LandingIntegrationBuilder Landing() => new ServiceCollection().AddTelriRex(new ConfigurationBuilder().Build());

        // A user store and a direct directory cannot both be registered, in either order.
        Assert.Throws<InvalidOperationException>(() =>
            Landing().WithUserStore<TestStore>(users => users.AllowAnyPortalAdministrator()).WithProvisioning<BareDirectory>());
        Assert.Throws<InvalidOperationException>(() =>
            Landing().WithProvisioning<BareDirectory>().WithUserStore<TestStore>(users => users.AllowAnyPortalAdministrator()));
        // A user store also needs exactly one actor rule; none and both are refused.
        Assert.Throws<InvalidOperationException>(() => Landing().WithUserStore<TestStore>(_ => { }));
        Assert.Throws<InvalidOperationException>(() =>
            Landing().WithUserStore<TestStore>(users => users.AllowActorsWith("accounts.manage").AllowAnyPortalAdministrator()));

        var builder = WebApplication.CreateBuilder();
        builder.Services.AddTelriRex(builder.Configuration);
        // AddTelriRex with neither a store nor a sign-in step registers fine, but MapTelriRex
        // throws when the routes are mapped.
        Assert.Throws<InvalidOperationException>(() => builder.Build().MapTelriRex());
    }
}
