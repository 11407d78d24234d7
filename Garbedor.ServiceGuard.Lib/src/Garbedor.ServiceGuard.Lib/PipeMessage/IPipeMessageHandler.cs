/*
 * Contract for turning received pipe text into a PipeMessage and for building the JSON text of
 * each outgoing message type, ready to pass to IPipe.SendMessage.
 */
using Microsoft.Extensions.Logging;
using Garbedor.ServiceGuard.Lib.Update;
using Garbedor.ServiceGuard.Lib.System;
using Garbedor.Shared.Messaging;
using LogEntry = Garbedor.Shared.Messaging.LogEntry;

namespace Garbedor.ServiceGuard.Lib.PipeMessage
{
    public interface IPipeMessageHandler
	{
		/// <summary>
		/// A null logger is allowed; PipeMessageHandler then logs nothing.
		/// </summary>
		PipeMessage ProcessMessage(string messageString, ILogger? logger);

		string CreateAliveMessageString();
        string CreateCollectorComMessageString();
        string CreateRestartMessageString();
		string CreateRestartMeMessageString();
		string CreateRestartingMessageString();
		string CreateRequireLoadDataMessageString();
		string CreateLoadDataMessageString(bool isRequired, Version version);
		string CreateUpdateMessageString(List<DownloadFile> archives, Version version);
		/// <summary>
		/// Null archives mark that the receiver has nothing to download.
		/// </summary>
		string CreateUpdateMeMessageString(List<DownloadFile>? archives, Version version, bool isConsole);
        string CreateUpdateFailedMessageString(string messageString, AgentUpdateResult error);
        string CreateServiceGuardLogMessageString(LogEntry agentLogMessage);
    }
}
