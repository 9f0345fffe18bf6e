/*
 * Seeds the super administrator; the tests expect a second seeding to keep the first password.
 */
namespace EvreNia.Core.Account;

public interface ISuperAdminInitializerService
{
    Task InitializeSuperAdminAsync(string? password);
    bool IsSuperAdminInitialized();
    Task<(bool Succeeded, string[] Errors)> ValidatePasswordAsync(string password);
}
