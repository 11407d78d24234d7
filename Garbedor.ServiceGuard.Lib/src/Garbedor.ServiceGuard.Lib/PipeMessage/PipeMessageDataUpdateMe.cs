/*
 * Payload carrying console and download flags, a version and a list of download files; properties
 * only, no logic.
 */
using System;
using System.Collections.Generic;
using Garbedor.ServiceGuard.Lib.Update;

namespace Garbedor.ServiceGuard.Lib.PipeMessage
{
    public class PipeMessageDataUpdateMe
    {
        public bool IsConsole { get; set; }

        public bool RequireDownload { get; set; }

        public Version Version { get; set; }

        public List<DownloadFile> Archives { get; set; }
    }
}
