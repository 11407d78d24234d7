/*
 * Collects text parts, each with its own colors and a flag for ending the line, and WriteToConsole
 * writes them in order. The default colors are the console's colors at the moment the
 * ConsoleOutput is created, so a later color change does not affect AddLine calls that omit
 * colors. WriteToConsole leaves the console in the last part's colors; CommandHandler.Execute
 * resets them afterwards.
 */
using System;
using System.Collections.Generic;

namespace Garbedor.ServiceGuard.ConsoleCommands
{
	// ReSharper disable once InconsistentNaming
	public class ConsoleOutput
	{
		private List<ConsoleOutputPart> parts = new List<ConsoleOutputPart>();

		/// <summary>
		/// Used by the AddLine overloads that omit the background color, or both colors.
		/// </summary>
		private readonly ConsoleColor _defaultBackground = Console.BackgroundColor;
		private readonly ConsoleColor _defaultForeground = Console.ForegroundColor;

		public ConsoleOutput(string text)
		{
			parts.Add(new ConsoleOutputPart(text));
		}

		public ConsoleOutput(string text, ConsoleColor foregroundColor)
		{
			parts.Add(new ConsoleOutputPart(text, foregroundColor, Console.BackgroundColor));
		}

		public ConsoleOutput()
		{
		}

		public void WriteToConsole()
		{
			foreach (ConsoleOutputPart output in parts)
			{
				Console.ForegroundColor = output.ForegroundColor;
				Console.BackgroundColor = output.BackgroundColor;

				// A part with NewLine false lets the next part continue on the same line, as Help
				// does for a command's words and its description.
				if (output.NewLine)
				{
					Console.WriteLine(output.Text);
				}
				else
				{
					Console.Write(output.Text);
				}
			}
		}

		public void AddLine(string text)
		{
			AddLine(text, true);
		}

		public void AddLine(string text, ConsoleColor foregroundColor, ConsoleColor backgroundColor)
		{
			AddLine(text, foregroundColor, backgroundColor, true);
		}

		public void AddLine(string text, bool newLine)
		{
			AddLine(text, _defaultForeground, _defaultBackground, newLine);
		}

		/// <summary>
		/// Only the foreground is chosen here; the background falls back to _defaultBackground.
		/// </summary>
		public void AddLine(string text, ConsoleColor foregroundColor, bool newLine)
		{
			parts.Add(new ConsoleOutputPart(text, foregroundColor, _defaultBackground, newLine));
		}

		public void AddLine(string text, ConsoleColor foregroundColor, ConsoleColor backgroundColor, bool newLine)
		{
			parts.Add(new ConsoleOutputPart(text, foregroundColor, backgroundColor, newLine));
		}

		/// <summary>
		/// Red text prefixed with "Error: " that ends the line; for example, AddErrorLine("x")
		/// prints "Error: x".
		/// </summary>
		public void AddErrorLine(string text)
		{
			parts.Add(new ConsoleOutputPart("Error: " + text, ConsoleColor.Red, _defaultBackground));
		}
	}

	/// <summary>
	/// One written segment; the constructors without a newLine argument end the line.
	/// </summary>
	internal class ConsoleOutputPart
	{
		internal ConsoleColor BackgroundColor { get; set; }
		internal ConsoleColor ForegroundColor { get; set; }
		internal string Text { get; set; }
		internal bool NewLine { get; set; }

		/// <summary>
		/// Takes both colors from the console as it is when the part is created.
		/// </summary>
		internal ConsoleOutputPart(string text)
		{
			NewLine = true;
			BackgroundColor = Console.BackgroundColor;
			ForegroundColor = Console.ForegroundColor;
			Text = text;
		}

		public ConsoleOutputPart(string text, ConsoleColor foregroundColor, ConsoleColor backgroundColor)
		{
			NewLine = true;
			ForegroundColor = foregroundColor;
			BackgroundColor = backgroundColor;
			Text = text;
		}

		public ConsoleOutputPart(string text, ConsoleColor foregroundColor, ConsoleColor backgroundColor, bool newLine)
		{
			Text = text;
			ForegroundColor = foregroundColor;
			BackgroundColor = backgroundColor;
			NewLine = newLine;
		}
	}
}
