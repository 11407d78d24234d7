using System;
using System.IO;

namespace Garbedor.Tools.ConsoleWrapper
{
	/// <summary>
	/// Wrapper around any Stream (the original stream is filtered, to prevent e.g. unsupported ANSI escape sequences)
	/// </summary>
	public class FilteringStreamWrapper
	{
		private bool _enableWriting;
		private readonly object _lock = new object();

		/// <summary>
		/// setStreamFunction installs the given writer, e.g. through Console.SetOut or
		/// Console.SetError.
		/// </summary>
		public FilteringStreamWrapper(Stream standardStream, Action<TextWriter> setStreamFunction)
		{
			_standardStream = standardStream;
			_setStreamFunction = setStreamFunction;
		}

		/// <summary>
		/// Gets the standard for output or error stream (this is the "real" stream)
		/// </summary>
		private Stream _standardStream { get; }

		/// <summary>
		/// Gets the function to set the stream for output or error
		/// </summary>
		private Action<TextWriter> _setStreamFunction { get; }

		/// <summary>
		/// Stream that wraps the actual standard output or error stream, and applies the filters
		/// </summary>
		private FilteredStream _filteredStream { get; set; }

		/// <summary>
		/// When disabled, no output is written or read on the actual standard stream (writes and reads are ignored)
		/// </summary>
		public bool EnableWriting
		{
			get
			{
				return _enableWriting;
			}

			set
			{
				// Stored even before Inject, so the FilteredStream created there starts with this
				// value.
				_enableWriting = value;

				// When there is no filtered stream (yet), we can ignore this.
				if (_filteredStream != null)
				{
					lock (_lock)
					{
						if (_filteredStream != null)
						{
							_filteredStream.EnableWriting = value;
						}
					}
				}
			}
		}

		/// <summary>
		/// Change the output or error stream (this wraps and filters the OpenStandardOutput/OpenStardardError stream)
		/// </summary>
		public void Inject()
		{
			lock (_lock)
			{
				// Every Inject call builds a new FilteredStream and writer around the same real
				// stream.
				_filteredStream = new FilteredStream(_standardStream)
				{
					EnableWriting = _enableWriting
				};
			}

			// AutoFlush makes each write reach the filtered stream at once instead of waiting in
			// the writer's buffer.
			_setStreamFunction.Invoke(new StreamWriter(_filteredStream)
			{
				AutoFlush = true
			});
		}

		/// <summary>
		/// Removes the custom stream (output and error), and sets the original OpenStandardOutput/OpenStardandError stream again
		/// </summary>
		public void Remove()
		{
			if (_filteredStream != null)
			{
				lock (_lock)
				{
					if (_filteredStream != null)
					{
						// The new writer goes straight to the real stream and bypasses the filter;
						// _filteredStream is not cleared.
						_setStreamFunction.Invoke(new StreamWriter(_standardStream)
						{
							AutoFlush = true
						});
					}
				}
			}
		}
	}
}
