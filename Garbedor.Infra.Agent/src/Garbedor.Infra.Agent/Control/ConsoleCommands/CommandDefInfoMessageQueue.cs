/*
 * Console command "InfoQueue" that prints, between two dividers, how many messages the injected
 * message queue currently holds.
 */
#region Using

using System;
using System.Collections.Generic;
using Garbedor.Infra.Agent.Queue;
using Garbedor.ServiceGuard.ConsoleCommands;

#endregion

namespace Garbedor.Infra.Agent.Control.ConsoleCommands;

public class CommandDefInfoMessageQueue : CommandDef
{
    private readonly IMessageQueue _queue;

    public CommandDefInfoMessageQueue(IMessageQueue queue)
    {
        _queue = queue;
    }

    /// <summary>
    /// Only the exact word "InfoQueue" is listed, unlike the several aliases of the Info command.
    /// </summary>
    public override IEnumerable<string> Words => new List<string> { "InfoQueue" };

    public override ConsoleOutput Execute(string line, ICommandHandler handler)
    {
        var output = new ConsoleOutput();
        output.AddLine(new string('-', Console.BufferWidth - 1));
        output.AddLine("Message queue information");
        // Reads the queue's Count once, when the command runs, so the number is a snapshot.
        output.AddLine($"Number of message in queue: {_queue.Count}");
        output.AddLine(new string('-', Console.BufferWidth - 1));

        return output;
    }

    public override string Description => "Shows information and current status of the message queue.";
}
