/*
 * Maintenance notice settings: lead times in hours and in minutes, and a message file name.
 */
namespace EvreNia.Core.Maintenance;

public class MaintenanceOptions
{
    public int ShowPlannedMaintenanceHoursBefore { get; set; }
    public int WarnUsersMinutesBeforeMaintenance { get; set; }
    public string MaintenanceMessageFileName { get; set; } = null!;
}
