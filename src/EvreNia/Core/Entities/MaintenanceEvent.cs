/*
 * Maintenance event entity plus the smaller DTO that is sent to clients.
 */
namespace EvreNia.Core.Entities;

public class MaintenanceEvent
{
    public int Id { get; set; }
    public DateTime PlannedStartDate { get; set; }
    public string Message { get; set; } = null!;
    public DateTime? StartedDate { get; set; }
    public DateTime? FinishedDate { get; set; }
    public DateTime? CanceledDate { get; set; }

    /// <summary>
    /// Copies only the id, planned start, message and start date; the finish and cancel dates are
    /// left out, and the two warning fields stay 0 unless they are set afterwards.
    /// </summary>
    public MaintenanceEventDto MapToDto() => new()
    {
        Id = Id,
        PlannedStartDate = PlannedStartDate,
        Message = Message,
        StartedDate = StartedDate
    };
}

/// <summary>
/// What hub clients are told of a maintenance event.
/// </summary>
public class MaintenanceEventDto
{
    public int Id { get; set; }
    public DateTime PlannedStartDate { get; set; }
    public string Message { get; set; } = null!;
    public DateTime? StartedDate { get; set; }
    public int WarnUsersMinutesBeforeMaintenance { get; set; }
    public int ShowPlannedMaintenanceHoursBefore { get; set; }
}
