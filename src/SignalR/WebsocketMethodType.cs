/*
 * Hub method names; the tests subscribe by nameof on these values.
 */
namespace EvreNia.Core.Web.SignalR;

public enum WebsocketMethodType
{
    Message,
    ForceRefreshToken,
    ForceLogout
}
