/*
 * Exposes HTTP endpoints under api/Account for a signed-in user to change their own password, and
 * for permission holders to list, create, update, delete and reset the passwords of users, plus
 * uniqueness checks for user names and emails. The actions that change data load or map an
 * ApplicationUser and hand the change to IAccountManager. On the outcome they write an audit entry
 * and a log line, and most failures are copied into ModelState through the AddError overloads and
 * returned as a 400. A successful update pushes a ForceRefreshToken message to the affected user
 * over SignalR, and a deletion pushes a ForceLogout message.
 */
using EvreNia.Core.Abstractions;
using EvreNia.Core.Account;
using EvreNia.Core.AuditLogging;
using EvreNia.Core.Entities;
using EvreNia.Core.Security.Authentication;
using EvreNia.Core.User;
using EvreNia.Core.Web.Account.Web.ViewModels;
using EvreNia.Core.Web.EndpointValidation;
using EvreNia.Core.Web.SignalR;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace EvreNia.Core.Web.Account.Web.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class AccountController : ControllerBase
{
    private readonly IAccountManager _accountManager; //Injection using constructor
    private readonly IMapper _mapper;
    private readonly ISignalR _signalR;
    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly ILogger<AccountController> _logger;
    private readonly IAuditLogService _auditLogService;
    /// <summary>
    /// Holds the resolved options value taken in the constructor; its IsUserDeletionAllowed flag is
    /// read by both GetIsDeleteAllowedOption and DeleteUser.
    /// </summary>
    private readonly UserManagementOptions _userManagementOptions;
    /// <summary>
    /// Used only by UpdateUser, to revoke a user's tokens when the account is being disabled.
    /// </summary>
    private readonly ITokensUnitOfWork _tokenManager;

    public AccountController(IMapper mapper, IAccountManager accountManager, ISignalR signalR,
        ICurrentUserProvider currentUserProvider, ILogger<AccountController> logger, IAuditLogService auditLogService,
        IOptions<UserManagementOptions> userManagementOptions, ITokensUnitOfWork tokenManager)
    {
        _mapper = mapper;
        _accountManager = accountManager;
        _signalR = signalR;
        _currentUserProvider = currentUserProvider;
        _logger = logger;
        _auditLogService = auditLogService;
        _tokenManager = tokenManager;
        _userManagementOptions = userManagementOptions.Value;
    }

    [HttpPost("users/me/changepassword")]
    [ProducesResponseType(200)] //OK
    [ProducesResponseType(400)] //Bad Request   
    [ProducesResponseType(403)] //Forbiden   
    [ProducesResponseType(404)] //NotFound
    [AuthorizedBy("Minden felhasználó módosíthatja a saját jelszavát")]
    public async Task<IActionResult> ChangeCurrentUserPassword(OwnPasswordChange ownPasswordChange)
    {
        // The user is found by the id in the caller's own principal, not by any id in the request
        // body, so this action can only change the caller's password.
        var appUser = await _accountManager.GetUserByIdAsync(User.GetUserId());
        if (appUser == null)
        {
            return NotFound(new { Message = "User cannot be found" });
        }

        // Accounts set to AD authentication are refused before the current password is checked.
        if (appUser.UseADAuthentication)
        {
            return BadRequest("AD Felhasználó nem változtathatja meg a jelszavát!");
        }

        // Model validation runs after the user checks, so a missing user yields 404 and an AD user
        // yields 400 even when the body is invalid.
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // The current password must verify before anything changes; a wrong one adds an error
        // under the "errors" key and returns 400 without reaching ResetPasswordAsync.
        var oldPasswordIsCorrect = await _accountManager.CheckPasswordAsync(appUser, ownPasswordChange.CurrentPassword);
        if (!oldPasswordIsCorrect)
        {
            AddError("A megadott jelszó nem megfelelő!", "errors");
            return BadRequest(ModelState);
        }

        // The new password is set through the reset path, because the old password was already
        // verified above.
        var (passwordChanged, errors) =
            await _accountManager.ResetPasswordAsync(appUser, ownPasswordChange.NewPassword);
        if (passwordChanged)
        {
            _auditLogService.CreateLog(AuditLogEventType.Create("Password changed"), "Password has been changed"
                , createdByCustomLocation: nameof(ChangeCurrentUserPassword));
            _logger.LogInformation(
                "User " + _currentUserProvider.UserId + " has changed password");
            return Ok();
        }
        else
        {
            _auditLogService.CreateLog(AuditLogEventType.Create("Password change failed"), "Password could not be changed",
                obj: errors, createdByCustomLocation: nameof(ChangeCurrentUserPassword));
            _logger.LogInformation(
                "User " + _currentUserProvider.UserId +
                " could not change password. Errors: " + string.Join(',', errors));
        }

        // Only reached on failure: each message from the account manager is added under "errors"
        // and the whole ModelState is returned.
        AddError(errors, "errors");

        return BadRequest(ModelState);
    }


    /// <summary>
    /// Get the IsDeleteAllowed flag
    /// </summary>
    /// <returns></returns> 
    [HttpGet("isDeleteAllowed")]
    [Authorize("Permission:core.users.view")] //ApplicationPermissions.GetUsersPermission
    [ProducesResponseType(200, Type = typeof(bool))]
    public bool GetIsDeleteAllowedOption()
    {
        // Lets a client decide whether to offer deletion; DeleteUser checks the same flag again on
        // the server.
        return _userManagementOptions.IsUserDeletionAllowed;
    }
    
    /// <summary>
    /// Return the list of the users based on the given page and page size
    /// </summary>
    /// <returns></returns> 
    [HttpGet("users")]
    [Authorize("Permission:core.users.view")] //ApplicationPermissions.GetUsersPermission
    [ProducesResponseType(200, Type = typeof(List<UserViewModel>))]
    public async Task<IActionResult> GetUsers() => await GetUsers(-1, -1);
    
    /// <summary>
    /// Return the list of the users based on the given page and page size
    /// </summary>
    /// <returns></returns> 
    [HttpGet("users/{pageNumber:int}/{pageSize:int}")]
    [Authorize("Permission:core.users.view")] //ApplicationPermissions.GetUsersPermission
    [ProducesResponseType(200, Type = typeof(List<UserViewModel>))]
    public async Task<IActionResult> GetUsers(int pageNumber, int pageSize)
    {
        // Paging values are passed through unchanged; the parameterless overload sends -1, -1, and
        // GetUsersAndRolesAsync decides what that means.
        List<(ApplicationUser user, string[] roles, string[] claims)> usersWithRolesAndClaims =
            await _accountManager.GetUsersAndRolesAsync(pageNumber, pageSize);

        var usersWithClaims = new List<UserViewModel>();
        foreach (var userAndRole in usersWithRolesAndClaims)
        {
            // AutoMapper fills the view model from the user entity, and roles and claims are then
            // copied from the tuple.
            var userWithClaim = _mapper.Map<UserViewModel>(userAndRole.user);
            userWithClaim.Roles = userAndRole.roles;
            userWithClaim.Claims = userAndRole.claims;
            usersWithClaims.Add(userWithClaim);
        }

        return Ok(usersWithClaims);
    }

    [HttpPut("users")]
    [ProducesResponseType(204)] //No Content
    [ProducesResponseType(400)] //Bad Request   
    [ProducesResponseType(403)] //Forbiden   
    [ProducesResponseType(404)] //NotFound
    [Authorize("Permission:core.users.edit")]
    public async Task<IActionResult> UpdateUser(SaveUserCommand saveUserCommand)
    {
        // The target user comes from the command id, not the caller, which is why this action
        // requires the users.edit permission.
        var appUser = await _accountManager.GetUserByIdAsync(saveUserCommand.Id);
        if (appUser == null)
        {
            return NotFound(new { Message = "User cannot be found" });
        }

        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // Tokens are revoked only when an enabled account is being disabled: stored true and
        // command false revokes, while false to false or false to true does nothing.
        if (appUser.IsEnabled != saveUserCommand.IsEnabled && !saveUserCommand.IsEnabled)
        {
            await _tokenManager.RevokeUserTokens(appUser.Id);
        }

        appUser.UserName = saveUserCommand.UserName;
        appUser.FullName = saveUserCommand.FullName;
        appUser.Email = saveUserCommand.Email;
        appUser.PhoneNumber = saveUserCommand.PhoneNumber;
        appUser.IsEnabled = saveUserCommand.IsEnabled;
        appUser.UseADAuthentication = saveUserCommand.UseADAuthentication;
        
        // Both lockout checks read IsLockedOut as it is before the command applies; unlocking
        // clears the end date.
        if (appUser.IsLockedOut && !saveUserCommand.IsLockedOut)
        {
            appUser.LockoutEnd = null;
        }
        
        if (!appUser.IsLockedOut && saveUserCommand.IsLockedOut)
        {
            // Locking sets a fixed end five minutes from now, so a request at 12:00 UTC locks
            // until 12:05 UTC; a user who is already locked keeps the existing LockoutEnd.
            appUser.LockoutEnd = DateTimeOffset.UtcNow.AddMinutes(5); //lockout for 5 minutes
        }

        // Switching a user to AD authentication clears the stored password hash, so no local
        // password remains stored.
        if (saveUserCommand.UseADAuthentication)
        {
            appUser.PasswordHash = null;
        }

        var (updateSucceeded, errors) =
            await _accountManager.UpdateUserAsync(appUser, saveUserCommand.Roles, saveUserCommand.Claims);
        if (updateSucceeded)
        {
            _auditLogService.CreateLog(AuditLogEventType.Create("User updated"),
                "User data has been updated for " + appUser.Id
                , obj: new {UserId = appUser.Id, saveUserCommand.Roles, saveUserCommand.Claims},
                createdByCustomLocation: nameof(UpdateUser));
            _logger.LogInformation($"User {_currentUserProvider.UserId} changed user {appUser.Id} data.");
            // After a successful save the affected user is told over SignalR to refresh its token,
            // so changed roles and claims reach its session.
            await _signalR.SendToUserAsync(appUser.Id, WebsocketMethodType.ForceRefreshToken.ToString());
            return Ok();
        }
        else
        {
            // On failure the errors go into ModelState first, then into the audit entry and the
            // log, and control falls through to the 400 below.
            AddError(errors, "errors");
            _auditLogService.CreateLog(AuditLogEventType.Create("User update failed"),
                "User data has not been updated for " + appUser.Id
                , obj: new {errors, UserId = appUser.Id, saveUserCommand.Roles, saveUserCommand.Claims},
                createdByCustomLocation: nameof(UpdateUser));
            _logger.LogInformation(
                $"User {appUser.Id} update failed. Initiated by {_currentUserProvider.UserId} user. Errors: {string.Join(',', errors)}");
        }

        return BadRequest(ModelState);
    }

    /// <summary>
    /// Reset user password
    /// </summary>
    /// <returns></returns> 
    [HttpPost("users/changepassword")]
    [Authorize("Permission:core.users.edit")]
    public async Task<IActionResult> ResetPasswordAsync([FromBody] NewPasswordObj newPasswordObj)
    {
        // The target user comes from the request body; an unknown id gives 404 before any password
        // work.
        var appUser = await _accountManager.GetUserByIdAsync(newPasswordObj.UserId);
        if (appUser == null)
        {
            return NotFound(new { Message = "User cannot be found" });
        }
        //Thus only users with the permission Users edit can change password no need to check the password as well.

        var (succeeded, errors) = await _accountManager.ResetPasswordAsync(appUser, newPasswordObj.NewPassword);

        if (succeeded)
        {
            _auditLogService.CreateLog(AuditLogEventType.Create("Reset password"),
                "User password has been reseted for " + appUser.Id, obj:
                new {UserId = appUser.Id}, createdByCustomLocation: nameof(ResetPasswordAsync));
            _logger.LogInformation("User password has been reseted for " + appUser.Id + " by " +
                                   _currentUserProvider.UserId);
            // The target user's id is returned as the 200 body.
            return Ok(newPasswordObj.UserId);
        }
        else
        {
            _auditLogService.CreateLog(AuditLogEventType.Create("Reset password failed"),
                "User password could not be reseted for " + appUser.Id,
                obj: new {UserId = appUser.Id, errors}, createdByCustomLocation: nameof(ResetPasswordAsync));
            _logger.LogInformation("User password could not be reseted for " + appUser.Id + " by " +
                                   _currentUserProvider.UserId);
        }

        // Only reached on failure: the manager's messages are added under "errors" and ModelState
        // is returned.
        AddError(errors, "errors");

        return BadRequest(ModelState);
    }

    [HttpPost("users")]
    [ProducesResponseType(201, Type = typeof(UserViewModel))]
    [ProducesResponseType(400)] //Bad Request   
    [ProducesResponseType(403)] //Forbiden   
    [Authorize("Permission:core.users.add")] //ApplicationPermissions.CreateUsersPermission
    public async Task<IActionResult> Register([FromBody] InsertUserViewModel user)
    {
        // Three checks run in order and short-circuit: TryValidateModel re-runs attribute
        // validation with the InsertUserViewModel prefix, IsPasswordValid adds its own error, and
        // ModelState.IsValid catches earlier binding errors. IsPasswordValid is skipped when
        // attribute validation already failed.
        if (!TryValidateModel(user, nameof(InsertUserViewModel)) || !IsPasswordValid(user) || !ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        var appUser = _mapper.Map<ApplicationUser>(user);

        // The password and roles are passed to CreateUserAsync next to the mapped entity.
        var (created, errors) = await _accountManager.CreateUserAsync(
            appUser, user.Roles, user.NewPassword
        );

        if (created)
        {
            // Reloads the created user with its roles to build the response body.
            var resultUserVM = await GetUserViewModelHelper(appUser.Id);
            _auditLogService.CreateLog(AuditLogEventType.Create("User created"), "User (" + resultUserVM.Id + ") has been created", obj: new {UserId = appUser.Id, user.Roles, user.Claims},
                createdByCustomLocation: nameof(Register));
            _logger.LogInformation("User (" + resultUserVM.Id + ") has been created by " +
                                   _currentUserProvider.UserId);
            return Ok(resultUserVM);
        }
        else
        {
            AddError(errors, "errors");
            _auditLogService.CreateLog(AuditLogEventType.Create("User create failed"), "User could not has be created",
                obj: new {UserId = appUser.Id, user.Roles, user.Claims, errors}, createdByCustomLocation: nameof(Register));
            _logger.LogInformation("User creation initiated by " + _currentUserProvider.UserId +
                                   " has failed. Errors: " + string.Join(',', errors));
            return BadRequest(ModelState);
        }
    }

    /// <summary>
    /// The length rule applies only to non-AD users, so AD users may be created without a password.
    /// A null password gives the second (empty) message, while an empty string has Length 0 and
    /// gives the length message, as does "abc"; both are keyed by NewPassword.
    /// </summary>
    private bool IsPasswordValid(InsertUserViewModel user)
    {
        if (!user.UseADAuthentication)
        {
            if (string.IsNullOrEmpty(user.NewPassword) || user.NewPassword.Length < 6)
            {
                AddError(user.NewPassword?.Length < 6
                    ? "A jelszónak legalább 6 karakterből kell állnia."
                    : "A jelszó nem lehet üres", nameof(user.NewPassword));
                return false;
            }
        }

        return true;
    }

    [HttpDelete("users/{id}")]
    [ProducesResponseType(200, Type = typeof(UserViewModel))]
    [ProducesResponseType(400)] //Bad Request   
    [ProducesResponseType(403)] //Forbiden   
    [ProducesResponseType(404)] //NotFound
    [Authorize("Permission:core.users.delete")]
    public async Task<IActionResult> DeleteUser(string id)
    {
        // The options flag is checked before any lookup, so with deletion disabled even an unknown
        // id gets 400, not 404.
        var isUserDeletionAllowed = _userManagementOptions.IsUserDeletionAllowed;
        if (!isUserDeletionAllowed)
        {
            return BadRequest("Deleting users is not allowed!"); 
        }
        var appUser = await _accountManager.GetUserByIdAsync(id);

        if (appUser == null)
        {
            return NotFound(id);
        }

        // When TestCanDeleteUserAsync returns false, the action answers 400 without attempting the
        // delete.
        var userCanBeDeleted = await _accountManager.TestCanDeleteUserAsync(id);
        if (!userCanBeDeleted)
        {
            return BadRequest(
                "User cannot be deleted. Delete all orders associated with this user and try again");
        }

        // The view model is built before deletion, while the user still exists, so it can be
        // logged and returned afterwards.
        var userVm = await GetUserViewModelHelper(appUser.Id);

        var (deletionSucceeded, errors) = await _accountManager.DeleteUserAsync(appUser);

        if (!deletionSucceeded)
        {
            _auditLogService.CreateLog(AuditLogEventType.Create("User delete failed"),
                "User (" + userVm.Id + ") could not be deleted", obj: new {UserId = appUser.Id, errors},
                createdByCustomLocation: nameof(DeleteUser));
            _logger.LogInformation(
                $"User ({userVm.Id}) could not be deleted by {_currentUserProvider.UserId}. Errors: {string.Join(',', errors)}");
            // Here the raw error list is the 400 body rather than ModelState.
            return BadRequest(errors);
        }

        _auditLogService.CreateLog(AuditLogEventType.Create("User deleted"), "User (" + userVm.Id + ") has been deleted"
            , obj: new {UserId = appUser.Id}, createdByCustomLocation: nameof(DeleteUser));
        _logger.LogInformation("User (" + userVm.Id + ") has been deleted by " +
                               _currentUserProvider.UserId);
        // The deleted user's connections are told to log out after the audit entry and log line
        // are written.
        await _signalR.SendToUserAsync(id, WebsocketMethodType.ForceLogout.ToString());

        return Ok(userVm);
    }

    /// <summary>
    /// Check whether if the UserName is unique. Target the same user and view model.
    /// </summary>
    /// <returns></returns>
    [HttpPost("users/checkusernameisunique")]
    [Authorize("Permission:core.users.edit")]
    public async Task<IActionResult> CheckUserNameIsUniqueAsync([FromBody] CheckUserNameIsUniqueCmd request)
    {
        // Both the user id and the name go to the manager, and the boolean result is returned as
        // the 200 body.
        var isUnique = await _accountManager.UserNameIsUniqueAsync(request.Id, request.UserName);
        return Ok(isUnique);
    }

    /// <summary>
    /// Check whether email is unique or not. Target the same user and view model.
    /// </summary>
    /// <returns></returns>
    [HttpPost("users/checkemailisunique")]
    [Authorize("Permission:core.users.edit")]
    public async Task<IActionResult> CheckEmailIsUniqueAsync([FromBody] CheckUserEmailIsUniqueCmd request)
    {
        var isUnique = await _accountManager.UserEmailIsUniqueAsync(request.Id, request.Email);
        return Ok(isUnique);
    }


    /// <summary>
    /// Returns null when GetUserAndRolesAsync yields no value; only roles are filled, not claims as
    /// in GetUsers.
    /// </summary>
    private async Task<UserViewModel> GetUserViewModelHelper(string userId)
    {
        (ApplicationUser user, string[] roles)? userAndRoles = await _accountManager.GetUserAndRolesAsync(userId);

        if (userAndRoles == null)
        {
            // User doesn't exist!
            return null;
        }

        // Otherwise, let's return it!
        var userVm = _mapper.Map<UserViewModel>(userAndRoles.Value.user);
        userVm.Roles = userAndRoles.Value.roles;

        return userVm;
    }

    /// <summary>
    /// Every message goes under the same key, and ModelState keeps them as separate errors for that
    /// key.
    /// </summary>
    private void AddError(IEnumerable<string> errors, string key = "")
    {
        foreach (var error in errors)
        {
            AddError(error, key);
        }
    }

    /// <summary>
    /// Both overloads write into this request's ModelState, which the actions then return with
    /// BadRequest.
    /// </summary>
    private void AddError(string error, string key = "")
    {
        ModelState.AddModelError(key, error);
    }
}
