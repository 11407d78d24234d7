/*
 * Splits a command line into arguments at whitespace and keeps whitespace inside double quotes.
 * For example, pipe UpdateFailed T "disk full" gives pipe, UpdateFailed, T and disk full. Null or
 * blank input yields nothing, and the result is produced lazily.
 */
using System.Collections.Generic;
using System.Text;

namespace Garbedor.ServiceGuard.ConsoleCommands
{
	public static class StringExtensions
	{
		public static IEnumerable<string> ParseArguments(this string commandLine)
		{
			if (string.IsNullOrWhiteSpace(commandLine))
				yield break;
			var sb = new StringBuilder();
			var inQuote = false;
			foreach (var c in commandLine)
			{
				if (c == '"' && !inQuote)
				{
					inQuote = true;
					continue;
				}
				if (c != '"' && (!char.IsWhiteSpace(c) || inQuote))
				{
					sb.Append(c);
					continue;
				}
				// Runs of separators produce no empty arguments.
				if (sb.Length <= 0)
					continue;
				var result = sb.ToString();
				sb.Clear();
				inQuote = false;
				yield return result;
			}
			if (sb.Length > 0)
				yield return sb.ToString();
		}
	}
}
