/*
 * Writes audit entries as rows of the core database, using one new context per call and saving
 * synchronously. An event type is a record wrapping its name, so instances with equal names
 * compare equal.
 */
using System.Text.Json;
using EvreNia.Core.Entities;
using EvreNia.Core.EntityFramework;

namespace EvreNia.Core.AuditLogging;

public record AuditLogEventType(string Name)
{
    public static AuditLogEventType Create(string name) => new(name);
}

public interface IAuditLogService
{
    void CreateLog(AuditLogEventType eventType, string message, string? userId = null, object? obj = null,
        string? createdByCustomLocation = null);
}

/// <summary>
/// Stores each audit entry as a row of the core database.
/// </summary>
public class AuditLogService : IAuditLogService
{
    private readonly IDomainSpecificDbContextFactory<ICoreDbContext> _dbContextFactory;

    public AuditLogService(IDomainSpecificDbContextFactory<ICoreDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public void CreateLog(AuditLogEventType eventType, string message, string? userId = null, object? obj = null,
        string? createdByCustomLocation = null)
    {
        // The context belongs to this call and is disposed on return, so the save writes only this
        // row and none of the caller's pending changes.
        using var db = _dbContextFactory.CreateDbContext();
        // obj becomes JSON with System.Text.Json defaults; CreatedDate uses DateTime.UtcNow, not
        // an injected clock.
        db.AuditLogs.Add(new AuditLog
        {
            EventType = eventType.Name,
            Message = message,
            UserId = userId,
            Data = obj == null ? null : JsonSerializer.Serialize(obj),
            CreatedByCustomLocation = createdByCustomLocation,
            CreatedDate = DateTime.UtcNow
        });
        db.SaveChanges();
    }
}
