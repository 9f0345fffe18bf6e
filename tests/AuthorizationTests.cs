/*
 * Checks how permission policies decide requests, both over HTTP through the test host and by
 * calling the authorization services directly. Each test builds its own SecurityFactory, so each
 * audit log starts empty. User builds principals in memory, while Client signs real bearer tokens.
 */
using System.Net;
using System.Security.Claims;
using EvreNia.Core.Web.Authorization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Xunit;

namespace EvreNia.Core.Web.Tests;

public class AuthorizationTests
{
    /// <summary>
    /// Builds an authenticated principal without a token. The sub claim user-1 comes first, then
    /// one permission claim per argument, and the Test authentication type makes the identity count
    /// as authenticated.
    /// </summary>
    private static ClaimsPrincipal User(params string[] permissions) => new(new ClaimsIdentity(
        permissions.Select(p => new Claim("permission", p)).Prepend(new Claim("sub", "user-1")), "Test"));

    [Fact]
    public async Task PermissionPoliciesAnswer401Or403AndAuditTheRefusal()
    {
        using var factory = new SecurityFactory();
        // No token gives 401, while a token lacking core.users.view gives 403; that second refusal
        // is the one expected in the audit log.
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.CreateClient().GetAsync("/api/account/users")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await factory.Client("user-1", "core.roles.view").GetAsync("/api/account/users")).StatusCode);
        using (var db = factory.CreateDb())
        {
            // Ordering by Id and taking the last row picks the newest audit entry.
            var audit = db.AuditLogs.OrderBy(a => a.Id).Last();
            Assert.Equal(("AuthorizationFailed", "Authorization failed for core.users.view"), (audit.EventType, audit.Message));
        }
        Assert.Equal(HttpStatusCode.OK, (await factory.Client("user-1", "core.users.view").GetAsync("/api/account/users")).StatusCode);
    }

    [Fact]
    public async Task ClaimsListNeedsUsersOrRolesView()
    {
        using var factory = new SecurityFactory();
        Assert.Equal(HttpStatusCode.Forbidden, (await factory.Client("user-1", "core.maintainer").GetAsync("/api/claims")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await factory.Client("user-1", "core.users.view").GetAsync("/api/claims")).StatusCode);
        var response = await factory.Client("user-1", "core.roles.view").GetAsync("/api/claims");
        Assert.Contains("\"name\":\"core.maintainer\"", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task HandlersGrantOnlyTheExactClaimOrNameWithResourceId()
    {
        using var factory = new SecurityFactory();
        var authorization = factory.Scoped<IAuthorizationService>();
        const string policy = "Permission:core.users.edit";

        Assert.True((await authorization.AuthorizeAsync(User("core.users.edit"), policy)).Succeeded);
        // Matching is exact and case-sensitive, so a differently cased claim and a shorter prefix
        // both fail.
        Assert.False((await authorization.AuthorizeAsync(User("Core.Users.Edit", "core.users"), policy)).Succeeded);
        // A claim of the form name|id grants only when the resource passed equals that id; with no
        // resource it does not count.
        Assert.True((await authorization.AuthorizeAsync(User("core.users.edit|7"), 7, policy)).Succeeded);
        Assert.False((await authorization.AuthorizeAsync(User("core.users.edit|7"), 8, policy)).Succeeded);
        Assert.False((await authorization.AuthorizeAsync(User("core.users.edit|7"), policy)).Succeeded);
    }

    [Fact]
    public async Task EvreNiaAuthorizationReturnsTheFunctionsResultOrRefuses()
    {
        using var factory = new SecurityFactory();
        var authorization = factory.Scoped<IEvreNiaAuthorizationService>();
        const string policy = "Permission:core.roles.edit";
        Task<IActionResult> Succeeded() => Task.FromResult<IActionResult>(new NoContentResult());

        // The delegate's result is returned only when the check passes. A wrong resource id yields
        // ForbidResult, and an unauthenticated identity yields ChallengeResult.
        Assert.IsType<NoContentResult>(await authorization.AuthorizeAsync(User("core.roles.edit|3"), 3, policy, Succeeded));
        Assert.IsType<ForbidResult>(await authorization.AuthorizeAsync(User("core.roles.edit|4"), 3, policy, Succeeded));
        Assert.IsType<ChallengeResult>(await authorization.AuthorizeAsync(new ClaimsPrincipal(new ClaimsIdentity()), 3, policy, Succeeded));
    }
}
