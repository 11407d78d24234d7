/*
 * Payload pairing a version with a list of download files; no logic.
 */
using System;
using System.Collections.Generic;
using Garbedor.ServiceGuard.Lib.Update;

namespace Garbedor.ServiceGuard.Lib.PipeMessage
{
    public class PipeMessageDataUpdate
    {
        public Version Version { get; set; }

        public List<DownloadFile> Archives { get; set; }
    }
}
