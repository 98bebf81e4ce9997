// Stand-in for ABP's distributed event bus: there is no message broker here, so each event is
// written to the application log.
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Volo.Abp.EventBus.Distributed;

public interface IDistributedEventBus
{
    Task PublishAsync<TEvent>(TEvent eventData)
        where TEvent : class;
}

public class LoggingDistributedEventBus : IDistributedEventBus
{
    private readonly ILogger<LoggingDistributedEventBus> _logger;

    public LoggingDistributedEventBus(ILogger<LoggingDistributedEventBus> logger)
    {
        _logger = logger;
    }

    public Task PublishAsync<TEvent>(TEvent eventData)
        where TEvent : class
    {
        _logger.LogInformation("Published {EventName}: {EventData}", typeof(TEvent).Name, JsonSerializer.Serialize(eventData));
        return Task.CompletedTask;
    }
}
