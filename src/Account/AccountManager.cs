/*
 * Wraps ASP.NET Core Identity's UserManager and RoleManager, turning each IdentityResult into a
 * (Succeeded, Errors) tuple of error descriptions through ToTuple. Permissions are claims of type
 * "permission": CreateRoleAsync attaches them to a role, UpdateUserAsync syncs them on a user, and
 * the listing reads only that type, while GetUserAndRoleClaims returns every claim of the user and
 * its roles. Multi-step writes stop calling Identity after the first failed result and return its
 * errors; steps already done stay done.
 */
using System.Security.Claims;
using EvreNia.Core.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace EvreNia.Core.Web.Account;

/// <summary>
/// Users, roles and their "permission" claims, kept by ASP.NET Core Identity.
/// </summary>
public class AccountManager : IAccountManager
{
    /// <summary>
    /// One claim type is shared by role claims and by the user claims listed and synced below, so a
    /// change here must still match the claims already stored.
    /// </summary>
    private const string PermissionClaimType = "permission";

    private readonly UserManager<ApplicationUser> _userManager;
    private readonly RoleManager<ApplicationRole> _roleManager;

    public AccountManager(UserManager<ApplicationUser> userManager, RoleManager<ApplicationRole> roleManager)
    {
        _userManager = userManager;
        _roleManager = roleManager;
    }

    public async Task<ApplicationUser?> GetUserByIdAsync(string userId) => await _userManager.FindByIdAsync(userId);

    public async Task<ApplicationRole?> GetRoleByNameAsync(string roleName) => await _roleManager.FindByNameAsync(roleName);

    /// <summary>
    /// The role is created first, and each loop pass checks the latest result, so a failed create
    /// or claim skips every later claim and that failure is returned. Null claims give a role with
    /// no claims.
    /// </summary>
    public async Task<(bool Succeeded, string[] Errors)> CreateRoleAsync(ApplicationRole role, IEnumerable<string>? claims)
    {
        var result = await _roleManager.CreateAsync(role);
        foreach (var claim in claims ?? [])
        {
            if (!result.Succeeded)
            {
                break;
            }
            result = await _roleManager.AddClaimAsync(role, new Claim(PermissionClaimType, claim));
        }
        return ToTuple(result);
    }

    /// <summary>
    /// An empty password creates the user without a local password, as for AD users.
    /// </summary>
    public async Task<(bool Succeeded, string[] Errors)> CreateUserAsync(ApplicationUser user, IEnumerable<string>? roles, string? password)
    {
        // Null and empty both take the overload without a password, so no hash is stored and no
        // password rule is applied.
        var result = string.IsNullOrEmpty(password)
            ? await _userManager.CreateAsync(user)
            : await _userManager.CreateAsync(user, password);
        if (result.Succeeded && roles != null)
        {
            result = await _userManager.AddToRolesAsync(user, roles);
        }
        return ToTuple(result);
    }

    public Task<bool> CheckPasswordAsync(ApplicationUser user, string password) => _userManager.CheckPasswordAsync(user, password);

    public async Task<(bool Succeeded, string[] Errors)> ResetPasswordAsync(ApplicationUser user, string newPassword)
    {
        // A reset token is generated and spent at once, so no current password is needed.
        var token = await _userManager.GeneratePasswordResetTokenAsync(user);
        return ToTuple(await _userManager.ResetPasswordAsync(user, token, newPassword));
    }

    /// <summary>
    /// -1, -1 gives every user; otherwise the 1-based page, ordered by user name. The claims are the
    /// user's own permission claims.
    /// </summary>
    public async Task<List<(ApplicationUser user, string[] roles, string[] claims)>> GetUsersAndRolesAsync(int pageNumber, int pageSize)
    {
        IQueryable<ApplicationUser> query = _userManager.Users.OrderBy(u => u.UserName);
        // Paging applies unless both values are -1; for page 2 of size 1, Skip(1).Take(1) returns
        // the second user by name.
        if (pageNumber != -1 || pageSize != -1)
        {
            query = query.Skip((pageNumber - 1) * pageSize).Take(pageSize);
        }

        var result = new List<(ApplicationUser user, string[] roles, string[] claims)>();
        foreach (var user in await query.ToListAsync())
        {
            var roles = await _userManager.GetRolesAsync(user);
            var claims = (await _userManager.GetClaimsAsync(user)).Where(c => c.Type == PermissionClaimType);
            result.Add((user, roles.ToArray(), claims.Select(c => c.Value).ToArray()));
        }
        return result;
    }

    /// <summary>
    /// Saves the user, then makes its roles and own permission claims exactly the given lists.
    /// </summary>
    public async Task<(bool Succeeded, string[] Errors)> UpdateUserAsync(ApplicationUser user, IEnumerable<string>? roles, IEnumerable<string>? claims)
    {
        // Null lists become empty, so passing null removes every current role or permission claim
        // rather than keeping them.
        var wantedRoles = roles?.ToArray() ?? [];
        var wantedClaims = claims?.ToArray() ?? [];

        // Current roles are read even when the save fails, but each later step runs only while the
        // previous one succeeded.
        var result = await _userManager.UpdateAsync(user);
        var currentRoles = await _userManager.GetRolesAsync(user);
        if (result.Succeeded)
        {
            // Only differences change: current {A, B} and wanted {B, C} remove A, then add C, and
            // leave B alone.
            result = await _userManager.RemoveFromRolesAsync(user, currentRoles.Except(wantedRoles));
        }
        if (result.Succeeded)
        {
            result = await _userManager.AddToRolesAsync(user, wantedRoles.Except(currentRoles));
        }

        // Only permission claims are compared, so claims of other types on the user survive; the
        // same diff as for roles applies by claim value, and Except also drops repeated wanted
        // values.
        var currentClaims = (await _userManager.GetClaimsAsync(user)).Where(c => c.Type == PermissionClaimType).ToList();
        if (result.Succeeded)
        {
            result = await _userManager.RemoveClaimsAsync(user, currentClaims.Where(c => !wantedClaims.Contains(c.Value)));
        }
        if (result.Succeeded)
        {
            result = await _userManager.AddClaimsAsync(user, wantedClaims
                .Except(currentClaims.Select(c => c.Value))
                .Select(value => new Claim(PermissionClaimType, value)));
        }
        return ToTuple(result);
    }

    public async Task<(ApplicationUser user, string[] roles)?> GetUserAndRolesAsync(string userId)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user == null)
        {
            return null;
        }
        return (user, (await _userManager.GetRolesAsync(user)).ToArray());
    }

    /// <summary>
    /// Nothing in this service links data to a user, so every user can be deleted.
    /// </summary>
    public Task<bool> TestCanDeleteUserAsync(string userId) => Task.FromResult(true);

    public async Task<(bool Succeeded, string[] Errors)> DeleteUserAsync(ApplicationUser user) => ToTuple(await _userManager.DeleteAsync(user));

    public async Task<bool> UserNameIsUniqueAsync(string? userId, string userName)
    {
        // Names are compared in normalized form, so BOB clashes with bob. The row with userId is
        // excluded so a user may keep its own name, and a null userId excludes no row.
        var normalizedName = _userManager.NormalizeName(userName);
        return !await _userManager.Users.AnyAsync(u => u.Id != userId && u.NormalizedUserName == normalizedName);
    }

    public async Task<bool> UserEmailIsUniqueAsync(string? userId, string email)
    {
        var normalizedEmail = _userManager.NormalizeEmail(email);
        return !await _userManager.Users.AnyAsync(u => u.Id != userId && u.NormalizedEmail == normalizedEmail);
    }

    /// <summary>
    /// The user's own claims and those of its roles; none for an unknown user.
    /// </summary>
    public async Task<List<Claim>> GetUserAndRoleClaims(Guid userId)
    {
        var claims = new List<Claim>();
        var user = await _userManager.FindByIdAsync(userId.ToString());
        if (user == null)
        {
            return claims;
        }

        // Own claims of every type come first, then each role's claims; nothing is de-duplicated,
        // so a value held directly and through a role appears twice.
        claims.AddRange(await _userManager.GetClaimsAsync(user));
        foreach (var roleName in await _userManager.GetRolesAsync(user))
        {
            var role = await _roleManager.FindByNameAsync(roleName);
            claims.AddRange(await _roleManager.GetClaimsAsync(role!));
        }
        return claims;
    }

    private static (bool Succeeded, string[] Errors) ToTuple(IdentityResult result) =>
        (result.Succeeded, result.Errors.Select(e => e.Description).ToArray());
}
