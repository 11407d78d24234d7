using Newtonsoft.Json;
using System;

namespace Garbedor.ServiceGuard.Lib.PipeMessage
{
    /// <summary>
    /// Members take implicit values from 0 in declaration order, so inserting or reordering one
    /// changes the numbers of all later members.
    /// </summary>
    public class PipeMessage
    {

        public enum MessageType
        {
            /// <summary>
            /// Too singal a service to restart
            /// </summary>
            Restart,
            RestartMe,
            /// <summary>
            /// Telling ServiceGuard that we're going to restart
            /// </summary>
            Restarting,
            RequireLoadData,
            LoadData,
            Alive,
            Update,
            UpdateMe,
            UpdateResult,
            CollectorCom,
            ServiceGuardLogMessage, // this is used to log messages in servicegaurd idea is to server agent and monitorservices behind an firewall (log messages)
            Unknown,
        }

        public MessageType Type { get; set; }

        public DateTime CreatedOn { get; set; }

        public string Data { get; set; }

        public PipeMessage()
        {
            // Set in UTC at construction; a deserializer that calls this constructor and then
            // assigns properties will overwrite it.
            CreatedOn = DateTime.UtcNow;

        }

        public PipeMessage(MessageType type) : this()
        {
            Type = type;
        }

    }
}
