/*
 * Gives the current request's user id, read from the sub claim of the HttpContext's user.
 */
using EvreNia.Core.Security.Authentication;

namespace EvreNia.Core.User;

public interface ICurrentUserProvider
{
    string? UserId { get; }
}

/// <summary>
/// The user of the current request.
/// </summary>
public class HttpContextCurrentUserProvider : ICurrentUserProvider
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public HttpContextCurrentUserProvider(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Null outside a request, or when no sub claim is present.
    /// </summary>
    public string? UserId => _httpContextAccessor.HttpContext?.User.GetUserId();
}
