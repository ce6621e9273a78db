/*
 * Forwards failed sign-in attempts to the running collector; until Collector.Instance is published
 * by its start, these events are dropped without a trace.
 */
using System.Threading.Tasks;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Events.Authentication;

namespace AccessLog;

/// <summary>auth failure consumer. <see cref="LoginConsumer"/></summary>
public sealed class LoginFailedConsumer : IEventConsumer<AuthenticationRequestEventArgs>
{
    public Task OnEvent(AuthenticationRequestEventArgs eventArgs)
    {
        Collector.Instance?.OnLoginFailed(eventArgs);
        return Task.CompletedTask;
    }
}
