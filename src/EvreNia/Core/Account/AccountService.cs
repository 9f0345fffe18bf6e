namespace EvreNia.Core.Account;

/// <summary>
/// Registered by the core module; nothing in this service calls it.
/// </summary>
public interface IAccountService
{
}

public class AccountService : IAccountService
{
}
