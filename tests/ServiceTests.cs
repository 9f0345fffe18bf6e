/*
 * Integration tests for the host's smaller features: system info and feature flags, thread status,
 * the hub, file download tokens, tokens in the query string, and Swagger security marks. They also
 * run the endpoint report tool and check the rules that decide whether an endpoint counts as
 * protected. Most tests start their own SecurityFactory. The report runs as a separate process,
 * and the protection rules need no host.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using EvreNia.Core.Abstractions;
using EvreNia.Core.Entities;
using EvreNia.Core.User;
using EvreNia.Core.Web.EndpointValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EvreNia.Core.Web.Tests;

public class ServiceTests
{
    [Fact]
    public async Task SystemInfoReadsVersionFileAndFeatureFlags()
    {
        // These settings become configuration before the host starts, so the flags endpoint sees
        // Beta on and Old off.
        using var factory = new SecurityFactory { Settings = { ["FeatureManagement:Beta"] = "true", ["FeatureManagement:Old"] = "false" } };
        var client = factory.CreateClient();
        var versionFile = Path.Combine(AppContext.BaseDirectory, "version.json");

        // Without version.json beside the test binaries, versionInfo is null. The same host
        // answers differently once the file is written, so the file is not read only at start.
        Assert.Equal(JsonValueKind.Null, (await client.GetFromJsonAsync<JsonElement>("/api/systeminfo")).GetProperty("versionInfo").ValueKind);
        await File.WriteAllTextAsync(versionFile, """{"branch": "main", "commitHash": "0123456789abcdef", "commitDate": "2026-12-01T10:00:00Z"}""");
        try
        {
            var version = (await client.GetFromJsonAsync<JsonElement>("/api/systeminfo")).GetProperty("versionInfo");
            // shortHash is the first seven characters of commitHash.
            Assert.Equal(("main", "0123456"), (version.GetProperty("branch").GetString(), version.GetProperty("shortHash").GetString()));
        }
        finally
        {
            // Deleted in finally so that a failing assert does not leave the file behind for other
            // tests in the same folder.
            File.Delete(versionFile);
        }

        var flags = await client.GetFromJsonAsync<Dictionary<string, bool>>("/api/systeminfo/featureSettings");
        Assert.Equal(new Dictionary<string, bool> { ["Beta"] = true, ["Old"] = false }, flags);
    }

    [Fact]
    public async Task ThreadStatusNeedsMaintainer()
    {
        using var factory = new SecurityFactory();
        // Even the admin's id with core.users.view is refused; core.maintainer opens the endpoint.
        Assert.Equal(HttpStatusCode.Forbidden, (await factory.Client(factory.AdminId, "core.users.view").GetAsync("/api/thread/status")).StatusCode);
        var status = await factory.Client("maintainer", "core.maintainer").GetFromJsonAsync<JsonElement>("/api/thread/status");
        Assert.True(status.GetProperty("threadPool").GetProperty("workerThreads").GetProperty("maxThreads").GetInt32() > 0);
        // No task is running on the first scheduler when nothing has been queued.
        Assert.Equal(0, status.GetProperty("evreNiaTaskSchedulers")[0].GetProperty("runningTaskCount").GetInt32());
    }

    /// <summary>
    /// Records hub connects and disconnects as +id and -id, under a lock because hub events can run
    /// concurrently.
    /// </summary>
    private class RecordingOnlineUsers : IOnlineUsersRepository
    {
        public List<string> Calls { get; } = new();
        public void AddUser(string userId) { lock (Calls) Calls.Add("+" + userId); }
        public void RemoveUser(string userId) { lock (Calls) Calls.Add("-" + userId); }
    }

    [Fact]
    public async Task HubBroadcastsAnswersTopicsAndAddressesUsersBySub()
    {
        var onlineUsers = new RecordingOnlineUsers();
        using var factory = new SecurityFactory { ConfigureServices = s => s.AddSingleton<IOnlineUsersRepository>(onlineUsers) };
        var first = await factory.ConnectHub("u1");
        await using var second = await factory.ConnectHub("u2");
        var message = new TaskCompletionSource<string>();
        second.On<string, int, string>("Message", (user, type, text) => message.TrySetResult($"{user} {type} {text}"));
        var pings = new List<string>();
        var broadcast = new TaskCompletionSource();
        second.On<string>("Ping", text => { pings.Add(text); broadcast.TrySetResult(); });

        // Messages are addressed by the sub claim. The receiver gets the sender, a type of 0 and
        // the text.
        await first.InvokeAsync("SendMessage", "u2", "hello");
        Assert.Equal("u1 0 hello", await message.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // An unknown message type gets a null answer rather than an error.
        Assert.Null(await first.InvokeAsync<object?>("ReceiveGenericMessageAsync", "Unknown", "x"));

        var signalR = factory.Scoped<ISignalR>();
        // The private ping goes to u1 only, so the second connection records just the broadcast.
        await signalR.SendToUserAsync("u1", "Ping", default, "private");
        await signalR.SendToAllUsersAsync("Ping", default, "all");
        await broadcast.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(["all"], pings);

        await first.DisposeAsync();
        // Disconnects are reported asynchronously, so this waits up to five seconds for three
        // calls. An ordinal sort fixes the order, giving +u1, +u2, -u1 because + sorts before -.
        for (var i = 0; i < 50 && onlineUsers.Calls.Count < 3; i++)
        {
            await Task.Delay(100);
        }
        Assert.Equal(["+u1", "+u2", "-u1"], onlineUsers.Calls.Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task FileDownloadTokenSignsInAsItsUserUntilItExpires()
    {
        using var factory = new SecurityFactory();
        Guid valid = Guid.NewGuid(), expired = Guid.NewGuid();
        using (var db = factory.CreateDb())
        {
            // One token is valid for another hour and one has already expired; both belong to the
            // seeded admin.
            db.FileDownloadTokens.Add(new FileDownloadToken { Id = valid, UserId = factory.AdminId, ExpirationDate = DateTime.UtcNow.AddHours(1) });
            db.FileDownloadTokens.Add(new FileDownloadToken { Id = expired, UserId = factory.AdminId, ExpirationDate = DateTime.UtcNow.AddHours(-1) });
            await db.SaveChangesAsync();
        }
        var client = factory.CreateClient();
        async Task<HttpStatusCode> Get(string token) => (await client.GetAsync("/api/account/users?fileDownloadToken=" + token)).StatusCode;

        // The admin's role holds core.users.view.
        Assert.Equal(HttpStatusCode.OK, await Get(valid.ToString()));
        // Expired, unknown and unparsable tokens all give 401.
        Assert.Equal(HttpStatusCode.Unauthorized, await Get(expired.ToString()));
        Assert.Equal(HttpStatusCode.Unauthorized, await Get(Guid.NewGuid().ToString()));
        Assert.Equal(HttpStatusCode.Unauthorized, await Get("not-a-guid"));
    }

    [Fact]
    public async Task QueryStringTokenIsUsedOnlyWithoutAuthorizationHeader()
    {
        using var factory = new SecurityFactory();
        var token = factory.Token("user-1", "core.users.view");
        var client = factory.CreateClient();

        // A token in access_token signs the request in even when another query parameter comes
        // first.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/account/users?x=1&access_token=" + token)).StatusCode);
        // A repeated access_token parameter is not used, so the request stays unauthenticated.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync($"/api/account/users?access_token={token}&access_token={token}")).StatusCode);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "invalid");
        // Once an Authorization header is present, the query token is ignored, even though the
        // header's token is invalid.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/account/users?access_token=" + token)).StatusCode);
    }

    [Fact]
    public async Task SwaggerMarksOnlyAuthorizedOperations()
    {
        using var factory = new SecurityFactory();
        var paths = (await factory.CreateClient().GetFromJsonAsync<JsonElement>("/swagger/v1/swagger.json")).GetProperty("paths");

        var users = paths.GetProperty("/api/Account/users").GetProperty("get");
        // Operations that need authorization list a 401 response and an oauth2 requirement;
        // anonymous operations get neither.
        Assert.True(users.GetProperty("responses").TryGetProperty("401", out _));
        Assert.Equal("Security", users.GetProperty("security")[0].GetProperty("oauth2")[0].GetString());
        var systemInfo = paths.GetProperty("/api/SystemInfo").GetProperty("get");
        Assert.False(systemInfo.GetProperty("responses").TryGetProperty("401", out _));
        Assert.False(systemInfo.TryGetProperty("security", out _));
    }

    [Fact]
    public async Task EndpointReportWritesTheServicesEndpoints()
    {
        var csv = Path.Combine(Directory.CreateTempSubdirectory("security-tests").FullName, "endpoints.csv");
        // Runs the report tool from the test output folder, passing the CSV path it writes to.
        using var report = Process.Start(new ProcessStartInfo("dotnet", ["EndpointReport.dll", csv]) { WorkingDirectory = AppContext.BaseDirectory })!;
        await report.WaitForExitAsync();

        Assert.Equal(0, report.ExitCode);
        var lines = await File.ReadAllLinesAsync(csv);
        // Rows are matched whole, so the column order and the empty trailing columns are checked
        // as well.
        Assert.Contains("EvreNia.Core.Web,ThreadController,GetThreadStatus,api/Thread/Status,Protected,Authorize on method,AuthorizeAttribute,,,Permission:core.maintainer,,,", lines);
        Assert.Contains("EvreNia.Core.Web,SystemInfoController,Get,api/SystemInfo,Not protected,,,,,,,,", lines);
    }

    [Fact]
    public void EndpointProtectionRules()
    {
        // Builds a result item from controller and action attributes and returns whether it is
        // protected, with the reason text.
        static (bool, string) Judge(Attribute[] controller, params Attribute[] action)
        {
            var item = new EndpointValidationResultItem { ControllerAttributes = controller, ActionAttributes = action };
            return (item.IsProtected(), item.ProtectionSource().Item1);
        }
        var authorize = new AuthorizeAttribute();
        var anonymous = new AllowAnonymousAttribute();
        var authorizedBy = new AuthorizedByAttribute("owner only");
        var open = new UnauthorizedAccessEnabledAttribute("public");

        // Authorize on the action outweighs AllowAnonymous on the controller.
        Assert.Equal((true, "Authorize on method"), Judge([anonymous], authorize));
        Assert.Equal((true, "Authorize on controller"), Judge([authorize]));
        // AllowAnonymous on the action, or next to Authorize on the controller, leaves the
        // endpoint unprotected with an empty reason.
        Assert.Equal((false, ""), Judge([authorize], anonymous));
        Assert.Equal((false, ""), Judge([authorize, anonymous]));
        // AuthorizedBy makes the endpoint protected again and reports its own text.
        Assert.Equal((true, "Authorized by: owner only"), Judge([authorize], anonymous, authorizedBy));
        // UnauthorizedAccessEnabled supplies the reason text. Beside AuthorizedBy on the action
        // the endpoint still counts as protected, while alone on the controller it does not.
        Assert.Equal((true, "Unauthorized access explicitly enabled on action, reason: public"), Judge([], authorizedBy, open));
        Assert.Equal((false, "Unauthorized access explicitly enabled on controller, reason: public"), Judge([open]));
        // AllowAnonymous on the action wins over Authorize on the same action.
        Assert.Equal((false, ""), Judge([], anonymous, authorize));
    }
}
