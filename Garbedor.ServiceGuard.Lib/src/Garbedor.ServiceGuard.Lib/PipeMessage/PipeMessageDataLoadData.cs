/*
 * Plain data holder: two load-related flags plus an optional version.
 */
using System;

namespace Garbedor.ServiceGuard.Lib.PipeMessage
{
    public class PipeMessageDataLoadData
    {
        public bool RequireLoad { get; set; }

        public bool CheckUpdate { get; set; }

        public Version? Version { get; set; }
    }
}
