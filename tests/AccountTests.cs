/*
 * Integration tests for the account endpoints on a SecurityFactory host that seeds an admin. The
 * host gives HTTP clients acting as a user id with a permission list and opens hub connections as
 * a user. The helpers post a user with fixed profile values, assert a 400 and return its body, and
 * read audit event types in the order the database returns them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using EvreNia.Account;
using EvreNia.Core.Account;
using EvreNia.Core.Entities;
using EvreNia.Core.Web.Account;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace EvreNia.Core.Web.Tests;

public class AccountTests
{
    /// <summary>
    /// Meets the password rules exercised below; it is reused to prove that a reset replaced it.
    /// </summary>
    private const string Password = "Bob!1234";

    /// <summary>
    /// The permission list given to the admin client; the tests rely on it to create, list, update
    /// and delete users.
    /// </summary>
    private static readonly string[] Editor = ["core.users.view", "core.users.add", "core.users.edit", "core.users.delete"];

    private static async Task<JsonElement> CreateUser(HttpClient client, string userName, string? password = Password,
        bool useAD = false, string[]? roles = null)
    {
        var response = await client.PostAsJsonAsync("/api/account/users", new
        {
            userName, fullName = userName + " Full", email = userName + "@example.com", isEnabled = true,
            useADAuthentication = useAD, newPassword = password, roles = roles ?? [], claims = new[] { "core.maintainer" }
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Asserts 400 and returns the body, which is either model-validation errors keyed by property
    /// name or an errors array.
    /// </summary>
    private static async Task<JsonElement> Errors(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private static string[] AuditTypes(SecurityFactory factory)
    {
        using var db = factory.CreateDb();
        return db.AuditLogs.Select(a => a.EventType).ToArray();
    }

    [Fact]
    public async Task CreateUserStoresItWithRolesAndChecksPasswords()
    {
        using var factory = new SecurityFactory();
        var client = factory.Client(factory.AdminId, Editor);

        // Roles sent at creation are saved and echoed back in the response.
        var created = await CreateUser(client, "bob", roles: ["Super administrator"]);
        Assert.Equal("bob", created.GetProperty("userName").GetString());
        Assert.Equal("Super administrator", created.GetProperty("roles")[0].GetString());
        // Reads the user back through IAccountManager to prove the stored row, and not just the
        // response, holds the full name.
        var stored = await factory.Scoped<IAccountManager>().GetUserByIdAsync(created.GetProperty("id").GetString()!);
        Assert.Equal("bob Full", stored!.FullName);

        // An AD user needs no password.
        await CreateUser(client, "ad-user", password: null, useAD: true);

        // Three rejected posts: a missing password and a 3-character one fail model validation
        // with messages keyed by NewPassword, while abcdef passes that step and then fails
        // Identity's digit rule in errors.
        var empty = await Errors(await client.PostAsJsonAsync("/api/account/users", new { userName = "x" }));
        Assert.Equal("A jelszó nem lehet üres", empty.GetProperty("NewPassword")[0].GetString());
        var shortOne = await Errors(await client.PostAsJsonAsync("/api/account/users", new { userName = "x", newPassword = "abc" }));
        Assert.Equal("A jelszónak legalább 6 karakterből kell állnia.", shortOne.GetProperty("NewPassword")[0].GetString());
        var identity = await Errors(await client.PostAsJsonAsync("/api/account/users", new { userName = "x", newPassword = "abcdef" }));
        Assert.Contains("Passwords must have at least one digit ('0'-'9').",
            identity.GetProperty("errors").EnumerateArray().Select(e => e.GetString()));

        // Two successes log User created and only the Identity failure logs User create failed, so
        // posts stopped by model validation leave no audit entry.
        Assert.Equal(["User created", "User created", "User create failed"], AuditTypes(factory));
    }

    [Fact]
    public async Task UsersAreListedWholeOrByPageWithRolesAndOwnClaims()
    {
        using var factory = new SecurityFactory();
        var client = factory.Client(factory.AdminId, Editor);
        // carol is created before bob, so the listing has to sort by name rather than by
        // insertion.
        await CreateUser(client, "carol");
        var bob = await CreateUser(client, "bob");
        // Gives bob a role while keeping core.maintainer as his only claim.
        await client.PutAsJsonAsync("/api/account/users", new
        {
            id = bob.GetProperty("id").GetString(), userName = "bob", isEnabled = true, roles = new[] { "Super administrator" },
            claims = new[] { "core.maintainer" }
        });

        var all = await client.GetFromJsonAsync<JsonElement[]>("/api/account/users");
        // Without a paging segment, every user comes back sorted by user name, including the
        // seeded admin.
        Assert.Equal(["admin", "bob", "carol"], all!.Select(u => u.GetProperty("userName").GetString()));

        // /2/1 is page 2 of size 1: of admin, bob and carol one is skipped, so bob is returned
        // with his role and his own permission claim.
        var page = await client.GetFromJsonAsync<JsonElement[]>("/api/account/users/2/1");
        var second = Assert.Single(page!);
        Assert.Equal("bob", second.GetProperty("userName").GetString());
        Assert.Equal("Super administrator", second.GetProperty("roles")[0].GetString());
        Assert.Equal("core.maintainer", second.GetProperty("claims")[0].GetString());
        // Page 2 of size 2 skips two users, which leaves only carol.
        Assert.Equal("carol", (await client.GetFromJsonAsync<JsonElement[]>("/api/account/users/2/2"))!.Single().GetProperty("userName").GetString());
    }

    [Fact]
    public async Task UpdateUserSavesFieldsRevokesTokensLocksAndTellsTheUser()
    {
        using var factory = new SecurityFactory();
        var client = factory.Client(factory.AdminId, Editor);
        var bobId = (await CreateUser(client, "bob")).GetProperty("id").GetString()!;
        // Seeds a live download token for bob so the update can be shown to revoke it.
        using (var db = factory.CreateDb())
        {
            db.FileDownloadTokens.Add(new FileDownloadToken { Id = Guid.NewGuid(), UserId = bobId, ExpirationDate = DateTime.UtcNow.AddHours(1) });
            await db.SaveChangesAsync();
        }
        // bob's hub connection is opened before the update so that the ForceRefreshToken push can
        // be awaited on it.
        await using var hub = await factory.ConnectHub(bobId);
        var refreshed = new TaskCompletionSource();
        hub.On(nameof(Core.Web.SignalR.WebsocketMethodType.ForceRefreshToken), () => refreshed.TrySetResult());

        var response = await client.PutAsJsonAsync("/api/account/users", new
        {
            id = bobId, userName = "robert", fullName = "Robert", email = "robert@example.com", isEnabled = false,
            isLockedOut = true, useADAuthentication = true, roles = new[] { "Super administrator" }, claims = new[] { "core.users.view" }
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        await refreshed.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var accountManager = factory.Scoped<IAccountManager>();
        var (user, roles) = (await accountManager.GetUserAndRolesAsync(bobId))!.Value;
        Assert.Equal(("robert", "Robert", false), (user.UserName, user.FullName, user.IsEnabled));
        // isLockedOut true is expected to set LockoutEnd about five minutes ahead; the lower bound
        // allows for the time the request took.
        Assert.InRange(user.LockoutEnd!.Value, DateTimeOffset.UtcNow.AddMinutes(4), DateTimeOffset.UtcNow.AddMinutes(5));
        // Switching to AD authentication is expected to drop the local password hash.
        Assert.Null(user.PasswordHash);
        Assert.Equal(["Super administrator"], roles);
        // Claims are replaced, not merged: core.maintainer from creation is gone.
        Assert.Equal(["core.users.view"], (await accountManager.GetUsersAndRolesAsync(-1, -1)).Single(u => u.user.Id == bobId).claims);
        using (var db = factory.CreateDb())
        {
            Assert.Empty(db.FileDownloadTokens);
        }

        // isLockedOut false is expected to set LockoutEnd back to null.
        await client.PutAsJsonAsync("/api/account/users", new { id = bobId, userName = "robert", isEnabled = false, isLockedOut = false });
        Assert.Null((await factory.Scoped<IAccountManager>().GetUserByIdAsync(bobId))!.LockoutEnd);

        // An unknown id gives 404 rather than a validation error.
        var unknown = await client.PutAsJsonAsync("/api/account/users", new { id = "unknown", userName = "x" });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task PasswordsAreResetByAdminsAndChangedByTheirOwners()
    {
        using var factory = new SecurityFactory();
        var client = factory.Client(factory.AdminId, Editor);
        var bobId = (await CreateUser(client, "bob")).GetProperty("id").GetString()!;

        // An admin reset takes only the user id and the new password, with no current password.
        var reset = await client.PostAsJsonAsync("/api/account/users/changepassword", new { userId = bobId, newPassword = "Reset!123" });
        Assert.Equal(HttpStatusCode.OK, reset.StatusCode);
        var accountManager = factory.Scoped<IAccountManager>();
        var bob = (await accountManager.GetUserByIdAsync(bobId))!;
        Assert.True(await accountManager.CheckPasswordAsync(bob, "Reset!123"));
        Assert.False(await accountManager.CheckPasswordAsync(bob, Password));

        // A client acting as bob himself, without the editor permissions.
        var own = factory.Client(bobId);
        var wrong = await Errors(await own.PostAsJsonAsync("/api/account/users/me/changepassword",
            new { currentPassword = Password, newPassword = "Mine!1234" }));
        // The pre-reset password is rejected, with a message in errors.
        Assert.Equal("A megadott jelszó nem megfelelő!", wrong.GetProperty("errors")[0].GetString());
        var changed = await own.PostAsJsonAsync("/api/account/users/me/changepassword",
            new { currentPassword = "Reset!123", newPassword = "Mine!1234" });
        Assert.Equal(HttpStatusCode.OK, changed.StatusCode);
        // A new scope is resolved so the check reads the changed hash rather than a user still
        // tracked by the earlier scope.
        accountManager = factory.Scoped<IAccountManager>();
        Assert.True(await accountManager.CheckPasswordAsync((await accountManager.GetUserByIdAsync(bobId))!, "Mine!1234"));

        var adId = (await CreateUser(client, "ad-user", password: null, useAD: true)).GetProperty("id").GetString()!;
        var ad = await factory.Client(adId).PostAsJsonAsync("/api/account/users/me/changepassword",
            new { currentPassword = "x", newPassword = "Mine!1234" });
        // The AD user was created without a local password, and the own-change endpoint is
        // expected to answer 400.
        Assert.Equal(HttpStatusCode.BadRequest, ad.StatusCode);
    }

    [Fact]
    public async Task DeletingUsersFollowsTheSetting()
    {
        // With default settings deletion is reported as not allowed and a delete request gets 400.
        using var refusing = new SecurityFactory();
        var client = refusing.Client(refusing.AdminId, Editor);
        var bobId = (await CreateUser(client, "bob")).GetProperty("id").GetString()!;
        Assert.False(await client.GetFromJsonAsync<bool>("/api/account/isDeleteAllowed"));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync("/api/account/users/" + bobId)).StatusCode);

        // A second host with deletion turned on through configuration.
        using var allowing = new SecurityFactory { Settings = { ["UserManagement:IsUserDeletionAllowed"] = "true" } };
        client = allowing.Client(allowing.AdminId, Editor);
        bobId = (await CreateUser(client, "bob")).GetProperty("id").GetString()!;
        Assert.True(await client.GetFromJsonAsync<bool>("/api/account/isDeleteAllowed"));
        // The hub is opened before the delete so that the ForceLogout push to bob can be awaited.
        await using var hub = await allowing.ConnectHub(bobId);
        var loggedOut = new TaskCompletionSource();
        hub.On(nameof(Core.Web.SignalR.WebsocketMethodType.ForceLogout), () => loggedOut.TrySetResult());

        var deleted = await client.DeleteAsync("/api/account/users/" + bobId);
        Assert.Equal("bob", (await deleted.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("userName").GetString());
        await loggedOut.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Null(await allowing.Scoped<IAccountManager>().GetUserByIdAsync(bobId));
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("/api/account/users/" + bobId)).StatusCode);
    }

    [Fact]
    public async Task UserNameAndEmailAreUniqueExceptForTheSameUser()
    {
        using var factory = new SecurityFactory();
        var client = factory.Client(factory.AdminId, Editor);
        var bobId = (await CreateUser(client, "bob")).GetProperty("id").GetString();

        // Posts to /api/account/users/check{what}isunique and reads the bool body.
        async Task<bool> Check(string what, object body) =>
            await (await client.PostAsJsonAsync($"/api/account/users/check{what}isunique", body)).Content.ReadFromJsonAsync<bool>();

        // The check ignores case: admin may not take BOB because bob already holds it.
        Assert.False(await Check("username", new { id = factory.AdminId, userName = "BOB" }));
        Assert.True(await Check("username", new { id = bobId, userName = "bob" }));
        // Without an id every user counts, so bob's email is taken.
        Assert.False(await Check("email", new { email = "bob@example.com" }));
        Assert.True(await Check("email", new { id = bobId, email = "bob@example.com" }));
    }

    [Fact]
    public async Task SuperAdminIsSeededOnceWithUnprefixedPermissions()
    {
        using var factory = new SecurityFactory();
        // The host seeds the super administrator at start, so it is already initialized here.
        var initializer = factory.Scoped<ISuperAdminInitializerService>();
        Assert.True(initializer.IsSuperAdminInitialized());
        // A second call with another password is expected to leave the seeded password in place,
        // as checked below.
        await initializer.InitializeSuperAdminAsync("Other!123");

        var accountManager = factory.Scoped<IAccountManager>();
        var admin = (await accountManager.GetUserByIdAsync(factory.AdminId))!;
        Assert.True(await accountManager.CheckPasswordAsync(admin, SecurityFactory.AdminPassword));
        // Role claims and own claims together: the default permissions without the Permission:
        // prefix, compared in sorted order.
        var claims = await accountManager.GetUserAndRoleClaims(Guid.Parse(admin.Id));
        Assert.Equal(["core.profile.view", "core.roles.add", "core.roles.delete", "core.roles.edit", "core.roles.view",
            "core.users.add", "core.users.delete", "core.users.edit", "core.users.view"], claims.Select(c => c.Value).Order());
    }

    [Theory]
    [InlineData("", "Passwords must be at least 6 characters.")]
    [InlineData("Ab1!", "Passwords must be at least 6 characters.")]
    [InlineData("Abc:12", "Passwords must have at least one non alphanumeric character.")]
    [InlineData("Abc!de", "Passwords must have at least one digit ('0'-'9').")]
    [InlineData("abc!12", "Passwords must have at least one uppercase ('A'-'Z').")]
    [InlineData("ADMIN!123", null)]
    public async Task SuperAdminPasswordRules(string password, string? error)
    {
        // Null is passed for all four dependencies, so ValidatePasswordAsync is expected to use
        // none of them.
        var initializer = new SuperAdminInitializerService(null!, null!, null!, null!);
        var (succeeded, errors) = await initializer.ValidatePasswordAsync(password);
        if (error == null)
        {
            Assert.True(succeeded);
            // A valid password is also set as SuperAdmin:Password on a new host, and the seeded
            // admin must accept it.
            using var factory = new SecurityFactory { Settings = { ["SuperAdmin:Password"] = password } };
            var accountManager = factory.Scoped<IAccountManager>();
            Assert.True(await accountManager.CheckPasswordAsync((await accountManager.GetUserByIdAsync(factory.AdminId))!, password));
            return;
        }
        Assert.False(succeeded);
        // Each failing case expects exactly its one message, the empty string included.
        Assert.Equal([error], errors);
        Assert.True((await initializer.ValidatePasswordAsync("Abc!12")).Succeeded);
    }
}
