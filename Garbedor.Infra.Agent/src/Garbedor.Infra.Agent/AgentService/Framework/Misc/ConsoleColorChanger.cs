/*
 * Sets the console colours when created and sets them back when disposed, for use in a using
 * block. Dispose always restores white on black rather than the colours that were active before.
 */
using System;
using Garbedor.Infra.Shared.ConsoleLib;

namespace Garbedor.Infra.Agent
{
    class ConsoleColorChanger : IDisposable
    {
        public ConsoleColorChanger(ConsoleColor foreground, ConsoleColor background)
        {
            ColorSafeConsole.ForegroundColor = foreground;
            ColorSafeConsole.BackgroundColor = background;
        }

        internal static ConsoleColorChanger Create(ConsoleColor foreground, ConsoleColor background)
        {
            return new ConsoleColorChanger(foreground, background);
        }

        public void Dispose()
        {
            ColorSafeConsole.ForegroundColor = ConsoleColor.White;
            ColorSafeConsole.BackgroundColor = ConsoleColor.Black;
        }
    }
}
