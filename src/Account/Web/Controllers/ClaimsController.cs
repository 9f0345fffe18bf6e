/*
 * Returns the grouped permission list from IModelPermissionsService to callers holding either the
 * core.users.view or the core.roles.view permission. The action is marked AllowAnonymous, which
 * lifts the class-level Authorize, and instead checks both policies itself through
 * IAuthorizationService, answering with Forbid when neither succeeds.
 */
using EvreNia.Core.Web.EndpointValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EvreNia.Core.Web.Account.Web.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class ClaimsController : ControllerBase
{
    private readonly IModelPermissionsService _claimsService; //Injection using constructor
    private readonly IAuthorizationService _authorizationService; //Injection using constructor

    public ClaimsController(IModelPermissionsService claimsService, IAuthorizationService authorizationService)
    {
        _claimsService = claimsService;
        _authorizationService = authorizationService;
    }

    /// <summary>
    /// Lista a jogosultságok csoportba foglalt listájáról
    /// </summary>
    /// <returns></returns>
    [HttpGet]
    [AllowAnonymous]
    [AuthorizedBy("core.users.view vagy core.roles.view jogosultsággal rendelkezők használhatják")]
    public async Task<IActionResult> GetAllModulesPermissions()
    {
        //Need to check that current user has permission to get this list (used in services claims)
        var claimsAuthResult = await _authorizationService.AuthorizeAsync(User, "Permission:core.users.view");
        // users.view is tried first and roles.view only if that fails, so one passing policy is
        // enough.
        var authorizationSucceeded = false;

        if (claimsAuthResult.Succeeded)
        {
            authorizationSucceeded = true;
        }
        else
        {
            claimsAuthResult =
                await _authorizationService.AuthorizeAsync(User, "Permission:core.roles.view");
            if (claimsAuthResult.Succeeded)
            {
                authorizationSucceeded = true;
            }
        }

        if (!authorizationSucceeded)
        {
            return Forbid();
        }

        var allClaims = await _claimsService.GetAllModulePermissions();
        return Ok(allClaims);
    }
}
