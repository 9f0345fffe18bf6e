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
    /// Nullable so that Required refuses a request that omits it.
    /// </summary>
    [Required]
    public DateTime? PlannedStartDate { get; set; }
}
