using System.Collections.Concurrent;

namespace EvreNia.Core.User;

public interface IOnlineUsersRepository
{
    void AddUser(string userId);
    void RemoveUser(string userId);
}

/// <summary>
/// Counts each user's open connections in memory, so a user stays online until the last one closes.
/// </summary>
public class OnlineUsersRepository : IOnlineUsersRepository
{
    private readonly ConcurrentDictionary<string, int> _connections = new();

    public void AddUser(string userId)
    {
        _connections.AddOrUpdate(userId, 1, (_, count) => count + 1);
    }

    public void RemoveUser(string userId)
    {
        if (_connections.AddOrUpdate(userId, 0, (_, count) => count - 1) <= 0)
        {
            _connections.TryRemove(new KeyValuePair<string, int>(userId, 0));
        }
    }
}
