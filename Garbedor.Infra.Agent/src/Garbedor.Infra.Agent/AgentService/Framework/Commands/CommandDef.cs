/*
 * Base type for console commands. Each subclass supplies its keywords, a help description and the
 * Execute logic that Command dispatches to. The static list is the set that Parse searches and
 * that Help prints.
 */
using System.Collections.Generic;
using Garbedor.Infra.Agent.AgentService;
using Garbedor.Infra.Shared.ConsoleLib;
using Garbedor.Infra.Agent.Lib;
using ConsoleException = Garbedor.Infra.Agent.Lib.ConsoleException;
using Garbedor.Tools.ConsoleWrapper.LogicalItems;
using Garbedor.Tools.ConsoleWrapper;

namespace Garbedor.Infra.Agent
{
    /// <summary>
    /// A class to define a command, including it's keywords and execution logic.
    /// </summary>
    internal abstract class CommandDef
    {
        /// <summary>
        /// Builds new instances on every access. The list order is the order Help shows. It is also
        /// the order in which Parse checks for a match, so a later entry overrides an earlier one
        /// on a shared word. The unknown definition is deliberately left out, so it can never
        /// match.
        /// </summary>
        public static IEnumerable<CommandDef> AvailableCommandDefs
        {
            get
            {
                return new List<CommandDef>() 
                {
                    new CommandDefClear(),
                    new CommandDefContinue(),
                    new CommandDefHelp(),
                    new CommandDefInfo(),
                    new CommandDefLog(),
                    new CommandDefPause(),
                    new CommandDefQuit(),
                    new CommandDefRegister(),
                    new CommandDefReRegister(),
                    new CommandDefStart(),
                    new CommandDefStop(),
                    new CommandDefExportCredentialStore(),
                    new CommandDefImportCredentialStore(),
                    new CommandDefRegisterCredentials(),
                };
            }
        }

        /// <summary>
        /// Implementations signal errors by throwing. They may set finished to true to end the
        /// command loop.
        /// </summary>
        internal abstract ConsoleOutput Execute(string line, ref bool finished, WorkerWrapper workerWrapper);
        internal abstract IEnumerable<string> Words { get; }
        internal abstract string Description { get; }
    }
}
