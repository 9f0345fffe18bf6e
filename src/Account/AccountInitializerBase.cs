using EvreNia.Core.Entities;
using Microsoft.AspNetCore.Identity;

namespace EvreNia.Core.Web.Account
{
    /// <summary>
    /// Initializes the account module.
    /// </summary>
    public abstract class AccountInitializerBase
    {
        private readonly IAccountManager _accountManager;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="accountManager"></param>
        public AccountInitializerBase(IAccountManager accountManager)
        {
            _accountManager = accountManager;
        }

        /// <summary>
        /// Creates a role if it does not exist already.
        /// </summary>
        /// <param name="roleName"></param>
        /// <param name="description"></param>
        /// <returns></returns>
        protected virtual async Task EnsureRoleAsync(string roleName, string? description, IEnumerable<string>? claims)
        {
            // Roles are found by name only. If the role already exists, its description and claims
            // are left unchanged.
            var role = await _accountManager.GetRoleByNameAsync(roleName);
            if (role == null)
            {
                ApplicationRole newRole = new ApplicationRole(roleName, description);
                var (succeeded, errors) = await _accountManager.CreateRoleAsync(newRole, claims);

                if (!succeeded)
                {
                    throw new Exception("Seeding \"" + roleName + "\" role failed. Errors: " + string.Join(Environment.NewLine, errors));
                }
            }
        }

        /// <summary>
        /// Creates a user if it does not exist already.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="email"></param>
        /// <param name="phoneNumber"></param>
        /// <param name="roles"></param>
        /// <returns></returns>
        protected virtual async Task CreateUserAsync(string userName,
            string password,
            string fullName,
            string? email,
            string? phoneNumber,
            IEnumerable<string>? roles,
            bool isAdmin = false)
        {
            // Seeded users start with a confirmed email and are enabled, so they can sign in at
            // once.
            ApplicationUser adminUser = new ApplicationUser
            {
                UserName = userName,
                FullName = fullName,
                Email = email,
                PhoneNumber = phoneNumber,
                EmailConfirmed = true,
                IsEnabled = true,
                IsAdmin = isAdmin
            };

            // Unlike EnsureRoleAsync, this does not check whether the user already exists. Whether
            // a second run fails depends on the account manager, and a failure throws below.
            var (succeeded, errors) = await _accountManager.CreateUserAsync(adminUser, roles, password);
            if (!succeeded)
            {
                throw new Exception("Seeding \"" + userName + "\" user failed. Errors: " + string.Join(Environment.NewLine, errors));
            }
        }
    }
}
