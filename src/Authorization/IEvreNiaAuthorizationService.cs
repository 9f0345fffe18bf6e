/*
 * Takes a principal, a resource id and a policy name and returns an MVC action result;
 * succeededFunc produces one on demand.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;

namespace EvreNia.Core.Web.Authorization;

public interface IEvreNiaAuthorizationService
{
    Task<IActionResult> AuthorizeAsync(ClaimsPrincipal user, int resourceId, string policyName, Func<Task<IActionResult>> succeededFunc);
}
