namespace EvreNia.Core.Account;

/// <summary>
/// Declares a module's permissions and those granted to the seeded super administrator.
/// </summary>
public interface IModuleAuthorizationPermissionProvider
{
    Task<ModulePermissions> GetModulePermissions();
    List<string> DefaultSuperAdministratorPermissions { get; }
}

public class ModulePermissions
{
    public string ModuleName { get; set; } = null!;
    public List<PermissionGroup> PermissionGroups { get; set; } = new();
}

public class PermissionGroup
{
    public string Name { get; set; } = null!;
    public List<Permission> Permissions { get; set; } = new();
}

public class Permission
{
    private const string PolicyPrefix = "Permission:";

    /// <summary>
    /// The permission's name without the policy prefix, as it stands in a "permission" claim.
    /// </summary>
    public string Name { get; set; } = null!;
    public string DisplayName { get; set; } = null!;
    public string Description { get; set; } = null!;

    public static Permission FromPolicyName(string policyName, string displayName, string description) => new()
    {
        Name = policyName.StartsWith(PolicyPrefix) ? policyName.Substring(PolicyPrefix.Length) : policyName,
        DisplayName = displayName,
        Description = description
    };
}
