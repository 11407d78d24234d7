/*
 * Reads one console line, finds the command definition for its first word and runs it. Parse takes
 * the text before the first space and compares it, ignoring case, with the words of each available
 * definition. The loop does not stop at a match, so if two definitions share a word, the later one
 * wins. With no match, the line gets an unknown definition that throws when executed. Execute
 * hands the whole original line, the finished flag and the worker wrapper to the chosen
 * definition.
 */
using System;
using System.Linq;
using Garbedor.Infra.Shared.ConsoleLib;

namespace Garbedor.Infra.Agent
{
    class Command
    {
        private readonly string line;
        private readonly CommandDef commandDef;

        private Command(string line, CommandDef commandDef)
        {
            this.line = line;
            this.commandDef = commandDef;
        }

        internal static Command GetConsoleCommand()
        {
            // Resets the colours to white on black before the prompt is written.
            ColorSafeConsole.ForegroundColor = ConsoleColor.White;
            ColorSafeConsole.BackgroundColor = ConsoleColor.Black;
            Console.Write(">");
            return Command.Parse(Console.ReadLine().Trim());
        }

        /// <summary>
        /// Creates a Command based on the given command line.
        /// </summary>
        public static Command Parse(string line)
        {
            string commandPart;
            if (line.Contains(" "))
            {
                // For "log debug" the keyword is "log". An empty line yields "", which matches no
                // word and ends up as an unknown command.
                commandPart = line.Substring(0, line.IndexOf(" "));
            }
            else
            {
                commandPart = line;
            }

            Command result = null;
            foreach (var def in CommandDef.AvailableCommandDefs)
            {
                foreach (var word in def.Words)
                {
                    if (String.Compare(word, commandPart, ignoreCase: true) == 0)
                    {
                        result = new Command(line, def);
                    }
                }
            }

            if (result == null)
            {
                result = new Command(line, new CommandDefUnknown());
            }
            return result;
        }

        internal ConsoleOutput Execute(
            ref bool finished,
            WorkerWrapper workerWrapper)
        {
            return this.commandDef.Execute(this.line, ref finished, workerWrapper);
        }
    }
}
