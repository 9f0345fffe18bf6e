/*
 * Resolves a download token to its user. A new core context loads the row whose Id equals the
 * token, and the row's expiry is compared with the injected clock. The result tells an unknown
 * token apart from an expired one.
 */
using EvreNia.Core.Abstractions;
using EvreNia.Core.EntityFramework;
using Microsoft.EntityFrameworkCore;

namespace EvreNia.Core.FileDownloadTokens;

public class FileDownloadTokenGetUserResult
{
    public bool IsFound { get; init; }
    public bool IsValid { get; init; }
    public string UserId { get; init; } = null!;
}

public interface IFileDownloadTokenService
{
    Task<FileDownloadTokenGetUserResult> GetUserByToken(Guid token);
}

/// <summary>
/// Looks up stored file download tokens: found when the row exists, valid until it expires.
/// </summary>
public class FileDownloadTokenService : IFileDownloadTokenService
{
    private readonly IDomainSpecificDbContextFactory<ICoreDbContext> _dbContextFactory;
    private readonly IDateTimeProvider _dateTimeProvider;

    public FileDownloadTokenService(IDomainSpecificDbContextFactory<ICoreDbContext> dbContextFactory,
        IDateTimeProvider dateTimeProvider)
    {
        _dbContextFactory = dbContextFactory;
        _dateTimeProvider = dateTimeProvider;
    }

    public async Task<FileDownloadTokenGetUserResult> GetUserByToken(Guid token)
    {
        using var db = _dbContextFactory.CreateDbContext();
        var row = await db.FileDownloadTokens.FirstOrDefaultAsync(t => t.Id == token);
        // Expiry is strict: an ExpirationDate equal to the clock's time is already invalid. With
        // no row, IsFound and IsValid are false and UserId is null.
        return new FileDownloadTokenGetUserResult
        {
            IsFound = row != null,
            IsValid = row != null && row.ExpirationDate > _dateTimeProvider.UtcNow,
            UserId = row?.UserId!
        };
    }
}
