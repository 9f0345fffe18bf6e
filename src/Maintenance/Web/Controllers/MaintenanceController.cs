/*
 * Exposes an HTTP API for planning, showing, canceling, starting and ending maintenance windows
 * stored as MaintenanceEvent rows. An event moves from planned to started to finished, or is
 * canceled while it has not started. Each change is saved through a fresh database context and
 * broadcast to all users over ISignalR. Starting and ending also write the maintenance message, or
 * an empty string, to the file named in MaintenanceOptions. The status queries and the planning
 * check look only at the most recent event, found by GetLastMaintenanceEventAsync. Every action
 * needs the core.maintainer permission policy except the anonymous status query.
 */
using EvreNia.Core.Abstractions;
using EvreNia.Core.Entities;
using EvreNia.Core.EntityFramework;
using EvreNia.Core.Maintenance;
using EvreNia.Core.Web.Maintenance.Web.ViewModel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace EvreNia.Core.Web.Maintenance.Web.Controllers;

[Authorize("Permission:core.maintainer")]
[Route("api/[controller]")]
[ApiController]
public class MaintenanceController : ControllerBase
{
    private readonly IDomainSpecificDbContextFactory<ICoreDbContext> _dbContextFactory;
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly ISignalR _signalR;
    private readonly IOptions<MaintenanceOptions> _maintenanceOptions;

    public MaintenanceController(
        IDomainSpecificDbContextFactory<ICoreDbContext> dbContextFactory,
        IDateTimeProvider dateTimeProvider,
        ISignalR signalR,
        IOptions<MaintenanceOptions> maintenanceOptions)
    {
        _dbContextFactory = dbContextFactory;
        _dateTimeProvider = dateTimeProvider;
        _signalR = signalR;
        _maintenanceOptions = maintenanceOptions;
    }

    /// <summary>
    /// Shows the last event to anyone while it is not finished and has either started or, if not
    /// canceled, come within ShowPlannedMaintenanceHoursBefore of its planned start; otherwise
    /// returns 204. Example: with a planned start of 12:00 UTC and a setting of 24 hours, the event
    /// becomes visible at 12:00 UTC the day before.
    /// </summary>
    [HttpGet]
    [AllowAnonymous]
    public async Task<IActionResult> GetMaintenanceStatusAsync()
    {
        var maintenanceEvent = await GetLastMaintenanceEventAsync();
        if (maintenanceEvent is not null)
        {
            if (maintenanceEvent.FinishedDate is null)
            {
                // AddHours with the negated option moves the planned start earlier, which gives
                // the moment the event starts being shown.
                if (maintenanceEvent.StartedDate is not null ||
                    (_dateTimeProvider.UtcNow >= maintenanceEvent.PlannedStartDate.AddHours(-_maintenanceOptions.Value
                        .ShowPlannedMaintenanceHoursBefore) && maintenanceEvent.CanceledDate is null))
                {
                    return Ok(new
                    {
                        maintenanceEvent.Id,
                        maintenanceEvent.PlannedStartDate,
                        maintenanceEvent.Message,
                        maintenanceEvent.StartedDate,
                        _maintenanceOptions.Value.WarnUsersMinutesBeforeMaintenance,
                        _maintenanceOptions.Value.ShowPlannedMaintenanceHoursBefore
                    });
                }
            }
        }

        return NoContent();
    }

    /// <summary>
    /// Always returns 200. The body is empty when there are no events, holds only the message once
    /// the last event has finished or been canceled, and otherwise holds its id, dates and message.
    /// </summary>
    [HttpGet("last")]
    public async Task<IActionResult> GetLastMaintenanceStatusAsync()
    {
        var maintenanceEvent = await GetLastMaintenanceEventAsync();
        if (maintenanceEvent is null)
        {
            return Ok();
        }

        if (maintenanceEvent.FinishedDate is not null || maintenanceEvent.CanceledDate is not null)
        {
            return Ok(new
            {
                maintenanceEvent.Message
            });
        }
        return Ok(new
        {
            maintenanceEvent.Id,
            maintenanceEvent.PlannedStartDate,
            maintenanceEvent.Message,
            maintenanceEvent.StartedDate,
        });
    }

    [HttpPut]
    public async Task<IActionResult> CreateMaintenanceAsync([FromBody] CreateMaintenanceCommand command)
    {
        var maintenanceEvent = await GetLastMaintenanceEventAsync();
        if (maintenanceEvent is not null)
        {
            // A new plan is refused while the last event is running, or still planned (neither
            // started, canceled nor ended). A finished or canceled last event allows one.
            if ((maintenanceEvent.StartedDate is not null && maintenanceEvent.FinishedDate is null) ||
                (maintenanceEvent.CanceledDate is null && maintenanceEvent.StartedDate is null && maintenanceEvent.FinishedDate is null))
            {
                return Conflict();
            }
        }

        // PlannedStartDate must be set, because .Value throws InvalidOperationException on an
        // empty nullable. ToUniversalTime treats an Unspecified-kind date as local time.
        maintenanceEvent = new MaintenanceEvent
        {
            PlannedStartDate = command.PlannedStartDate!.Value.ToUniversalTime(),
            Message = command.Message
        };

        using var db = _dbContextFactory.CreateDbContext();
        db.MaintenanceEvents.Add(maintenanceEvent);

        // The save and the broadcast start together and are awaited through WhenAll. If the save
        // throws, the exception surfaces once both tasks finish, by which time clients may already
        // have been notified.
        var dbSaveTask = db.SaveChangesAsync();
        var maintenanceEventDto = maintenanceEvent.MapToDto();
        // The DTO carries the same two option values that GetMaintenanceStatusAsync returns.
        maintenanceEventDto.WarnUsersMinutesBeforeMaintenance = _maintenanceOptions.Value.WarnUsersMinutesBeforeMaintenance;
        maintenanceEventDto.ShowPlannedMaintenanceHoursBefore = _maintenanceOptions.Value.ShowPlannedMaintenanceHoursBefore;
        var signalRTask =
            _signalR.SendToAllUsersAsync("NotifyAboutPlannedMaintenancePlanned", default, maintenanceEventDto);
        await Task.WhenAll(dbSaveTask, signalRTask);

        // Id is read only after the save has completed.
        return Ok(maintenanceEvent.Id);
    }

    /// <summary>
    /// Cancels the event instead of removing the row, by setting CanceledDate. An unknown id still
    /// returns 200, and a started event returns 409. Calling this again on a canceled event resets
    /// CanceledDate to now and broadcasts again.
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteMaintenanceAsync(int id)
    {
        using var db = _dbContextFactory.CreateDbContext();
        var maintenanceEvent = await db.MaintenanceEvents
            .FirstOrDefaultAsync(i => i.Id == id);
        if (maintenanceEvent is not null)
        {
            if (maintenanceEvent.StartedDate is not null)
            {
                return Conflict();
            }

            maintenanceEvent.CanceledDate = _dateTimeProvider.UtcNow;

            var dbSaveTask = db.SaveChangesAsync();
            var signalRTask = _signalR
                .SendToAllUsersAsync("NotifyAboutPlannedMaintenanceDeleted");

            await Task.WhenAll(dbSaveTask, signalRTask);
        }

        return Ok();
    }

    [HttpPost("start/{id}")]
    public async Task<IActionResult> StartMaintenanceAsync(int id,
        [FromServices] IFileSystemRepository fileSystem)
    {
        using var db = _dbContextFactory.CreateDbContext();
        var maintenanceEvent = await db.MaintenanceEvents
            .FirstOrDefaultAsync(i => i.Id == id);
        if (maintenanceEvent is null)
        {
            return NotFound();
        }

        // StartedDate is set only once. Repeat calls return 200 without saving, broadcasting or
        // writing the file.
        if (maintenanceEvent.StartedDate is null)
        {
            maintenanceEvent.StartedDate = _dateTimeProvider.UtcNow;
            var dbSaveTask = db.SaveChangesAsync();
            var signalRTask = _signalR
                .SendToAllUsersAsync("NotifyAboutPlannedMaintenanceStarted", default, maintenanceEvent.MapToDto());

            // Writes the event's message to the file named by MaintenanceMessageFileName;
            // EndMaintenanceAsync later writes an empty string under the same file name.
            var fileTask = fileSystem.SaveToFileAsync(_maintenanceOptions.Value.MaintenanceMessageFileName,
                maintenanceEvent.Message,
                "Maintenance");

            await Task.WhenAll(dbSaveTask, signalRTask, fileTask);
        }

        return Ok();
    }

    /// <summary>
    ///     Since we are interested in only one record created for any planned maintenance, re-entering the endpoint is
    ///     prohibited.
    /// </summary>
    [HttpPost("end/{id}")]
    public async Task<IActionResult> EndMaintenanceAsync(int id,
        [FromServices] IFileSystemRepository fileSystem)
    {
        using var db = _dbContextFactory.CreateDbContext();
        var maintenanceEvent = await db.MaintenanceEvents
            .FirstOrDefaultAsync(i => i.Id == id);
        if (maintenanceEvent is null)
        {
            return NotFound();
        }

        // FinishedDate is set only once, so later calls return 200, change nothing and keep the
        // first end time.
        if (maintenanceEvent.FinishedDate is null)
        {
            maintenanceEvent.FinishedDate = _dateTimeProvider.UtcNow;
            var dbSaveTask = db.SaveChangesAsync();
            var signalRTask = _signalR.SendToAllUsersAsync("NotifyAboutPlannedMaintenanceFinished");
            var fileTask = fileSystem.SaveToFileAsync(_maintenanceOptions.Value.MaintenanceMessageFileName,
                string.Empty,
                "Maintenance");
            await Task.WhenAll(dbSaveTask, signalRTask, fileTask);
        }

        return Ok();
    }

    /// <summary>
    /// Treats the event with the highest Id as the most recent. Awaiting inside the using block
    /// keeps the context alive until the query completes; the returned entity then belongs to a
    /// disposed context, so callers only read from it.
    /// </summary>
    private async Task<MaintenanceEvent?> GetLastMaintenanceEventAsync()
    {
        using var db = _dbContextFactory.CreateDbContext();
        return await db.MaintenanceEvents
            .OrderByDescending(e => e.Id)
            .FirstOrDefaultAsync();
    }
}
