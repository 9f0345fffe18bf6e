/*
 * Request and response shapes for the account endpoints: a listed user, the create form, the save
 * command for an existing user, and the bodies of password changes and uniqueness checks. Required
 * strings start as null!, so a body that omits one leaves it null.
 */
namespace EvreNia.Core.Web.Account.Web.ViewModels;

public class UserViewModel
{
    public string Id { get; set; } = null!;
    public string? UserName { get; set; }
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    public bool IsEnabled { get; set; }
    public bool IsAdmin { get; set; }
    /// <summary>
    /// AutoMapper fills this from ApplicationUser.IsLockedOut, which is computed from LockoutEnd.
    /// </summary>
    public bool IsLockedOut { get; set; }
    public bool UseADAuthentication { get; set; }
    public string[]? Roles { get; set; }
    public string[]? Claims { get; set; }
}

public class InsertUserViewModel
{
    public string UserName { get; set; } = null!;
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    public bool IsEnabled { get; set; }
    public bool UseADAuthentication { get; set; }
    /// <summary>
    /// The tests leave this null for AD users and expect a validation error when it is missing for
    /// others.
    /// </summary>
    public string? NewPassword { get; set; }
    public string[]? Roles { get; set; }
    public string[]? Claims { get; set; }
}

public class SaveUserCommand
{
    public string Id { get; set; } = null!;
    public string UserName { get; set; } = null!;
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    public bool IsEnabled { get; set; }
    /// <summary>
    /// Set by the client here; the tests expect true to lock the user for about five minutes and
    /// false to clear the lockout.
    /// </summary>
    public bool IsLockedOut { get; set; }
    public bool UseADAuthentication { get; set; }
    public string[]? Roles { get; set; }
    public string[]? Claims { get; set; }
}

public class OwnPasswordChange
{
    public string CurrentPassword { get; set; } = null!;
    public string NewPassword { get; set; } = null!;
}

public class NewPasswordObj
{
    public string UserId { get; set; } = null!;
    public string NewPassword { get; set; } = null!;
}

public class CheckUserNameIsUniqueCmd
{
    public string? Id { get; set; }
    public string UserName { get; set; } = null!;
}

public class CheckUserEmailIsUniqueCmd
{
    public string? Id { get; set; }
    public string Email { get; set; } = null!;
}
