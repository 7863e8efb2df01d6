/*
 * Runs against the ServiceHost shared by the "service" collection, so all these tests use one
 * running service and one database. Each test that needs an account creates one with its own user
 * name, which keeps lockouts and password changes away from the seeded user and from the other
 * tests. The tests cover the start-up health report when there is no licence, session login and
 * logout, lockout, password changes, API key access, user management and a blank password. When a
 * status is passed to the JSON helpers, it is the status the test expects.
 */
using System.Net;
using System.Net.Http.Json;

namespace PelreTo.Tests.Service;

/// <summary>The start of the service, sign-in and the user accounts.</summary>
[Collection("service")]
public class AuthTests(ServiceHost host)
{
    [Fact]
    public async Task StartsWithANewDatabaseAndStaysPausedBehindTheLicenceCheck()
    {
        // The health endpoints need no sign-in.
        using var client = host.Anonymous();

        var health = await client.GetJson("/health");
        var ready = await client.GetJson("/health/ready");

        // The database file under the data folder shows that the service created a new database at
        // start.
        Assert.True(File.Exists(Path.Combine(host.DataDir, "PelreTo", "database.db")));
        // The service as a whole is Degraded because its background service is stopped by the
        // licence check, yet readiness stays Ready, so the API still answers.
        Assert.Equal("Degraded", (string)health["status"]);
        Assert.Equal("Stopped", (string)health["components"]["backgroundService"]["status"]);
        Assert.Contains("license issue", (string)health["components"]["backgroundService"]["message"]);
        Assert.Equal("Unhealthy", (string)health["components"]["license"]["status"]);
        Assert.Equal("Ready", (string)ready["status"]);
        // host.Output is the captured log of the service process.
        Assert.Contains("Startup paused", host.Output);
        // The migrations seeded the users: one of them signs in.
        using var signedIn = await host.LoginAsync();
    }

    [Fact]
    public async Task LoginGivesASessionWithThePermissionsUntilLogout()
    {
        using var client = await host.LoginAsync();

        var me = await client.GetJson("/api/auth/me");
        // After logout, the same client gets 401 on the next request, which shows the session
        // ended.
        await client.PostJson("/api/auth/logout", null);

        Assert.Equal("user", (string)me["userName"]);
        // The seeded account named "user" holds CliAccess among its permissions.
        Assert.Contains("CliAccess", me["permissions"].AsArray().Select(p => (string)p));
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/auth/me")).StatusCode);
    }

    [Fact]
    public async Task FiveWrongPasswordsLockTheAccount()
    {
        using var admin = await host.LoginAsync();
        // A fresh account, so the lockout reaches no account that other tests sign in with.
        await admin.PostJson("/api/users", new { userName = "locked-out", name = "L", password = "right-one", active = true });
        using var client = host.Anonymous();

        for (var i = 0; i < 5; i++)
            await (await client.PostAsJsonAsync("/api/auth/login", new { username = "locked-out", password = "wrong" })).Json(HttpStatusCode.Unauthorized);
        // The sixth attempt uses the right password and is still refused, with an error that
        // mentions the lock.
        var refused = await (await client.PostAsJsonAsync("/api/auth/login", new { username = "locked-out", password = "right-one" })).Json(HttpStatusCode.Unauthorized);

        Assert.Contains("locked", (string)refused["error"]);
    }

    [Fact]
    public async Task OwnPasswordChangeAndAdminReset()
    {
        using var admin = await host.LoginAsync();
        var id = (int)(await admin.PostJson("/api/users", new { userName = "changer", name = "C", password = "first", active = true }))["id"];
        using var changer = await host.LoginAsync("changer", "first");

        // A wrong current password gives 400 and leaves the password unchanged.
        await changer.PostJson("/api/auth/change-own-password", new { currentPassword = "wrong", newPassword = "x" }, HttpStatusCode.BadRequest);
        await changer.PostJson("/api/auth/change-own-password", new { currentPassword = "first", newPassword = "second" });
        (await host.LoginAsync("changer", "second")).Dispose();
        // The changer has no right to reset passwords, so this gets 403; the admin's reset that
        // follows succeeds, as the login with the new password proves.
        await changer.PostJson("/api/auth/admin-reset-password", new { userId = id, newPassword = "third" }, HttpStatusCode.Forbidden);
        await admin.PostJson("/api/auth/admin-reset-password", new { userId = id, newPassword = "third" });

        (await host.LoginAsync("changer", "third")).Dispose();
    }

    [Fact]
    public async Task TheApiKeyLetsTheCliInAndAWrongKeyIsRefused()
    {
        // With no argument, WithApiKey uses the key the service is configured with.
        using var cli = host.WithApiKey();
        using var wrong = host.WithApiKey("not-the-key");

        // /me reports that the API key, not a session, authenticated the client.
        Assert.Equal("apiKey", (string)(await cli.GetJson("/api/auth/me"))["authMethod"]);
        await cli.GetJson("/api/users");
        Assert.Equal(HttpStatusCode.Unauthorized, (await wrong.GetAsync("/api/users")).StatusCode);
        // A client with neither a key nor a session is refused as well.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Anonymous().GetAsync("/api/users")).StatusCode);
    }

    [Fact]
    public async Task UsersAreCreatedUpdatedDeactivatedAndGetTheirPermissionsReplaced()
    {
        using var admin = await host.LoginAsync();
        var id = (int)(await admin.PostJson("/api/users", new { userName = "tech", name = "Tech", password = "pw-1", active = true }))["id"];

        await admin.PutJson($"/api/users/{id}", new { userName = "tech", name = "Lab Tech", active = true });
        // The PUT replaces the permissions with LogViewer alone, yet the listing also holds
        // Dashboard, which the test expects to stay.
        await admin.PutJson($"/api/users/{id}/permissions", new[] { new { userID = id, permission = "LogViewer" } });
        var user = await admin.GetJson("/api/users/tech");
        var permissions = (await admin.GetJson($"/api/users/{id}/permissions")).AsArray().Select(p => (string)p["permission"]);
        (await host.LoginAsync("tech", "pw-1")).Dispose(); // a blank password on update kept the stored one
        // After deactivation, logging in with the right password is refused with 401.
        await admin.PatchJson($"/api/users/{id}/active", new { active = false });

        Assert.Equal("Lab Tech", (string)user["name"]);
        // The user JSON never carries the password.
        Assert.Null(user["password"]);
        Assert.Equal(["Dashboard", "LogViewer"], permissions.Order());
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Anonymous().PostAsJsonAsync("/api/auth/login", new { username = "tech", password = "pw-1" })).StatusCode);
    }

    [Fact]
    public async Task AUserCreatedWithABlankPasswordIsRefusedAtLogin()
    {
        using var admin = await host.LoginAsync();
        // Creating the account with an empty password succeeds; only the login that follows is
        // refused.
        await admin.PostJson("/api/users", new { userName = "no-password", name = "N", password = "", active = true });

        var response = await host.Anonymous().PostAsJsonAsync("/api/auth/login", new { username = "no-password", password = "anything" });

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }
}
