/*
 * Turns an agent release notice from the collector into an update request sent over a pipe. The
 * release data is copied into a single DownloadFile and its version string is parsed. A guard
 * update uses one pipe message form, and any other release uses a second form with a false flag.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using Garbedor.Infra.Shared.Messaging;
using Garbedor.Shared.Messaging;
using Garbedor.ServiceGuard.Lib.Update;
using Garbedor.ServiceGuard.Lib.PipeCommunication;
using Garbedor.ServiceGuard.Lib.PipeMessage;

namespace Garbedor.Infra.Agent.Collector
{
    public class UpdateListener : IMessagePartListener
    {
        private readonly ILogger _logger;
        private readonly IPipe _pipe;
        public UpdateListener(IPipe pipe, ILogger logger)
        {
            _logger = logger;
            _pipe = pipe;
        }

        public void HandleMessagePart(IMessagePart part)
        {
            using (_logger.BeginScope($"UpdateListener HandleMessagePart"))
            {
                // Throws InvalidCastException for any other part type; MessagePartHandler routes
                // only AgentReleaseData here.
                AgentReleaseData releaseData = (AgentReleaseData)part;

                var downloadfile = new DownloadFile()
                {
                    Name = releaseData.FileName,
                    Hash = releaseData.FileHash,
                    HashAlgorithm = releaseData.FileHashAlgorithm,
                    Url = releaseData.DownloadUrl,
                    FileCount = releaseData.FileCount,
                };

                var pipeMessageHandler = new PipeMessageHandler();

                // new Version needs at least major.minor: "1.2.3" parses, while "1" throws
                // ArgumentException, which reaches MessagePartHandler and is wrapped and logged
                // there.
                if (releaseData.AgentGuardUpdate)
                {
                    _pipe.SendMessage(pipeMessageHandler.CreateUpdateMessageString(
                            new List<DownloadFile>() { downloadfile },
                            new Version(releaseData.VersionNumber)));
                }
                else
                {
                    _pipe.SendMessage(pipeMessageHandler.CreateUpdateMeMessageString(
                            new List<DownloadFile>() { downloadfile },
                            new Version(releaseData.VersionNumber), 
                            false));
                }
            }// End of using, EndScope
        }
    }
}
