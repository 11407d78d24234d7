/*
 * Runs one read, parse and execute cycle of the interactive console on each Execute call.
 * GetConsoleCommand prompts and reads a trimmed line, Parse picks the CommandDef whose word
 * matches the first word, and the resulting ConsoleOutput is written out. Any exception along the
 * way is printed as an error line instead of propagating, and console colors are reset afterwards.
 * Subclasses supply Start, Stop and IsRunning and may override the command list. The Quit command
 * reaches the host only through the action stored with SetStopAction.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Garbedor.ServiceGuard.ConsoleCommands.CommandDefs;
using Garbedor.ServiceGuard.Lib.PipeCommunication;
using Garbedor.ServiceGuard.Lib.Service;

namespace Garbedor.ServiceGuard.ConsoleCommands
{
	public abstract class CommandHandler : ICommandHandler
	{
		private readonly IPipe _pipe;
		private readonly IServiceControl _service;
		private readonly ILogger _logger;
		/// <summary>
		/// Null until SetStopAction is called; StopService does nothing while it is unset.
		/// </summary>
		private Action _stopAction;
		public abstract string Start();
		public abstract string Stop();
		public abstract bool IsRunning();

		protected CommandHandler(IPipe pipe, IServiceControl service, ILogger logger)
		{
			_pipe = pipe;
			_service = service;
			_logger = logger;
		}

		/// <summary>
		/// The available commands, add new commands here
		/// </summary>
		public virtual IEnumerable<CommandDef> AvailableCommandDefs => new List<CommandDef>
		{
			new CommandDefPipe(_pipe),
			new CommandDefService(_service),
			new CommandDefClear(),
			new CommandDefHelp(),
			new CommandDefQuit()
		};

		public Command GetConsoleCommand()
		{
			Console.ForegroundColor = ConsoleColor.White;
			Console.Write(">");
			string input = Console.ReadLine()?.Trim();

			return Parse(input);
		}

		public Command Parse(string line)
		{
			string firstWord;
			// The first word is the text before the first space. A line without a space, or a null
			// line, is compared whole, and null never matches a word.
			if (!string.IsNullOrEmpty(line) && line.Contains(" "))
			{
				firstWord = line.Substring(0, line.IndexOf(" ", StringComparison.Ordinal));
			}
			else
			{
				firstWord = line;
			}

			Command command = null;
			// AvailableCommandDefs builds new definitions on every access, so each parse gets
			// fresh instances.
			foreach (CommandDef commandDef in AvailableCommandDefs)
			{
				foreach (string commandDefWord in commandDef.Words)
				{
					// The loops do not stop at a match, so if two definitions share a word, the
					// later one in the list wins.
					if (string.Compare(commandDefWord, firstWord, StringComparison.OrdinalIgnoreCase) == 0)
					{
						command = new Command(line, commandDef);
					}
				}
			}

			// Unmatched input still yields a Command; CommandDefUnknown throws when executed, and
			// Execute prints that as an error.
			return command ?? new Command(line, new CommandDefUnknown());
		}

		public virtual void Execute()
		{
			try
			{
				Command commandToExecute = GetConsoleCommand();
				ConsoleOutput result = commandToExecute.Execute(this);

				result.WriteToConsole();
			}
			catch (Exception ex)
			{
				WriteExceptionInfo(ex);
			}
			finally
			{
				Console.ResetColor();
			}
		}

		public void SetStopAction(Action action)
		{
			_stopAction = action;
		}

		public void StopService()
		{
			if (_stopAction != null)
			{
				_stopAction();
			}
		}

		public IEnumerable<CommandDef> GetCommandDefs()
		{
			return AvailableCommandDefs;
		}

		/// <summary>
		/// With Information logging enabled the full exception text, including the stack trace, is
		/// shown; otherwise only the message is shown.
		/// </summary>
		private void WriteExceptionInfo(Exception ex)
		{
			ConsoleOutput result = new ConsoleOutput();
			if (_logger.IsEnabled(LogLevel.Information))
			{
				result.AddErrorLine(ex.ToString());
			}
			else
			{
				result.AddErrorLine(ex.Message);
			}

			result.WriteToConsole();
		}
	}
}
