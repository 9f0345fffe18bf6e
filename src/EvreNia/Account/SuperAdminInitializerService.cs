/*
 * Seeds the first account on an empty user table and checks a candidate password for it.
 * InitializeSuperAdminAsync gathers the default super administrator permissions from every
 * registered IModuleAuthorizationPermissionProvider and strips their policy prefix. It then
 * ensures a "Super administrator" role holding those permissions and creates the "admin" user in
 * that role, using the base class helpers. Program calls ValidatePasswordAsync first and calls
 * InitializeSuperAdminAsync only when validation succeeds; both calls sit behind
 * IsSuperAdminInitialized.
 */
using EvreNia.Core.Account;
using EvreNia.Core.Entities;
using EvreNia.Core.EntityFramework;
using EvreNia.Core.Web.Account;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace EvreNia.Account;

public class SuperAdminInitializerService : AccountInitializerBase, ISuperAdminInitializerService
{
    private readonly IDomainSpecificDbContextFactory<ICoreDbContext> _coreDbContextFactory;
    private readonly ILogger _logger;
    private readonly IServiceProvider _serviceProvider;

    public SuperAdminInitializerService(IDomainSpecificDbContextFactory<ICoreDbContext> coreDbContextFactory,
        IAccountManager accountManager,
        IServiceProvider serviceProvider,
        ILogger<SuperAdminInitializerService> logger) : base(accountManager)
    {
        _coreDbContextFactory = coreDbContextFactory;
        _logger = logger;
        _serviceProvider = serviceProvider;
    }

    public async Task InitializeSuperAdminAsync(string? password)
    {
        // The guard is checked again here, so on a database that already holds any user this
        // method does nothing, even when the caller has already checked.
        if (!IsSuperAdminInitialized())
        {
            using var applicationDbContext = _coreDbContextFactory.CreateDbContext("Default");
            _logger.LogInformation("Generating inbuilt accounts");
            // Returns every provider registered for the interface, one per module, from the
            // provider this service was created with.
            var permissionProviders = _serviceProvider.GetServices<IModuleAuthorizationPermissionProvider>();

            List<string> permissions = new List<string>();
            foreach (var permissionProvider in permissionProviders)
            {
                var superAdminPermissions = permissionProvider.DefaultSuperAdministratorPermissions;
                foreach (var permission in superAdminPermissions)
                {
                    // Cuts off the first 11 characters without checking them, so each listed
                    // string must start with "Permission:". For example,
                    // "Permission:core.roles.view" becomes "core.roles.view". A string listed by
                    // more than one provider is added more than once.
                    permissions.Add(permission.Substring("Permission:".Length));
                }
            }
            await EnsureRoleAsync("Super administrator", "Super administrator", permissions.ToArray());
            await CreateUserAsync("admin", password, "Super Administrator", "admin@example.com",
                "+1 (123) 000-0000", new[] { "Super administrator" }, true);

            await applicationDbContext.SaveChangesAsync();
            _logger.LogInformation("Inbuilt account generation completed");
        }
    }

    public bool IsSuperAdminInitialized()
    {
        using var applicationDbContext = _coreDbContextFactory.CreateDbContext("Default");
        // Counts any user, not only the seeded admin, so a database holding any account counts as
        // initialized.
        return applicationDbContext.Users.Any();
    }

    public async Task<(bool Succeeded, string[] Errors)> ValidatePasswordAsync(string password)
    {
        var errors = new List<string>();
        var pattern = "";
        // A null or empty password yields only the length message, and the character checks below
        // are skipped.
        if (string.IsNullOrEmpty(password))
        {
            errors.Add("Passwords must be at least 6 characters.");
        }
        else
        {
            if (password.Length < 6)
            {
                errors.Add("Passwords must be at least 6 characters.");
            }

            // Any character other than an ASCII letter, a digit, whitespace or a colon satisfies
            // this rule, so "Abc 123" and "Abc:123" still fail it.
            pattern = @"[^a-zA-Z\d\s:]";

            if (!Regex.Match(password, pattern).Success)
            {
                errors.Add("Passwords must have at least one non alphanumeric character.");
            }

            pattern = @"[0-9]";

            if (!Regex.Match(password, pattern).Success)
            {
                errors.Add("Passwords must have at least one digit ('0'-'9').");
            }

            pattern = @"[A-Z]";

            if (!Regex.Match(password, pattern).Success)
            {
                errors.Add("Passwords must have at least one uppercase ('A'-'Z').");
            }
        }

        // Example: "abc" collects four messages (length, special character, digit, uppercase),
        // while "Passw0rd!" collects none.
        bool succeeded = !errors.Any();

        // The tuple is already computed synchronously above, and Task.Run only wraps it in a task.
        return await Task.Run(() =>
        {
            return (succeeded, errors.ToArray());
        });
    }
}
