/*
 * Tests, on the first read of Colors, whether the console accepts a foreground color change, and
 * caches that answer for later reads.
 */
using System;

namespace Garbedor.Tools.ConsoleWrapper
{
	/// <summary>
	/// Static class containing the auto detected console capabilities
	/// </summary>
	public static class AutoDetectedConsoleCapabilities
	{
		
		private static bool? _isCapableOfSettingColors;

		public static bool Colors
		{
			get
			{
				if (_isCapableOfSettingColors == null)
				{
					_isCapableOfSettingColors = DetermineColorCapability();
				}
				return (bool)_isCapableOfSettingColors;
			}
		}

		private static bool DetermineColorCapability()
		{
			try
			{
				ConsoleColor defaultForeground = Console.ForegroundColor;
				// The test is to set a color and then restore the old one; any exception here
				// counts as no color support.
				Console.ForegroundColor = ConsoleColor.Cyan;
				Console.ForegroundColor = defaultForeground;
				return true;
			}
			catch (System.Exception)
			{
				return false;
			}
		}
	}
}
