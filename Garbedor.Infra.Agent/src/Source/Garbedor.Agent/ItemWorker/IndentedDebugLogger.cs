/*
 * Wraps an ILog so nested work is logged between "Start" and "End" lines, indented by two spaces
 * per nesting level. Indent creates a child one level deeper, and Dispose writes the End line, so
 * using blocks pair Start and End.
 */
using System;
using log4net;

namespace Garbedor.Infra.Agent
{
    internal class IndentedDebugLogger : IDisposable
    {
        private readonly ILog _log;
        private readonly string _context;
        private readonly int _nestLevel;

        public IndentedDebugLogger(ILog log, string context)
            : this(log, context, 0)
        { }

        private IndentedDebugLogger(ILog log, string context, int nestLevel)
        {
            _log = log;
            _context = context;
            _nestLevel = nestLevel;
            _log.Info(string.Format("{0}{1} {2}", new string(' ', 2 * _nestLevel), "Start", _context));
        }

        public void Info(string message)
        {
            // Messages get one more space than their context's Start line; at level 1, Start has 2
            // spaces and messages have 3.
            _log.Info(new string(' ', 2 * _nestLevel + 1) + message);
        }

        public void Debug(string message)
        {
            // Written at Debug level, unlike the Start/End lines and Info, so the logger's
            // threshold may hide it.
            _log.Debug(new string(' ', 2 * _nestLevel + 1) + message);
        }

        public IndentedDebugLogger Indent(string context)
        {
            return new IndentedDebugLogger(_log, context, _nestLevel + 1);
        }

        public void Dispose()
        {
            _log.Info(string.Format("{0}{1} {2}", new string(' ', 2 * _nestLevel), "End", _context));
        }
    }
}
