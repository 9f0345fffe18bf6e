/*
 * Hub push contract, to everyone or to one user; the cancellation token comes before the params
 * arguments.
 */
namespace EvreNia.Core.Abstractions;

public interface ISignalR
{
    Task SendToAllUsersAsync(string method, CancellationToken cancellationToken = default, params object[] arguments);
    Task SendToUserAsync(string userId, string method, CancellationToken cancellationToken = default, params object[] arguments);
}
