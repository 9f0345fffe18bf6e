/*
 * Central SignalR hub for authenticated users. It tracks which users are connected, broadcasts
 * chat messages and routes topic messages to processors. Context.UserIdentifier here is the "sub"
 * claim chosen by NameUserIdProvider.
 */
using System.Threading.Tasks;
using EvreNia.Core.User;
using EvreNia.Core.Helpers;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Authorization;
using System;

namespace EvreNia.Core.Web.SignalR.Hubs;

[Authorize]
public class MainHub : Hub
{
    private readonly IOnlineUsersRepository _onlineUsersStore;
    private readonly SignalRProcessorFactory _signalRProcessorFactory;

    public MainHub(IOnlineUsersRepository onlineUsersStore, SignalRProcessorFactory signalRProcessorFactory)
    {
        _onlineUsersStore = onlineUsersStore;
        _signalRProcessorFactory = signalRProcessorFactory;
    }

    public async Task SendMessage(string user, string message)
    {
        // Sends the message to every connected client, with the caller's identifier as the sender.
        await Clients.All.SendAsync("Message", Context.UserIdentifier, WebsocketMethodType.Message, message);
    }

    public async Task<object> ReceiveGenericMessageAsync(string topic, object message)
    {
        // Topics are lowercased before lookup, so "Status" and "status" reach the same processor.
        // An unknown topic returns null to the caller.
        var processor = _signalRProcessorFactory.GetSignalRProcessor(topic.ToLowerInvariant());
        if (processor != null)
        {
            return await processor.ProcessAsync(message);
        }
        return null;
    }

    public override Task OnConnectedAsync()
    {
        // Each connection adds its user here, and the matching removal runs in
        // OnDisconnectedAsync, also when the connection ends with an error.
        _onlineUsersStore.AddUser(Context.UserIdentifier);
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception exception)
    {
        _onlineUsersStore.RemoveUser(Context.UserIdentifier);
        return base.OnDisconnectedAsync(exception);
    }
}
