using System.Security.Claims;
using EvreNia.Core.EntityFramework;
using Microsoft.EntityFrameworkCore;

namespace EvreNia.Core.Security.Authentication;

public static class ClaimsPrincipalExtensions
{
    /// <summary>
    /// The value of the "sub" claim.
    /// </summary>
    public static string? GetUserId(this ClaimsPrincipal principal) => principal.FindFirst("sub")?.Value;
}

public interface ITokensUnitOfWork
{
    Task RevokeUserTokens(string userId);
}

/// <summary>
/// Revokes the tokens this service stores for a user: its file download tokens.
/// </summary>
public class TokensUnitOfWork : ITokensUnitOfWork
{
    private readonly IDomainSpecificDbContextFactory<ICoreDbContext> _dbContextFactory;

    public TokensUnitOfWork(IDomainSpecificDbContextFactory<ICoreDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public async Task RevokeUserTokens(string userId)
    {
        using var db = _dbContextFactory.CreateDbContext();
        await db.FileDownloadTokens.Where(t => t.UserId == userId).ExecuteDeleteAsync();
    }
}
