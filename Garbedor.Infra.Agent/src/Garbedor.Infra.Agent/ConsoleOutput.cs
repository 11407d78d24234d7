/*
 * Collects text parts, each with its own colors and line ending, and writes them in order when
 * WriteToConsole is called. Parts default to white on black and end with a newline. A part added
 * with newLine false lets several colored parts share one line.
 */
using System;
using System.Collections.Generic;

namespace Garbedor.Infra.Agent
{
    /// <summary>
    /// A class to handle complex interactions with the console. Used by commands that should
    /// do something nice with colors.
    /// </summary>
    internal class ConsoleOutput
    {
        /// <summary>
        /// Kept in insertion order. WriteToConsole does not clear this list, so calling it twice
        /// prints everything twice.
        /// </summary>
        private List<ConsoleOutputPart> parts = new List<ConsoleOutputPart>();
        
        public ConsoleOutput(string text)
        {
            parts.Add(new ConsoleOutputPart(text));
        }

        /// <summary>
        /// The background is black.
        /// </summary>
        public ConsoleOutput(string text, ConsoleColor foregroundColor)
        {
            parts.Add(new ConsoleOutputPart(text, foregroundColor, ConsoleColor.Black));
        }

        public ConsoleOutput()
        {
        }

        
        /// <summary>
        /// Colors are set through ColorSafeConsole before each part and are not restored
        /// afterwards, so the console keeps the last part's colors.
        /// </summary>
        internal void WriteToConsole()
        {
            foreach (ConsoleOutputPart part in parts)
            {
                ColorSafeConsole.ForegroundColor = part.ForegroundColor;
                ColorSafeConsole.BackgroundColor = part.BackgroundColor;
                
                if (part.NewLine)
                    Console.WriteLine(part.Text);
                else
                    Console.Write(part.Text);
            }
        }

        internal void AddLine(String text)
        {
            AddLine(text, true);
        }

        internal void AddLine(String text, ConsoleColor foregroundColor, ConsoleColor backgroundColor)
        {
            parts.Add(new ConsoleOutputPart(text, foregroundColor, backgroundColor));
        }

        /// <summary>
        /// Uses white on black.
        /// </summary>
        internal void AddLine(string text, bool newLine)
        {
            parts.Add(new ConsoleOutputPart(text, ConsoleColor.White, ConsoleColor.Black, newLine));
        }

        internal void AddLine(String text, ConsoleColor foregroundColor, ConsoleColor backgroundColor, bool newLine)
        {
            parts.Add(new ConsoleOutputPart(text, foregroundColor, backgroundColor, newLine));
        }
    }

    /// <summary>
    /// One piece of output. The constructors without a newLine argument set it to true.
    /// </summary>
    internal class ConsoleOutputPart
    {
        internal ConsoleColor BackgroundColor { get; set; }
        internal string Text { get; set; }
        internal ConsoleColor ForegroundColor { get; set; }

        internal bool NewLine { get; set; }

        internal ConsoleOutputPart(String text)
        {
            this.NewLine = true;
            this.BackgroundColor = ConsoleColor.Black;
            this.ForegroundColor = ConsoleColor.White;
            this.Text = text;
        }

        public ConsoleOutputPart(String text, ConsoleColor foregroundColor, ConsoleColor backgroundColor)
        {
            this.NewLine = true;
            this.ForegroundColor = foregroundColor;
            this.BackgroundColor = backgroundColor;
            this.Text = text;
        }

        public ConsoleOutputPart(String text, ConsoleColor foregroundColor, ConsoleColor backgroundColor, bool newLine)
        {
            this.Text = text;
            this.ForegroundColor = foregroundColor;
            this.BackgroundColor = backgroundColor;
            this.NewLine = newLine;
        }
    }
}
