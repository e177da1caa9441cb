/*
 * SignalR hub that sends whatever status string a client passes in to every connected client under
 * the callerIdHub event.
 */
using Microsoft.AspNetCore.SignalR;

namespace ValvoTix.Hubs
{
    public class CallerIdHUB : Hub
    {
        public async Task SendCallerId(string status)
        {
            await Clients.All.SendAsync("callerIdHub", status);
        }
    }
}
