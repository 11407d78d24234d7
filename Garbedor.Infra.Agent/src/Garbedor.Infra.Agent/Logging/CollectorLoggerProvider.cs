/*
 * Logger provider that keeps one CollectorLogger per category name. All of them share the
 * configured options and one message queue.
 */
#region Using

using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Garbedor.Infra.Agent.Queue;

#endregion

namespace Garbedor.Infra.Agent.Logging;

public class CollectorLoggerProvider : ILoggerProvider
{
    private readonly CollectorLoggerConfiguration _config;

    private readonly ConcurrentDictionary<string, CollectorLogger> _loggers =
        new ConcurrentDictionary<string, CollectorLogger>();

    private readonly IMessageQueue _queue;

    public CollectorLoggerProvider(
        IOptions<CollectorLoggerConfiguration> options,
        IMessageQueue queue)
    {
        _config = options.Value;
        _queue = queue;
    }

    public ILogger CreateLogger(string categoryName)
    {
        // GetOrAdd returns the existing logger for a repeated category name, so each category gets
        // a single instance.
        return _loggers.GetOrAdd(categoryName, name => new CollectorLogger(name, _config, _queue));
    }

    public void Dispose()
    {
        // Dispose only empties the cache; the loggers themselves hold nothing to release.
        _loggers.Clear();
    }
}
