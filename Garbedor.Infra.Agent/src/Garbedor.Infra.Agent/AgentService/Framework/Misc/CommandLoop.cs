/*
 * Runs the interactive console. It creates a WorkerWrapper that is disposed when the loop exits,
 * and prints the info block. It then runs an optional startup command and reads and executes
 * commands until one sets finished. Exceptions inside the loop are printed in red and the loop
 * continues. An exception from the startup command is not caught here: it leaves the using block,
 * which disposes the wrapper, and propagates to the caller.
 */
using System;
using Garbedor.Infra.Agent.AgentService;
using Garbedor.Infra.Agent.Lib;
using Garbedor.Infra.Shared.ConsoleLib;
using ConsoleException = Garbedor.Infra.Agent.Lib.ConsoleException;

namespace Garbedor.Infra.Agent
{
    class CommandLoop
    {
        private WorkerWrapper workerWrapper;

        private void Execute(string startCommandLine)
        {
            using (this.workerWrapper = new WorkerWrapper(readerOnly: false))
            {
                bool finished = false;

                InfoBlock.CreateConsoleOutput(workerWrapper).WriteToConsole();

                // A null, empty or whitespace start line skips the startup step.
                if (!string.IsNullOrWhiteSpace(startCommandLine))
                {
                    ConsoleOutput output = new ConsoleOutput(String.Format("Execute startup command: {0}", startCommandLine), ConsoleColor.DarkMagenta);
                    output.WriteToConsole();
                    var startCommmand = Command.Parse(startCommandLine);
                    // The startup command can itself set finished, e.g. "quit", and then the read
                    // loop never runs.
                    var startResult = startCommmand.Execute(ref finished, workerWrapper);
                    startResult.WriteToConsole();
                }

                while (!finished)
                {
                    try
                    {
                        var command = Command.GetConsoleCommand();
                        var output = command.Execute(ref finished, workerWrapper);
                        output.WriteToConsole();
                    }
                    catch (Exception ex)
                    {
                        // Covers both ConsoleException from state checks or unknown commands and
                        // any other failure. Neither ends the loop.
                        WriteExceptionInfo(ex);
                    }
                }
            }
        }

        private void WriteExceptionInfo(Exception ex)
        {
            using (ConsoleColorChanger.Create(ConsoleColor.Red, ConsoleColor.Black))
            {
                Console.WriteLine(ExceptionHandler.GetExceptionText(ex));
            }
        }

        internal static void Start(string startCommandLine)
        {
            var loop = new CommandLoop();
            loop.Execute(startCommandLine);
        }
    }
}
