/*
 * Exercises the maintenance lifecycle over HTTP: planning, deleting, starting and ending an event,
 * the hub notices each step sends, and the message file written while maintenance runs. It also
 * checks how the current time decides which requests conflict and when status is shown. The second
 * test swaps in FixedClock so time can be moved by hand.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using EvreNia.Core.Abstractions;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EvreNia.Core.Web.Tests;

public class MaintenanceTests
{
    /// <summary>
    /// Registered as a singleton, so changes the test makes to UtcNow are seen by the service.
    /// </summary>
    private class FixedClock : IDateTimeProvider
    {
        public DateTime UtcNow { get; set; }
    }

    private static async Task<HttpStatusCode> Plan(HttpClient client, DateTime start) =>
        (await client.PutAsJsonAsync("/api/maintenance", new { message = "Upgrade", plannedStartDate = start })).StatusCode;

    private static async Task<HttpStatusCode> Post(HttpClient client, string path) =>
        (await client.PostAsync("/api/maintenance/" + path, null)).StatusCode;

    [Fact]
    public async Task MaintenanceIsPlannedStartedAndEndedWithNotices()
    {
        using var factory = new SecurityFactory();
        var client = factory.Client("maintainer", "core.maintainer");
        await using var hub = await factory.ConnectHub("someone");
        var notices = new List<string>();
        // Hub callbacks can run on other threads, so additions to the list are locked.
        void Record(string notice) { lock (notices) notices.Add(notice); }
        hub.On<JsonElement>("NotifyAboutPlannedMaintenancePlanned", e => Record("Planned " + e.GetProperty("message")));
        hub.On("NotifyAboutPlannedMaintenanceDeleted", () => Record("Deleted"));
        hub.On<JsonElement>("NotifyAboutPlannedMaintenanceStarted", e => Record("Started " + e.GetProperty("id")));
        hub.On("NotifyAboutPlannedMaintenanceFinished", () => Record("Finished"));
        // With nothing planned, the anonymous status endpoint answers 204.
        Assert.Equal(HttpStatusCode.NoContent, (await factory.CreateClient().GetAsync("/api/maintenance")).StatusCode);

        Assert.Equal(HttpStatusCode.OK, await Plan(client, DateTime.UtcNow.AddHours(1)));
        var status = await factory.CreateClient().GetFromJsonAsync<JsonElement>("/api/maintenance");
        // The plan sends no warning period, yet status reports 15 minutes.
        Assert.Equal(("Upgrade", 15), (status.GetProperty("message").GetString(), status.GetProperty("warnUsersMinutesBeforeMaintenance").GetInt32()));
        // Ids start at 1 in the fresh database, so the first plan is 1 and the plan made after
        // deleting it is 2.
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync("/api/maintenance/1")).StatusCode);

        Assert.Equal(HttpStatusCode.OK, await Plan(client, DateTime.UtcNow.AddHours(1)));
        Assert.Equal(2, (await client.GetFromJsonAsync<JsonElement>("/api/maintenance/last")).GetProperty("id").GetInt32());
        Assert.Equal(HttpStatusCode.OK, await Post(client, "start/2"));
        var messageFile = Path.Combine(factory.DataPath, "Maintenance", "maintenance.txt");
        Assert.Equal("Upgrade", await File.ReadAllTextAsync(messageFile));
        Assert.Equal(HttpStatusCode.OK, await Post(client, "end/2"));
        // Ending maintenance empties the message file.
        Assert.Equal("", await File.ReadAllTextAsync(messageFile));
        Assert.False((await client.GetFromJsonAsync<JsonElement>("/api/maintenance/last")).TryGetProperty("id", out _));

        // Notices arrive asynchronously, so this polls up to 100 times at 100 ms until all five
        // are in.
        for (var i = 0; i < 100 && notices.Count < 5; i++)
        {
            await Task.Delay(100);
        }
        Assert.Equal(["Planned Upgrade", "Deleted", "Planned Upgrade", "Started 2", "Finished"], notices);
    }

    [Fact]
    public async Task ConflictsAndTheDisplayWindowFollowTheEventsState()
    {
        var clock = new FixedClock { UtcNow = new DateTime(2030, 1, 1, 10, 0, 0, DateTimeKind.Utc) };
        using var factory = new SecurityFactory { ConfigureServices = s => s.AddSingleton<IDateTimeProvider>(clock) };
        var client = factory.Client("maintainer", "core.maintainer");
        async Task<HttpStatusCode> Status() => (await client.GetAsync("/api/maintenance")).StatusCode;

        // Planned at 10:00 for 15:00, the event is not shown yet. At 11:00, four hours before the
        // start, status answers 200.
        Assert.Equal(HttpStatusCode.OK, await Plan(client, clock.UtcNow.AddHours(5)));
        Assert.Equal(HttpStatusCode.NoContent, await Status());
        clock.UtcNow = clock.UtcNow.AddHours(1);
        Assert.Equal(HttpStatusCode.OK, await Status());
        // While an event is planned, a second plan conflicts.
        Assert.Equal(HttpStatusCode.Conflict, await Plan(client, clock.UtcNow));

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync("/api/maintenance/1")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, await Status());
        Assert.Equal(HttpStatusCode.OK, await Post(client, "start/1"));
        Assert.Equal(HttpStatusCode.OK, await Status());
        Assert.Equal(HttpStatusCode.Conflict, await Plan(client, clock.UtcNow));
        // A started event cannot be deleted, and planning while it runs also conflicts.
        Assert.Equal(HttpStatusCode.Conflict, (await client.DeleteAsync("/api/maintenance/1")).StatusCode);

        Assert.Equal(HttpStatusCode.OK, await Post(client, "end/1"));
        Assert.Equal(HttpStatusCode.NoContent, await Status());
        // After ending, a new plan (id 2) is accepted. Ending it straight from planned also
        // succeeds and frees the slot again.
        Assert.Equal(HttpStatusCode.OK, await Plan(client, clock.UtcNow));
        Assert.Equal(HttpStatusCode.OK, await Post(client, "end/2"));
        Assert.Equal(HttpStatusCode.OK, await Plan(client, clock.UtcNow));
        Assert.Equal(HttpStatusCode.NotFound, await Post(client, "start/9"));
    }
}
