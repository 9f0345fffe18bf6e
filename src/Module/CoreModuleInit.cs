/*
 * Describes the core module's permissions and registers the core web services.
 * CoreModuleAuthorizationPermissionProvider serves two lists. The first is the grouped permission
 * catalogue, from which Program's authorization setup builds one policy per permission. The second
 * is the default set that SuperAdminInitializerService grants to the seeded role. AddCoreWebModule
 * wires the account, authorization, SignalR and initializer services and appends the module's
 * AutoMapper profile to the caller's list, which the caller then hands to AddAutoMapper.
 */
using EvreNia.Core.Account;
using EvreNia.Core.Entities;
using EvreNia.Core.EntityFramework;
using EvreNia.Core.User;
using EvreNia.Core.Web.Account;
using EvreNia.Core.Web.Account.Mappers;
using EvreNia.Core.Web.Authorization;
using AutoMapper;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using EvreNia.Core.Web.SignalR;
using Microsoft.AspNetCore.SignalR;
using EvreNia.Core.Abstractions;
using EvreNia.Core.Web.SignalR.Hubs;
using Microsoft.AspNetCore.Authorization;
using System.Collections.Generic;
using System.Reflection;

namespace EvreNia.Core.Web.Module;

/// <summary>
/// SuperAdminInitializerService resolves this through GetServices, alongside any other module's
/// provider registered for the same interface.
/// </summary>
public class CoreModuleAuthorizationPermissionProvider : IModuleAuthorizationPermissionProvider
{
    /// <summary>
    /// Jogosultságok definíciója
    /// Fontos: ezek névben `Permission:` prefixet használnak. A belső használat során ez a prefix nélkül szerepel,
    /// ez csak a külső elérésnél játszik szerepet. Például: Policy="Permission:role.view," ha "@attribute" definíció-ban kerül megadásra,
    /// vagy [HasPermissions(("Permission:role.view")] Controller Action attribútum esetén.
    /// </summary>
    public Task<ModulePermissions> GetModulePermissions()
    {
        // Builds a new catalogue on each call and returns it as an already completed task. The
        // four groups hold eleven permissions. Program prepends "Permission:" to each permission
        // Name it receives to form the policy name.
        return Task.FromResult(new ModulePermissions
        {
            ModuleName = "Core",
            PermissionGroups = new List<PermissionGroup>
            {
                #region Profile

                new PermissionGroup
                {
                    Name = "Profile Permissions",
                    Permissions = new List<Permission>
                    {
                        Permission.FromPolicyName("Permission:core.profile.view",
                                         "View Own profile",
                                         "Permission to view own account details"),
                    }
                },
                #endregion Profile

                #region User
                new PermissionGroup
                {
                    Name = "User Permissions",
                    Permissions = new List<Permission>
                    {
                        Permission.FromPolicyName("Permission:core.users.view",
                                                 "View Users",
                                                 "Permission to view other users account details"),
                        Permission.FromPolicyName("Permission:core.users.add",
                                                 "Add Users",
                                                 "Add Users"),
                        Permission.FromPolicyName("Permission:core.users.edit",
                                                 "Update Users",
                                                 "Edit Users"),
                        Permission.FromPolicyName("Permission:core.users.delete",
                                                 "Delete Users",
                                                 "Delete Users"),
                    }
                },

                #endregion User
                #region Role
                new PermissionGroup
                {
                    Name = "Role Permissions",
                    Permissions = new List<Permission>
                    {
                        Permission.FromPolicyName("Permission:core.roles.view",
                                                 "View Roles",
                                                 "Permission to view available roles"),
                        Permission.FromPolicyName("Permission:core.roles.add",
                                                 "Add Roles",
                                                 "Add Roles"),
                        Permission.FromPolicyName("Permission:core.roles.edit",
                                                 "Update Roles",
                                                 "Update Roles"),
                        Permission.FromPolicyName("Permission:core.roles.delete",
                                                 "Delete Roles",
                                                 "Delete Roles"),
                    }
                },
                #endregion Role

                #region Maintainer permission
                new PermissionGroup
                {
                    Name = "Maintainer",
                    Permissions = new List<Permission> {
                         Permission.FromPolicyName("Permission:core.maintainer",
                                                   "Maintainer",
                                                   "Permission to start/stop maintenance events"),
                        Permission.FromPolicyName("Permission:core.loginDuringMaintenance",
                         "Log In During Maintenance",
                         "Permission to log in during maintenance")
                    }
                },
                #endregion Maintainer permission
            }
        });

    }

    /// <summary>
    /// Returns a new list on each read, so callers may change it without affecting later reads. It
    /// holds the nine role, profile and user permissions but neither entry of the Maintainer group,
    /// so this list grants neither "Permission:core.maintainer" nor
    /// "Permission:core.loginDuringMaintenance". Entries keep the "Permission:" prefix, which
    /// SuperAdminInitializerService strips.
    /// </summary>
    public List<string> DefaultSuperAdministratorPermissions
    {
        get
        {
            return new List<string>
            {
				"Permission:core.roles.view",
				"Permission:core.roles.add",
				"Permission:core.roles.edit",
				"Permission:core.roles.delete",

				"Permission:core.profile.view",
				"Permission:core.users.view",
				"Permission:core.users.add",
				"Permission:core.users.edit",
				"Permission:core.users.delete",
			};
        }
    }
}

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// The core profile reaches AutoMapper only through automapperProfiles, so the caller must pass
    /// the same list to AddAutoMapper.
    /// </summary>
    public static void AddCoreWebModule(this IServiceCollection services,  List<Profile> automapperProfiles)
    {
        // Singleton user id provider: SignalR maps each connection to a user by the "sub" claim.
        // MainHub sees that value as Context.UserIdentifier, and SignalRProxy targets it with
        // Clients.User.
        services.AddSingleton<IUserIdProvider, NameUserIdProvider>();

        services.AddScoped<IAccountService, AccountService>();
        services.AddTransient<ICurrentUserProvider, HttpContextCurrentUserProvider>();
        // Has a scoped lifetime, so it must be resolved from a scope rather than from the root
        // provider; Program's authorization setup opens one.
        services.AddScoped<IModuleAuthorizationPermissionProvider, CoreModuleAuthorizationPermissionProvider>();
        services.AddTransient<IModelPermissionsService, ModelPermissionsService>();
        services.AddScoped<IAccountManager, AccountManager>();
        services.AddScoped<IEvreNiaAuthorizationService, EvreNiaAuthorizationService>();
        services.AddScoped<IDbConnectionFactory, DbConnectionFactory>();
        automapperProfiles.Add(new AutoMapperProfile());

        // Adds this assembly as an MVC application part, so controllers declared in it are
        // discovered and then mapped by MapControllers.
        var controllerAssembly = Assembly.GetAssembly(typeof(ServiceCollectionExtensions));
        services.AddControllers().PartManager.ApplicationParts.Add(new AssemblyPart(controllerAssembly));


        // Both handlers are registered under IAuthorizationHandler, so the authorization service
        // runs each of them against every requirement, including the
        // OperationAuthorizationRequirement of each permission policy.
        services.AddScoped<IAuthorizationHandler, PermissionBasedAuthorizationHandler>();
        services.AddScoped<IAuthorizationHandler, PermissionBasedAuthorizationHandlerWithResource>();

        #region Initialize
        // Transient, so each resolution gives a new instance that opens its own DbContexts through
        // the factory.
        services.AddTransient<ISuperAdminInitializerService, EvreNia.Account.SuperAdminInitializerService>();
        #endregion Initialize
        services.AddSignalR()
            .AddHubOptions<MainHub>(options =>
        {
            // When a MainHub method throws, the exception message is sent back to the calling
            // client instead of a generic error.
            options.EnableDetailedErrors = true;
        });
        // Lets code outside the hub push messages to MainHub clients through IHubContext.
        services.AddTransient<ISignalR, SignalRProxy>();
    }
}
