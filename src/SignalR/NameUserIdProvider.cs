/*
 * Identifies SignalR users by their JWT "sub" claim; a user without that claim makes First throw.
 */
using EvreNia.Core.Web.SignalR.Hubs;
using Microsoft.AspNetCore.SignalR;
using System.Security.Claims;

namespace EvreNia.Core.Web.SignalR
{
    public class NameUserIdProvider : IUserIdProvider
    {
        public string GetUserId(HubConnectionContext connection)
        {
            return connection.User?.Claims.First(c => c.Type == "sub").Value;
        }
    }
}
