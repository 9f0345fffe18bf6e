using System;
using System.ComponentModel.DataAnnotations;

namespace EvreNia.Core.Web.Maintenance.Web.ViewModel;

/// <summary>
/// Input for scheduling a maintenance event.
/// </summary>
public class CreateMaintenanceCommand
{
    [Required]
    public string Message { get; set; } = null!;

    /// <summary>
    /// Required has no effect on a non-nullable DateTime; an omitted value binds as the default
    /// date.
    /// </summary>
    [Required]
    public DateTime PlannedStartDate { get; set; }
}
