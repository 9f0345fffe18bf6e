/*
 * Identity user and role entities extended with profile fields, flags and a role description.
 */
using Microsoft.AspNetCore.Identity;

namespace EvreNia.Core.Entities;

public class ApplicationUser : IdentityUser
{
    public string? FullName { get; set; }
    public bool IsEnabled { get; set; }
    public bool IsAdmin { get; set; }
    public bool UseADAuthentication { get; set; }

    /// <summary>
    /// Not stored: true while LockoutEnd lies in the future.
    /// </summary>
    public bool IsLockedOut => LockoutEnd > DateTimeOffset.UtcNow;
}

public class ApplicationRole : IdentityRole
{
    public ApplicationRole()
    {
    }

    /// <summary>
    /// Passes the name to IdentityRole, whose constructor also gives the role a new string Id.
    /// </summary>
    public ApplicationRole(string name, string? description) : base(name)
    {
        Description = description;
    }

    public string? Description { get; set; }
}
