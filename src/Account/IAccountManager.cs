/*
 * Contract for user, role, password and permission-claim operations, which AccountManager
 * implements over ASP.NET Core Identity; the tests resolve it from a service scope to read stored
 * state. Writes report their outcome as a tuple carrying Identity's error descriptions.
 */
using System.Security.Claims;
using EvreNia.Core.Entities;

namespace EvreNia.Core.Web.Account;

public interface IAccountManager
{
    Task<ApplicationUser?> GetUserByIdAsync(string userId);
    Task<ApplicationRole?> GetRoleByNameAsync(string roleName);
    Task<(bool Succeeded, string[] Errors)> CreateRoleAsync(ApplicationRole role, IEnumerable<string>? claims);
    Task<(bool Succeeded, string[] Errors)> CreateUserAsync(ApplicationUser user, IEnumerable<string>? roles, string? password);
    Task<bool> CheckPasswordAsync(ApplicationUser user, string password);
    Task<(bool Succeeded, string[] Errors)> ResetPasswordAsync(ApplicationUser user, string newPassword);
    Task<List<(ApplicationUser user, string[] roles, string[] claims)>> GetUsersAndRolesAsync(int pageNumber, int pageSize);
    Task<(bool Succeeded, string[] Errors)> UpdateUserAsync(ApplicationUser user, IEnumerable<string>? roles, IEnumerable<string>? claims);
    /// <summary>
    /// Null for an unknown user id.
    /// </summary>
    Task<(ApplicationUser user, string[] roles)?> GetUserAndRolesAsync(string userId);
    Task<bool> TestCanDeleteUserAsync(string userId);
    Task<(bool Succeeded, string[] Errors)> DeleteUserAsync(ApplicationUser user);
    /// <summary>
    /// userId names the user being edited and is left out of the clash check; null checks every
    /// user.
    /// </summary>
    Task<bool> UserNameIsUniqueAsync(string? userId, string userName);
    Task<bool> UserEmailIsUniqueAsync(string? userId, string email);
    Task<List<Claim>> GetUserAndRoleClaims(Guid userId);
}
