using System.Threading.Tasks;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Events.Authentication;

namespace AccessLog;

/// <summary>
/// Primeste autentificarile reusite si le transmite colectorului.
/// </summary>
public sealed class LoginConsumer : IEventConsumer<AuthenticationResultEventArgs>
{
    public Task OnEvent(AuthenticationResultEventArgs eventArgs)
    {
        // Logins arriving before the collector starts, or after its start fails, are ignored.
        Collector.Instance?.OnLogin(eventArgs);
        return Task.CompletedTask;
    }
}
