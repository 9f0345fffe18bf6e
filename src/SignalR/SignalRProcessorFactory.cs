namespace EvreNia.Core.Web.SignalR;

/// <summary>
/// Handles the hub's generic messages of one topic. Modules that need one register it.
/// </summary>
public interface ISignalRProcessor
{
    string Topic { get; }
    Task<object> ProcessAsync(object message);
}

public class SignalRProcessorFactory
{
    private readonly IEnumerable<ISignalRProcessor> _processors;

    public SignalRProcessorFactory(IEnumerable<ISignalRProcessor> processors)
    {
        _processors = processors;
    }

    /// <summary>
    /// The processor registered for the topic, compared lower-case, or null.
    /// </summary>
    public ISignalRProcessor? GetSignalRProcessor(string topic) =>
        _processors.FirstOrDefault(p => p.Topic.ToLowerInvariant() == topic.ToLowerInvariant());
}
