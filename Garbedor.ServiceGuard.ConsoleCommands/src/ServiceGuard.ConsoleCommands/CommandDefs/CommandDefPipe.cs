/*
 * Implements the "pipe" console command: args[1] selects which message PipeMessageHandler builds
 * and IPipe.SendMessage sends to the other service. A send that returns false adds an error line
 * instead of throwing. A missing or unknown subcommand, or bad UpdateFailed arguments, throw
 * ConsoleException, which CommandHandler prints as an error. Subcommands are matched
 * case-sensitively, so "pipe alive" works, while "pipe Alive" and "pipe restart" fall to the
 * default case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garbedor.ServiceGuard.ConsoleCommands;
using Garbedor.ServiceGuard.Lib.PipeCommunication;
using Garbedor.ServiceGuard.Lib.PipeMessage;
using Garbedor.ServiceGuard.Lib.Update;
using Garbedor.Shared.Messaging;

namespace Garbedor.ServiceGuard.ConsoleCommands.CommandDefs
{
	public class CommandDefPipe : CommandDef
	{
		private readonly IPipe _pipe;

		public override IEnumerable<string> Words => new List<string> {"Pipe"};

		public CommandDefPipe(IPipe pipe)
		{
			_pipe = pipe;
		}

		public override ConsoleOutput Execute(string line, ICommandHandler handler)
		{
			ConsoleOutput result = new ConsoleOutput();

			// A null or empty line throws the same kind of ConsoleException as a line without a
			// subcommand.
			if (!string.IsNullOrEmpty(line))
			{
				PipeMessageHandler pipeMessageHandler = new PipeMessageHandler();

				// args[0] is the command word itself, so the subcommand is at index 1.
				List<string> args = line.ParseArguments().ToList();
				if (args.Count > 1)
				{
					switch (args[1])
					{
						case "alive":
							bool aliveSucceeded = _pipe.SendMessage(pipeMessageHandler.CreateAliveMessageString());
							if (aliveSucceeded)
								result.AddLine("Sent alive message");
							else
								result.AddErrorLine("Failed in sending alive message");
							break;
						case "Restart":
							bool restartSucceeded = _pipe.SendMessage(pipeMessageHandler.CreateRestartMessageString());
							if (restartSucceeded)
								result.AddLine("Sent restart message");
							else
								result.AddErrorLine("Failed in sending restart message");
							break;
						case "RestartMe":
							bool restartMeSucceeded = _pipe.SendMessage(pipeMessageHandler.CreateRestartMeMessageString());
							if (restartMeSucceeded)
								result.AddLine("Sent RestartMe message");
							else
								result.AddErrorLine("Failed in sending RestartMe message");
							break;
						case "Update":
							bool updateSucceeded = _pipe.SendMessage(pipeMessageHandler.CreateUpdateMessageString(null, null));
							if (updateSucceeded)
								result.AddLine("Sent Update message");
							else
								result.AddErrorLine("Failed in sending Update message");
							break;
						case "UpdateMe":
							bool updateMeSucceeded = _pipe.SendMessage(pipeMessageHandler.CreateUpdateMeMessageString(null, null, true));
							if (updateMeSucceeded)
								result.AddLine("Sent UpdateMe message");
							else
								result.AddErrorLine("Failed in sending UpdateMe message");
							break;
						case "UpdateFailed":
							// Placeholder for when no type is given. It is never sent, because
							// fewer than four arguments throw below.
							AgentUpdateResult updateResult = (AgentUpdateResult)(-1);
							if (args.Count > 2)
							{
								// This Enum.TryParse overload is case-sensitive and also accepts
								// numeric strings.
								if (!Enum.TryParse(args[2], out updateResult))
									throw new ConsoleException("Unknown error type " + args[2]);
							}

							string message = string.Empty;
							// Only args[3] becomes the message, so text containing spaces must be
							// quoted, as in pipe UpdateFailed {type} "disk full". Any further
							// arguments are ignored.
							if (args.Count > 3)
								message = args[3];
							else
								throw new ConsoleException(
									"Pipe message update failed requires format \"pipe UpdateFailed {messageType} {message}\"");

							bool updateFailedSucceeded =
								_pipe.SendMessage(pipeMessageHandler.CreateUpdateFailedMessageString(message, updateResult));
							if (updateFailedSucceeded)
								result.AddLine("Sent UpdateFailed message");
							else
								result.AddErrorLine("Failed in sending UpdateFailed message");
							break;
						// Only lists the subcommands; nothing is sent.
						case "help":
							result.AddLine("Pipe command requires additional information to determine which message is sent: 'pipe <command>'");
							result.AddLine("Available pipe commands:");
							result.AddLine("\t alive: Sent an extra alive message to the service(guard)");
							result.AddLine("\t Restart: Sent the restart command to the service(guard). Will restart the other service");
							result.AddLine("\t RestartMe: Sent the restartMe command to the service(guard). Will trigger the other service to try and restart this process");
							result.AddLine("\t Update: Sent the update command to the service(guard). Will trigger the update functionality in the serviceguard");
							result.AddLine("\t UpdateMe: Sent the updateMe command to the service(guard). Will trigger a download and a restart of this service");
							result.AddLine("\t UpdateFailed: Sent an update failed message to the service(guard)");
							break;
						default:
							throw new ConsoleException("Unknown pipe message command. Try pipe help for available messages.");
					}
				}
				else
				{
					throw new ConsoleException("Pipe message requires additional pipe command. See 'pipe help' for more information");
				}
			}
			else
			{
				throw new ConsoleException("Pipe message requires additional pipe command.See 'pipe help' for more information");
			}

			return result;
		}

		public override string Description => "Sends the given message to the service(guard) service";
	}
}
