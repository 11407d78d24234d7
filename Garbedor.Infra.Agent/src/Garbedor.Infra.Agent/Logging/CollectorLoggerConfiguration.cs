/*
 * Options type that carries no settings.
 */
#region Using


#endregion

namespace Garbedor.Infra.Agent.Logging;

public class CollectorLoggerConfiguration
{
}
