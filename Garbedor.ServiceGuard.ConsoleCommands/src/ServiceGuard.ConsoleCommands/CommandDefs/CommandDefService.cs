/*
 * Implements "service", which reports the IServiceControl's name, status, last-seen time and
 * version between two dashed lines. A bare "service" or "service status" gives the same report;
 * unknown subcommands, matched case-sensitively, throw ConsoleException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garbedor.ServiceGuard.ConsoleCommands;
using Garbedor.ServiceGuard.Lib.Service;

namespace Garbedor.ServiceGuard.ConsoleCommands.CommandDefs
{
	public class CommandDefService : CommandDef
	{
		private readonly IServiceControl _service;

		public override IEnumerable<string> Words => new List<string> { "Service" };

		public CommandDefService(IServiceControl service)
		{
			_service = service;
		}

		public override ConsoleOutput Execute(string line, ICommandHandler handler)
		{
			ConsoleOutput result = new ConsoleOutput();

			if (!string.IsNullOrEmpty(line))
			{
				List<string> args = line.ParseArguments().ToList();
				if (args.Count > 1)
				{
					switch (args[1])
					{
						case "status":
							WriteStatus(result);
							break;
						case "help":
							// Writes straight to the console instead of into result, so the
							// returned output stays empty.
							Console.WriteLine("Available service commands:");
							Console.WriteLine("\t status: Get the service status information");
							break;
						default:
							throw new ConsoleException("Unknown service command. Try service help for available commands.");
					}
				}
				else
				{
					WriteStatus(result);
				}
			}
			else
			{
				WriteStatus(result);
			}

			return result;
		}

		public override string Description => "Control the configured service";

		private void WriteStatus(ConsoleOutput result)
		{
			// A separator one character shorter than the buffer width, for example 79 dashes for
			// an 80-column buffer.
			result.AddLine(new string('-', Console.BufferWidth - 1));

			result.AddLine("Service: " + _service.GetName());
			result.AddLine($"Status: {_service.GetStatus()}");
			result.AddLine($"Last seen: {_service.LastSeen}");
			result.AddLine($"Version: {_service.ServiceVersion} ({_service.ServiceProductVersion})");

			result.AddLine(new string('-', Console.BufferWidth - 1));
		}
	}
}
