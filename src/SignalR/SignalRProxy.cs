/*
 * Sends SignalR messages to MainHub clients from outside the hub, either to every connection or to
 * all connections of one user id, as NameUserIdProvider assigns it.
 */
using EvreNia.Core.Abstractions;
using EvreNia.Core.Web.SignalR.Hubs;
using Microsoft.AspNetCore.SignalR;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvreNia.Core.Web.SignalR
{
    public class SignalRProxy : ISignalR
    {
        private readonly IHubContext<MainHub> _hub;

        public SignalRProxy(IHubContext<MainHub> hub)
        {
            _hub = hub;
        }
        public async Task SendToAllUsersAsync(string method, CancellationToken cancellationToken = default, params object[] arguments)
        {
            // An explicit null array becomes an empty one, so clients receive the method call with
            // no arguments.
            arguments = arguments ?? new object[] { };
            await _hub.Clients.All.SendCoreAsync(method, arguments, cancellationToken);
        }

        public async Task SendToUserAsync(string userId, string method, CancellationToken cancellationToken = default, params object[] arguments)
        {
            arguments = arguments ?? new object[] { };
            await _hub.Clients.User(userId).SendCoreAsync(method, arguments, cancellationToken);
        }
    }
}
