/*
 * Marks secured operations in the Swagger document. For each action whose method or declaring
 * class carries [Authorize], it adds a 401 response. It also adds a requirement on the "oauth2"
 * bearer scheme defined in Program, with the configured name as its only scope.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace EvreNia.Core.Web.Swagger;

public class AuthorizeCheckOperationFilter : IOperationFilter
{
    private readonly string _apiName;

    public AuthorizeCheckOperationFilter(string apiName)
    {
        _apiName = apiName;
    }

    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        // Passing true to both lookups makes attributes inherited from base classes count as well.
        var hasAuthorize = context.MethodInfo.DeclaringType.GetCustomAttributes(true)
            .Union(context.MethodInfo.GetCustomAttributes(true))
            .OfType<AuthorizeAttribute>().Any();

        if (!hasAuthorize)
        {
            return;
        }

        operation.Responses.Add("401", new OpenApiResponse { Description = "Unauthorized" });

        var oAuthScheme = new OpenApiSecurityScheme
        {
            Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = "oauth2" }
        };

        operation.Security = new List<OpenApiSecurityRequirement>
        {
            new OpenApiSecurityRequirement
            {
               [oAuthScheme] = new[] { _apiName }
            }
        };
    }
}
