using System;

namespace Garbedor.Tools.ConsoleWrapper
{
	/// <summary>
	/// Wrapper around the Console class, which optimizes the console output depending on the Console's capabilities
	/// </summary>
	public static class ConsoleWrapper
	{
		private static readonly object _lock = new object();
		private static FilteringStreamWrapper _stdOutWrapper = null;
		private static FilteringStreamWrapper _stdErrWrapper = null;
		private static bool _enableWriting = false;

		/// <summary>
		/// Injects all ConsoleWrapper modifications.
		/// </summary>
		public static void Inject()
		{
			// Set a proxy for the standard output stream
			 _stdOutWrapper = new FilteringStreamWrapper(Console.OpenStandardOutput(), outStream => Console.SetOut(outStream))
			{
				EnableWriting = _enableWriting
			};
			// Each wrapper copies the current EnableWriting value, so setting it before Inject
			// still takes effect.
			_stdOutWrapper.Inject();

			// Set a proxy for the standard error stream
			_stdErrWrapper = new FilteringStreamWrapper(Console.OpenStandardError(), errStream => Console.SetError(errStream))
			{
				EnableWriting = _enableWriting
			};
			_stdErrWrapper.Inject();
		}

		public static bool EnableWriting
		{
			get
			{
				return _enableWriting;
			}

			set
			{
				// The field is stored first so that wrappers created by a later Inject start with
				// this value.
				_enableWriting = value;

				if (_stdOutWrapper != null)
				{
					// The outer null check skips the lock before Inject; the inner check repeats
					// it under the lock.
					lock (_lock)
					{
						if (_stdOutWrapper != null)
						{
							_stdOutWrapper.EnableWriting = value;
						}
					}
				}

				if (_stdErrWrapper != null)
				{
					lock (_lock)
					{
						if (_stdErrWrapper != null)
						{
							_stdErrWrapper.EnableWriting = value;
						}
					}
				}
			}
		}

		/// <summary>
		/// Removes the changes made by the injection
		/// </summary>
		public static void Remove()
		{
			if (_stdOutWrapper != null)
			{
				lock (_lock)
				{
					// Wrapper references are kept after Remove, so EnableWriting still reaches
					// them.
					_stdOutWrapper?.Remove();
				}
			}

			if (_stdErrWrapper != null)
			{
				lock (_lock)
				{
					_stdErrWrapper?.Remove();
				}
			}
		}

		public static ConsoleColor ForegroundColor
		{
			get => Console.ForegroundColor;
			set
			{
				// When the probe failed, colour changes are silently ignored; the getter still
				// reads the console directly.
				if (AutoDetectedConsoleCapabilities.Colors)
				{
					Console.ForegroundColor = value;
				}
			}
		}

		public static ConsoleColor BackgroundColor
		{
			get
			{
				return Console.BackgroundColor;
			}
			set
			{
				if (AutoDetectedConsoleCapabilities.Colors)
				{
					Console.BackgroundColor = value;
				}
			}
		}
	}
}
