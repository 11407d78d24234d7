/*
 * Defines the codes the file watcher sensor uses: data feed ids, which file is picked (oldest or
 * newest), what is done with the file's content, and internal result codes. Every result code
 * other than OK falls in the 115xx range and is grouped by concern: path and access errors,
 * unexpected errors, file count, size, update time, content operations, and value and enum checks.
 */
namespace Garbedor.Infra.Sensor.FileWatcher
{
	public static class Enums
	{
		public enum DataFeedId
		{
			FileCount = 0,
			FileValue = 1
		}
	}

	public enum FileWatcherSelectOperationEnum
	{
		None = 0,
		OldestFile = 1,
		NewestFile = 2,
	}

	public enum FileWatcherContentOperationEnum
	{
		None = 0,
		Scan = 1,
		Value = 2
	}

    /// <summary>
    /// SensorState stores these codes as plain numbers, so renumbering a member changes what is
    /// persisted.
    /// </summary>
    enum ResultCode
    {
        OK = 0, // ResultCode 0 just means OK / no errors

        InvalidFilePathError = 11501,
        FileNotFound = 11502,
        DirectoryDoesNotExists = 11503,
        ImpersonateLogonError = 11504,
        ImpersonateError = 11505,

        UnexpectedError = 11510,
        ErrorIgnored = 11511,

        /// <summary>
        /// Each checked quantity has four codes, an error and a warning for both the too-low and
        /// the too-high case.
        /// </summary>
        FileCountTooLowError = 11520,
        FileCountTooHighError = 11521,
        FileCountTooLowWarning = 11522,
        FileCountTooHighWarning = 11523,

        FileSizeTooLowError = 11524,
        FileSizeTooHighError = 11525,
        FileSizeTooLowWarning = 11526,
        FileSizeTooHighWarning = 11527,

        FileUpdateTimeTooOldError = 11528,
        FileUpdateTimeTooNewError = 11529,
        FileUpdateTimeTooOldWarning = 11530,
        FileUpdateTimeTooNewWarning = 11531,

        FileSizeTooBigForContentOperation = 11532,
        ContentScanNoRegularExpression = 11533,
        ContentFileNotFoundError = 11534,
        ContentUnauthorizeAccessError = 11535,
        ContentIOError = 11536,
        ContentSecurityError = 11537,
        ContentError = 11538,
        ContentScanMatchCountTooLowError = 11539,
        ContentScanMatchCountTooHighError = 11540,
        ContentScanMatchCountTooLowWarning = 11541,
        ContentScanMatchCountTooHighWarning = 11542,

        ValueTooLowError = 11543,
        ValueTooHighError = 11544,
        ValueTooLowWarning = 11545,
        ValueTooHighWarning = 11546,
        
        EnumValueError = 11547,
        EnumValueWarning = 11548,
        NoIntEnum = 11549
    }
}
