/*
 * Sets console colors while an instance lives, typically inside a using block. Dispose sets white
 * on black rather than restoring the earlier colors.
 */
using System;

namespace Garbedor.ServiceGuard.ConsoleCommands
{
	public class ConsoleColorChanger : IDisposable
	{
		public ConsoleColorChanger(ConsoleColor foreground, ConsoleColor background)
		{
			Console.ForegroundColor = foreground;
			Console.BackgroundColor = background;
		}

		public static ConsoleColorChanger Create(ConsoleColor foreground, ConsoleColor background)
		{
			return new ConsoleColorChanger(foreground, background);
		}

		public void Dispose()
		{
			Console.ForegroundColor = ConsoleColor.White;
			Console.BackgroundColor = ConsoleColor.Black;
		}
	}
}
