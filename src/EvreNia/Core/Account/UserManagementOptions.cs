/*
 * False unless configured; the tests expect deletion to be refused then.
 */
namespace EvreNia.Core.Account;

public class UserManagementOptions
{
    public bool IsUserDeletionAllowed { get; set; }
}
