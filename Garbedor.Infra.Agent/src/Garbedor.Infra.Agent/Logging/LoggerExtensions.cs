/*
 * Registers CollectorLoggerProvider as a singleton logger provider and binds
 * CollectorLoggerConfiguration options through the supplied configure action.
 */
#region Using

using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

#endregion

namespace Garbedor.Infra.Agent.Logging;

public static class LoggerExtensions
{
    public static ILoggingBuilder AddCollectorLogger(
        this ILoggingBuilder builder,
        Action<CollectorLoggerConfiguration> configure)
    {
        // The provider's IMessageQueue must also be registered, or the provider cannot be created.
        builder.Services.AddSingleton<ILoggerProvider, CollectorLoggerProvider>();
        builder.Services.Configure(configure);

        return builder;
    }
}
