/*
 * Gathers the permission tree of every module by asking each injected
 * IModuleAuthorizationPermissionProvider for its ModulePermissions.
 */
using EvreNia.Core.Account;

namespace EvreNia.Core.Web.Account;

public interface IModelPermissionsService
{
    Task<List<ModulePermissions>> GetAllModulePermissions();
}

/// <summary>
/// Collects the permissions of every registered module.
/// </summary>
public class ModelPermissionsService : IModelPermissionsService
{
    private readonly IEnumerable<IModuleAuthorizationPermissionProvider> _permissionProviders;

    public ModelPermissionsService(IEnumerable<IModuleAuthorizationPermissionProvider> permissionProviders)
    {
        _permissionProviders = permissionProviders;
    }

    public async Task<List<ModulePermissions>> GetAllModulePermissions()
    {
        var result = new List<ModulePermissions>();
        // Providers are awaited one after another, so the list follows the order of the injected
        // sequence; with no providers the list is empty.
        foreach (var provider in _permissionProviders)
        {
            result.Add(await provider.GetModulePermissions());
        }
        return result;
    }
}
