/*
 * Handles a restart command from the collector. As a service it starts RestartAgent.bat without
 * the shell; in console mode it only prints a red notice that the command is ignored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Garbedor.Tools.ConsoleWrapper;

namespace Garbedor.Infra.Agent
{
    internal class RestartAgent
    {
        internal static void Execute(bool isService)
        {
            if (isService)
            {
                RestartService();
            }
            else
            {
                RestartConsole();
            }

        }
        
        private static void RestartConsole()
        {
            ConsoleOutput message = new ConsoleOutput("The Garbedor Infra Collector issued a restart command, which is ignored because the agent is running in console mode.", ConsoleColor.Red);
            message.WriteToConsole();
        }


        private static void RestartService()
        {
            using (Process process = new Process())
            {
                // The batch file is looked up beside the running assembly, so finding it does not
                // depend on the process's current working directory.
                process.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "RestartAgent.bat");
                process.StartInfo.UseShellExecute = false;
                process.Start();
            }

        }
    }
}
