/*
 * Registers an ASP.NET Core authentication scheme that signs a user in from a download token
 * passed in the query string. The extension methods add the handler under a given scheme name,
 * which defaults to "FileDownloadToken". On each request, HandleAuthenticateAsync reads the token
 * through GetToken, parses it as a GUID and asks IFileDownloadTokenService for the owning user.
 * For a token that is found and valid, it builds a principal whose claims come from
 * IAccountManager. FileDownloadTokenAuthOptions supplies the name of the query-string key.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using EvreNia.Core.EntityFramework;
using EvreNia.Core.FileDownloadTokens;
using EvreNia.Core.Web.Account;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace EvreNia.Core.Web.FileDownloadTokens;

public static class FileDownloadTokenAuthenticationExtensions
{
    public static AuthenticationBuilder AddFileDownloadToken(
        this AuthenticationBuilder builder,
        Action<FileDownloadTokenAuthOptions> configureOptions)
    {
        return builder.AddFileDownloadToken("FileDownloadToken", configureOptions);
    }

    public static AuthenticationBuilder AddFileDownloadToken(
        this AuthenticationBuilder builder,
        string authenticationScheme,
        Action<FileDownloadTokenAuthOptions> configureOptions)
    {
        return builder.AddScheme<FileDownloadTokenAuthOptions, FileDownloadTokenAuthenticationHandler>(
            authenticationScheme, configureOptions);
    }
}

public class FileDownloadTokenAuthenticationHandler : AuthenticationHandler<FileDownloadTokenAuthOptions>
{
    private readonly IAccountManager _accountManager;
    private readonly IDomainSpecificDbContextFactory<ICoreDbContext> _dbContextFactory;
    private readonly IFileDownloadTokenService _fileDownloadTokenService;

    public FileDownloadTokenAuthenticationHandler(
        IOptionsMonitor<FileDownloadTokenAuthOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        ISystemClock clock,
        IFileDownloadTokenService fileDownloadTokenService,
        IAccountManager accountManager,
        IDomainSpecificDbContextFactory<ICoreDbContext> dbContextFactory)
        : base(options, logger, encoder, clock)
    {
        _fileDownloadTokenService = fileDownloadTokenService;
        _accountManager = accountManager;
        _dbContextFactory = dbContextFactory;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var fileDownloadToken = GetToken();
        // No token means this scheme does not apply, so NoResult leaves the request
        // unauthenticated by this scheme instead of recording a failure.
        if (string.IsNullOrEmpty(fileDownloadToken))
        {
            return AuthenticateResult.NoResult();
        }

        // A malformed value fails before any lookup. Every failure path returns the same "Invalid
        // token" message, so the response does not show which check rejected the token.
        if (!Guid.TryParse(fileDownloadToken, out var tokenId))
        {
            return AuthenticateResult.Fail("Invalid token");
        }

        var userResult = await _fileDownloadTokenService.GetUserByToken(tokenId);
        if (!userResult.IsFound)
        {
            Logger.LogWarning("Token not found in FileDownloadTokenAuthenticationHandler");
            return AuthenticateResult.Fail("Invalid token");
        }

        // A token that is found can still be rejected when IsValid is false; that case falls
        // through to the warning and failure below.
        if (userResult.IsValid)
        {
            var principal = await BuildPrincipal(Scheme.Name, userResult, Options.ClaimsIssuer
                                                                          ?? "FileDownloadToken");
            var ticket = new AuthenticationTicket(principal, Scheme.Name);
            return AuthenticateResult.Success(ticket);
        }

        Logger.LogWarning("Token not valid in FileDownloadTokenAuthenticationHandler");
        return AuthenticateResult.Fail("Invalid token");
    }

    private async Task<ClaimsPrincipal> BuildPrincipal(string schemeName,
        FileDownloadTokenGetUserResult userResult, string issuer)
    {
        // Passing the scheme name as the authentication type makes the identity report itself as
        // authenticated.
        var identity = new ClaimsIdentity(schemeName);

        identity.AddClaim(new Claim("sub", userResult.UserId));

        using var dbContext = _dbContextFactory.CreateDbContext();
        // Guid.Parse throws FormatException if UserId is not GUID text, so the token service has
        // to return GUID-formatted user ids.
        var claims = await _accountManager.GetUserAndRoleClaims(Guid.Parse(userResult.UserId));
        identity.AddClaims(claims);

        var principal = new ClaimsPrincipal(identity);
        return principal;
    }

    protected string GetToken()
    {
        // Only the first value is used when the key repeats. A key with no values yields null,
        // which HandleAuthenticateAsync treats the same as a missing token.
        if (Request.Query.TryGetValue(Options.QueryStringKey, out var result))
        {
            return result.FirstOrDefault()!;
        }

        return string.Empty;
    }
}

public class FileDownloadTokenAuthOptions : AuthenticationSchemeOptions
{
    /// <summary>
    /// Name of the query-string parameter that holds the token; GetToken reads it on every request.
    /// </summary>
    public string QueryStringKey { get; set; }
}
