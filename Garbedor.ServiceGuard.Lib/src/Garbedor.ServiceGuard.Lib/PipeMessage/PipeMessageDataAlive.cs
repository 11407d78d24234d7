/*
 * Shape of an Alive message's Data, which ServiceControl deserializes to track versions.
 */
using System;

namespace Garbedor.ServiceGuard.Lib.PipeMessage
{
    public class PipeMessageDataAlive
    {
        public Version? Version { get; set; }

        public string? ProductVersion { get; set; }
    }
}
