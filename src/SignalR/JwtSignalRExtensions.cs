/*
 * Middleware that copies a JWT passed as the access_token query value into a Bearer Authorization
 * header, for requests that arrive without an Authorization header.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;

namespace EvreNia.Core.Web.SignalR;

public static class JwtSignalRExtensions
{
    private static readonly string AUTH_QUERY_STRING_KEY = "access_token";

    [Obsolete("OpenIddict AddValidation() metódus már beépítve rendelkezik ezzel a funkcióval")]
    public static void UseJwtSignalRAuthentication(this IApplicationBuilder app)
    {
        app.Use(async (context, next) =>
        {
            if (string.IsNullOrWhiteSpace(context.Request.Headers["Authorization"]))
            {
                try
                {
                    if (context.Request.QueryString.HasValue)
                    {
                        // Example: "?access_token=abc&x=1" splits into "?access_token=abc" and
                        // "x=1". The first part contains the key, and the text between its first
                        // and second '=' gives "abc". Two parts containing the key, or a matching
                        // part without '=', throw here; the catch below swallows the exception and
                        // leaves the request unchanged.
                        var token
                            = context.Request.QueryString.Value
                                .Split('&')
                                .SingleOrDefault(x => x.Contains(AUTH_QUERY_STRING_KEY))?.Split('=')
                                .Skip(1)
                                .First();

                        if (!string.IsNullOrWhiteSpace(token))
                        {
                            context.Request.Headers.Add("Authorization", $"Bearer {token}");
                        }
                    }
                }
                catch
                {
                    // ignored
                }
            }
            // Always passes the request on, whether or not a header was added.
            await next();
        });
    }
}
