/*
 * Wraps the ASP.NET Core authorization service for checks against an integer resource id. It
 * evaluates the named policy for the user and that id, runs the caller's action only when the
 * policy passes, and otherwise turns the failure into a forbid or challenge result.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;


namespace EvreNia.Core.Web.Authorization
{
    public class EvreNiaAuthorizationService : IEvreNiaAuthorizationService
    {
        private readonly IAuthorizationService _authorizationService;

        public EvreNiaAuthorizationService(IAuthorizationService authorizationService)
        {
            _authorizationService = authorizationService;
        }

        /// <summary>
        /// succeededFunc runs only on success, and its result is returned.
        /// </summary>
        public async Task<IActionResult> AuthorizeAsync(ClaimsPrincipal user, int resourceId, string policyName, Func<Task<IActionResult>> succeededFunc)
        {
            AuthorizationResult result = await _authorizationService.AuthorizeAsync(user, resourceId, policyName);

            if (result.Succeeded)
            {
                return await succeededFunc();
            }

            // A signed-in user who fails gets a ForbidResult (403). An anonymous user gets a
            // challenge, so the authentication scheme can ask them to sign in.
            if (user.Identity!.IsAuthenticated)
            {
                return new ForbidResult();
            }

            return new ChallengeResult();
        }
    }
}
