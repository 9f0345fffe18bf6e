/*
 * The EF Core model for the core: Identity's user and role tables plus maintenance events, audit
 * logs and download tokens, exposed through ICoreDbContext. CoreDbContextFactory builds a new
 * SQLite context on each call from a named connection string, and callers such as the audit and
 * token services dispose it after one unit of work.
 */
using EvreNia.Core.Entities;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace EvreNia.Core.EntityFramework;

public interface ICoreDbContext : IDisposable
{
    /// <summary>
    /// IdentityDbContext's own Users set satisfies this member.
    /// </summary>
    DbSet<ApplicationUser> Users { get; }
    DbSet<MaintenanceEvent> MaintenanceEvents { get; }
    DbSet<AuditLog> AuditLogs { get; }
    DbSet<FileDownloadToken> FileDownloadTokens { get; }
    int SaveChanges();
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}

public class CoreDbContext : IdentityDbContext<ApplicationUser, ApplicationRole, string>, ICoreDbContext
{
    public CoreDbContext(DbContextOptions<CoreDbContext> options) : base(options)
    {
    }

    public DbSet<MaintenanceEvent> MaintenanceEvents { get; set; } = null!;
    public DbSet<AuditLog> AuditLogs { get; set; } = null!;
    public DbSet<FileDownloadToken> FileDownloadTokens { get; set; } = null!;
}

public interface IDomainSpecificDbContextFactory<out T>
{
    T CreateDbContext(string connectionStringName = "Default");
}

/// <summary>
/// Makes a new core context on the named connection string of the configuration.
/// </summary>
public class CoreDbContextFactory : IDomainSpecificDbContextFactory<ICoreDbContext>
{
    private readonly IConfiguration _configuration;

    public CoreDbContextFactory(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public ICoreDbContext CreateDbContext(string connectionStringName = "Default")
    {
        // GetConnectionString reads ConnectionStrings:<name> from configuration, and a name that
        // is not configured gives null here.
        var options = new DbContextOptionsBuilder<CoreDbContext>()
            .UseSqlite(_configuration.GetConnectionString(connectionStringName))
            .Options;
        return new CoreDbContext(options);
    }
}

public interface IDbConnectionFactory
{
}

public class DbConnectionFactory : IDbConnectionFactory
{
}
