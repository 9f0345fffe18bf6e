/*
 * One audit row: the event name, the message, an optional user and JSON data, and its UTC creation
 * time.
 */
namespace EvreNia.Core.Entities;

public class AuditLog
{
    public int Id { get; set; }
    public string EventType { get; set; } = null!;
    public string Message { get; set; } = null!;
    public string? UserId { get; set; }
    public string? Data { get; set; }
    public string? CreatedByCustomLocation { get; set; }
    public DateTime CreatedDate { get; set; }
}
