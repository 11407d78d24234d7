/*
 * Holds the settings of one file-watching sensor: a path pattern, how matching files are picked,
 * bounds on file count, size and update age, an optional content scan or value read, and how that
 * content value is typed, formatted and bounded. Each setting is a data member under a short
 * serialized name, and most carry an ordinal, tab and section. Update-age bounds are kept as
 * strings and parsed to TimeSpan on every read by internal getters, which
 * HasFileUpdateTimeBounderiesSet relies on. Examples builds a fresh set of sample definitions, and
 * four Has... checks report whether any bound in a group is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.FileWatcher
{
    /// <summary>
    /// Under DataContract only members marked DataMember are serialized, so the internal TimeSpan
    /// getters and the Has... checks are computed on read and never stored.
    /// </summary>
    [DataContract]
    public class FileWatcherSensorDefinition : DefinitionBase
    {
        /// <summary>
        /// Every bound starts as null except FileCountTooLowErrorLevel. A fresh definition
        /// therefore already has a count bound, while the size, age and value checks report false.
        /// FilePath, EnumMapping, WarningLevelEnums, ErrorLevelEnums and the four update-time
        /// strings are not assigned here and stay null.
        /// </summary>
        public FileWatcherSensorDefinition()
        {
            FileWatcherSelectOperation = FileWatcherSelectOperationEnum.None;
            FileCountTooLowWarningLevel = null;
            // The one bound set by default. The object initializers in Examples only add values on
            // top of these defaults, so example 3, which sets just a path and NewestFile, still
            // carries a too-low count error level of 1. To have no count bound, set this to null
            // explicitly.
            FileCountTooLowErrorLevel = 1;
            FileCountTooHighWarningLevel = null;
            FileCountTooHighErrorLevel = null;

            FileSizeTooLowWarningLevel = null;
            FileSizeTooLowErrorLevel = null;
            FileSizeTooHighWarningLevel = null;
            FileSizeTooHighErrorLevel = null;

            BlobError = false;

            FileWatcherContentOperation = FileWatcherContentOperationEnum.None;
            ContentScanExpression = null;

            Description = "";
            DisplayName = "";
            ResultValueType = DataFeedDefType.Double;
            ResultValueOperation = ResultValueOperationEnum.Simple;
            FormatString = "";
            UnitOfMeasurement = "";
            RateUnit = RateUnitEnum.day;
            // A plain int defaulting to 0, not 1; unlike the nullable levels it has no "unset"
            // state.
            UnitAdjustmentFactor = 0;
            ValueTooLowWarningLevel = null;
            ValueTooLowErrorLevel = null;
            ValueTooHighWarningLevel = null;
            ValueTooHighErrorLevel = null;
            IgnoreDataNotAvailable = false;
        }

        /// <summary>
        /// The only Required member, and the constructor leaves it null, so a DataAnnotations
        /// validation of a fresh definition fails until a path is given. The examples use a single
        /// file, a wildcard pattern such as *.log, and UNC paths.
        /// </summary>
        [DataMember(Name = "FP")]
        [Required]
        [DataType("StringLengthLong")]
        public string FilePath { get; set; }

        [DataMember(Name = "FWSO")]
        public FileWatcherSelectOperationEnum FileWatcherSelectOperation { get; set; }

        /// <summary>
        /// A null level means that bound is not set. Suffix 1 marks the too-low side and suffix 2
        /// the too-high side, and the size, age and value members follow the same pattern.
        /// </summary>
        [DataMember(Name = "FCWL1")]
        public int? FileCountTooLowWarningLevel { get; set; }
        [DataMember(Name = "FCEL1")]
        public int? FileCountTooLowErrorLevel { get; set; }
        [DataMember(Name = "FCWL2")]
        public int? FileCountTooHighWarningLevel { get; set; }
        [DataMember(Name = "FCEL2")]
        public int? FileCountTooHighErrorLevel { get; set; }

        /// <summary>
        /// Size levels are long rather than int. Examples 1a and 4 set only a too-low error level,
        /// 1000 and 10.
        /// </summary>
        [DataMember(Name = "FSWL1")]
        [LocationAttribute(Ordinal = 1, Tab = "FilePropertiesTab", Section = "FileSizeSection")]
        public long? FileSizeTooLowWarningLevel { get; set; }
        [DataMember(Name = "FSEL1")]
        [LocationAttribute(Ordinal = 2, Tab = "FilePropertiesTab", Section = "FileSizeSection")]
        public long? FileSizeTooLowErrorLevel { get; set; }
        [DataMember(Name = "FSWL2")]
        [LocationAttribute(Ordinal = 3, Tab = "FilePropertiesTab", Section = "FileSizeSection")]
        public long? FileSizeTooHighWarningLevel { get; set; }
        [DataMember(Name = "FSEL2")]
        [LocationAttribute(Ordinal = 4, Tab = "FilePropertiesTab", Section = "FileSizeSection")]
        public long? FileSizeTooHighErrorLevel { get; set; }

        /// <summary>
        /// Kept as text and turned into a TimeSpan by the getter below. Strings written with
        /// TimeSpan.ToString, as the examples do, read back unchanged: new TimeSpan(1, 0, 0, 0)
        /// gives "1.00:00:00", which parses to one day.
        /// </summary>
        [DataMember(Name = "FDWL1")]
        [LocationAttribute(Ordinal = 5, Tab = "FilePropertiesTab", Section = "FileDateSection")]
        public string FileUpdateTimeTooOldWarningLevelString { get; set; }
        /// <summary>
        /// Parsed again on every read, with no caching. Null, empty or whitespace-only text gives
        /// null, meaning no bound. Any other text goes to TimeSpan.Parse, which throws
        /// FormatException or OverflowException if it cannot read it. A bad string is therefore
        /// only noticed when this getter or HasFileUpdateTimeBounderiesSet is read, not when the
        /// string is set.
        /// </summary>
        internal TimeSpan? FileUpdateTimeTooOldWarningLevel
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(FileUpdateTimeTooOldWarningLevelString))
                    return TimeSpan.Parse(FileUpdateTimeTooOldWarningLevelString);
                return null;
            }
        }
        [DataMember(Name = "FDEL1")]
        [LocationAttribute(Ordinal = 6, Tab = "FilePropertiesTab", Section = "FileDateSection")]
        public string FileUpdateTimeTooOldErrorLevelString { get; set; }
        /// <summary>
        /// Same rule as the warning level above. Example 11 stores new TimeSpan(0, 0, 5, 0),
        /// written as "00:05:00", which reads back as five minutes.
        /// </summary>
        internal TimeSpan? FileUpdateTimeTooOldErrorLevel
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(FileUpdateTimeTooOldErrorLevelString))
                    return TimeSpan.Parse(FileUpdateTimeTooOldErrorLevelString);
                return null;
            }
        }
        /// <summary>
        /// The too-new pair mirrors the too-old pair, each string with its own parsing getter.
        /// Example 6 sets the error level to "30.00:00:00", thirty days.
        /// </summary>
        [DataMember(Name = "FDWL2")]
        [LocationAttribute(Ordinal = 7, Tab = "FilePropertiesTab", Section = "FileDateSection")]
        public string FileUpdateTimeTooNewWarningLevelString { get; set; }
        internal TimeSpan? FileUpdateTimeTooNewWarningLevel
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(FileUpdateTimeTooNewWarningLevelString))
                    return TimeSpan.Parse(FileUpdateTimeTooNewWarningLevelString);
                return null;
            }
        }
        [DataMember(Name = "FDEL2")]
        [LocationAttribute(Ordinal = 8, Tab = "FilePropertiesTab", Section = "FileDateSection")]
        public string FileUpdateTimeTooNewErrorLevelString { get; set; }
        internal TimeSpan? FileUpdateTimeTooNewErrorLevel
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(FileUpdateTimeTooNewErrorLevelString))
                    return TimeSpan.Parse(FileUpdateTimeTooNewErrorLevelString);
                return null;
            }
        }

        /// <summary>
        /// BlobError has no LocationAttribute. Examples 1a and 10 turn it on alongside a size check
        /// or a content scan.
        /// </summary>
        [DataMember(Name = "BE")]
        public bool BlobError { get; set; }

        /// <summary>
        /// Examples 7 and 10 use Scan together with ContentScanExpression. Example 8 uses Value
        /// together with the result-value settings below.
        /// </summary>
        [DataMember(Name = "FWCO")]
        public FileWatcherContentOperationEnum FileWatcherContentOperation { get; set; }
        [DataMember(Name = "CSEX")]
        [DataType("StringLengthLong")]
        public string ContentScanExpression { get; set; }

        /// <summary>
        /// The ContentsTab members run from ordinal 1 to 16 across two sections. Ordinals restart
        /// at 1 here, separate from the FilePropertiesTab run of 1 to 8, so they are unique per
        /// tab, not across the class.
        /// </summary>
        [DataMember(Name = "DE")]
        [LocationAttribute(Ordinal = 1, Tab = "ContentsTab", Section = "ContentSettingsSection")]
        [DataType("StringLengthLong")]
        public string Description { get; set; }
        [DataMember(Name = "DN")]
        [LocationAttribute(Ordinal = 2, Tab = "ContentsTab", Section = "ContentSettingsSection")]
        [DataType("StringLengthLong")]
        public string DisplayName { get; set; }
        /// <summary>
        /// Defaults to Double with the Simple operation. Example 8 sets both explicitly, plus
        /// FormatString "N0", the standard .NET numeric format with group separators and no
        /// decimals.
        /// </summary>
        [DataMember(Name = "RVT")]
        [LocationAttribute(Ordinal = 3, Tab = "ContentsTab", Section = "ContentSettingsSection")]
        public DataFeedDefType ResultValueType { get; set; }
        [DataMember(Name = "RVO")]
        [LocationAttribute(Ordinal = 4, Tab = "ContentsTab", Section = "ContentSettingsSection")]
        public ResultValueOperationEnum ResultValueOperation { get; set; }
        [DataMember(Name = "FS")]
        [LocationAttribute(Ordinal = 5, Tab = "ContentsTab", Section = "ContentSettingsSection")]
        public string FormatString { get; set; }
        [DataMember(Name = "UM")]
        [LocationAttribute(Ordinal = 6, Tab = "ContentsTab", Section = "ContentSettingsSection")]
        public string UnitOfMeasurement { get; set; }
        [DataMember(Name = "RU")]
        [LocationAttribute(Ordinal = 7, Tab = "ContentsTab", Section = "ContentSettingsSection")]
        public RateUnitEnum RateUnit { get; set; }
        [DataMember(Name = "AF")]
        [LocationAttribute(Ordinal = 8, Tab = "ContentsTab", Section = "ContentSettingsSection")]
        public int UnitAdjustmentFactor { get; set; }
        /// <summary>
        /// EnumMapping, WarningLevelEnums and ErrorLevelEnums are strings the constructor never
        /// sets, so they start as null. HasValueBounderiesSet ignores them and looks only at the
        /// four numeric levels.
        /// </summary>
        [DataMember(Name = "Map")]
        [LocationAttribute(Ordinal = 9, Tab = "ContentsTab", Section = "ContentSettingsSection")]
        public string EnumMapping { get; set; }
        [DataMember(Name = "IDNA")]
        [LocationAttribute(Ordinal = 10, Tab = "ContentsTab", Section = "ContentSettingsSection")]
        public bool IgnoreDataNotAvailable { get; set; }
        /// <summary>
        /// The placement ordinals put the numeric levels in the order low warning, high warning,
        /// low error, high error. The constructor assigns them low warning, low error, high
        /// warning, high error.
        /// </summary>
        [DataMember(Name = "WL1")]
        [LocationAttribute(Ordinal = 11, Tab = "ContentsTab", Section = "ContentAlertLevelsSection")]
        public double? ValueTooLowWarningLevel { get; set; }
        [DataMember(Name = "WL2")]
        [LocationAttribute(Ordinal = 12, Tab = "ContentsTab", Section = "ContentAlertLevelsSection")]
        public double? ValueTooHighWarningLevel { get; set; }
        [DataMember(Name = "EL1")]
        [LocationAttribute(Ordinal = 13, Tab = "ContentsTab", Section = "ContentAlertLevelsSection")]
        public double? ValueTooLowErrorLevel { get; set; }
        [DataMember(Name = "EL2")]
        [LocationAttribute(Ordinal = 14, Tab = "ContentsTab", Section = "ContentAlertLevelsSection")]
        public double? ValueTooHighErrorLevel { get; set; }
        [DataMember(Name = "WLE")]
        [LocationAttribute(Ordinal = 15, Tab = "ContentsTab", Section = "ContentAlertLevelsSection")]
        public string WarningLevelEnums { get; set; }
        [DataMember(Name = "ELE")]
        [LocationAttribute(Ordinal = 16, Tab = "ContentsTab", Section = "ContentAlertLevelsSection")]
        public string ErrorLevelEnums { get; set; }

        public static Dictionary<string, Tuple<string, string, object>> Examples
        {
            get
            {
                // The collection initializer calls Add for each entry, which throws on a duplicate
                // key, so every label must stay unique. Example 12's path contains a
                // {datetime;...} segment that is stored here as ordinary text.
                return new Dictionary<string, Tuple<string, string, object> >() {
                    { "1. Windows system.ini", 
                        new Tuple<string, string, object>("", "@@AGENT", new FileWatcherSensorDefinition() 
                        { FilePath = @"C:\Windows\system.ini", 
                          FileWatcherSelectOperation = FileWatcherSelectOperationEnum.None,
                          FileCountTooLowErrorLevel = 1 }) }, 
                    { "1a. Windows system.ini < 1000 bytes", 
                        new Tuple<string, string, object>("", "@@AGENT", new FileWatcherSensorDefinition() 
                        { FilePath = @"C:\Windows\system.ini", 
                          FileWatcherSelectOperation = FileWatcherSelectOperationEnum.None,
                          FileCountTooLowErrorLevel = 1, 
                          FileSizeTooLowErrorLevel = 1000, BlobError = true }) }, 
                    { "2. Windows Directory log files", 
                        new Tuple<string, string, object>("", "@@AGENT", new FileWatcherSensorDefinition() 
                        { FilePath = @"C:\Windows\*.log", 
                          FileWatcherSelectOperation = FileWatcherSelectOperationEnum.None,
                          FileCountTooLowErrorLevel = 2 }) }, 
                    { "3. Windows Directory newest log file", 
                        new Tuple<string, string, object>("", "@@AGENT", new FileWatcherSensorDefinition() 
                        { FilePath = @"C:\Windows\*.log", 
                          FileWatcherSelectOperation = FileWatcherSelectOperationEnum.NewestFile }) }, 
                    { "4. WindowsUpdate.Log bigger than 10 bytes", 
                        new Tuple<string, string, object>("", "@@AGENT", new FileWatcherSensorDefinition() 
                        { FilePath = @"C:\Windows\WindowsUpdate.log", 
                          FileWatcherSelectOperation = FileWatcherSelectOperationEnum.None,
                          FileSizeTooLowErrorLevel = 10 }) }, 
                    { "5. WindowsUpdate.Log not older then 1 day", 
                        new Tuple<string, string, object>("", "@@AGENT", new FileWatcherSensorDefinition() 
                        { FilePath = @"C:\Windows\WindowsUpdate.log", 
                          FileWatcherSelectOperation = FileWatcherSelectOperationEnum.None,
                          FileUpdateTimeTooOldErrorLevelString = new TimeSpan(1, 0, 0, 0).ToString() }) }, 
                    { "6. WindowsUpdate.Log not newer than 30 days", 
                        new Tuple<string, string, object>("", "@@AGENT", new FileWatcherSensorDefinition() 
                        { FilePath = @"C:\Windows\WindowsUpdate.log",  
                          FileWatcherSelectOperation = FileWatcherSelectOperationEnum.None,
                          FileUpdateTimeTooNewErrorLevelString = new TimeSpan(30, 0, 0, 0).ToString() }) }, 
                    { "7. WindowsUpdate.Log scan for update", 
                        new Tuple<string, string, object>("", "@@AGENT", new FileWatcherSensorDefinition() 
                        { FilePath = @"C:\Windows\WindowsUpdate.log", 
                          FileWatcherSelectOperation = FileWatcherSelectOperationEnum.None,
                          FileWatcherContentOperation = FileWatcherContentOperationEnum.Scan,
                          ContentScanExpression = "update" }) },                     
                    { "8. C:\\Test\\FileWatcherValue.txt content value", 
                        new Tuple<string, string, object>("", "@@AGENT", new FileWatcherSensorDefinition()
                        { FilePath = @"C:\Test\FileWatcherValue.txt", 
                          FileWatcherSelectOperation = FileWatcherSelectOperationEnum.None,
                          FileWatcherContentOperation = FileWatcherContentOperationEnum.Value,
                          ResultValueType = DataFeedDefType.Double,
                          ResultValueOperation = ResultValueOperationEnum.Simple, 
                          FormatString = "N0" }) }, 
                    { "9. File Not Found", 
                        new Tuple<string, string, object>("", "@@AGENT", new FileWatcherSensorDefinition() 
                        { FilePath = @"C:\file.not.found", 
                          FileWatcherSelectOperation = FileWatcherSelectOperationEnum.None,
                          FileCountTooLowErrorLevel = 1 }) }, 
                    { "10. ApplicationLog.txt test", 
                        new Tuple<string, string, object>("", "@@AGENT", new FileWatcherSensorDefinition()
                        { FilePath = @"C:\Test\ApplicationLog.txt", 
                          FileWatcherSelectOperation = FileWatcherSelectOperationEnum.None,
                          FileCountTooLowErrorLevel = 1,
                          FileWatcherContentOperation = FileWatcherContentOperationEnum.Scan,
                          ContentScanExpression = "ERROR", 
                          ValueTooHighErrorLevel = 0,
                          BlobError = true }) }, 
                    { "11. Text file in \\fileserver.example\\alerts", 
                        new Tuple<string, string, object>("", "@@AGENT", new FileWatcherSensorDefinition() 
                        { FilePath = @"\\fileserver.example\Alerts\*.txt",
                          FileWatcherSelectOperation = FileWatcherSelectOperationEnum.NewestFile,
                          FileUpdateTimeTooOldErrorLevelString = new TimeSpan(0, 0, 5, 0).ToString() }) }, 
                    { "12. Newest alert file not older than 10 minutes", 
                        new Tuple<string, string, object>("", "@@AGENT", new FileWatcherSensorDefinition() 
                        { 
                            FilePath = @"\\fileserver.example\Alerts\Log\{datetime;yyyy-MM-dd;00:00:-05}\Uptrends\*.txt",
                            FileWatcherSelectOperation = FileWatcherSelectOperationEnum.NewestFile,
                            FileUpdateTimeTooOldErrorLevelString = new TimeSpan(0, 0, 1, 0).ToString() }) }
                };
            }
        }

        /// <summary>
        /// True as soon as any of the four count levels has a value. With the constructor defaults
        /// this is already true, because FileCountTooLowErrorLevel is 1. Like the other three
        /// checks it has no DataMember and is not serialized.
        /// </summary>
        [HideInEditor]
        public bool HasFileCountBounderiesSet
        {
            get
            {
                return FileCountTooLowWarningLevel.HasValue ||
                    FileCountTooLowErrorLevel.HasValue ||
                    FileCountTooHighWarningLevel.HasValue ||
                    FileCountTooHighErrorLevel.HasValue;
            }
        }

        /// <summary>
        /// False with the constructor defaults, since no size level is set there. Example 4, which
        /// sets only FileSizeTooLowErrorLevel = 10, makes it true.
        /// </summary>
        [HideInEditor]
        public bool HasFileSizeBounderiesSet
        {
            get
            {
                return FileSizeTooLowWarningLevel.HasValue ||
                    FileSizeTooLowErrorLevel.HasValue ||
                    FileSizeTooHighWarningLevel.HasValue ||
                    FileSizeTooHighErrorLevel.HasValue;
            }
        }

        /// <summary>
        /// Reads the parsing getters rather than the strings. Whitespace-only text therefore counts
        /// as unset, and text that TimeSpan.Parse cannot read makes this property throw instead of
        /// returning false.
        /// </summary>
        [HideInEditor]
        public bool HasFileUpdateTimeBounderiesSet
        {
            get
            {
                return FileUpdateTimeTooOldWarningLevel.HasValue ||
                    FileUpdateTimeTooOldErrorLevel.HasValue ||
                    FileUpdateTimeTooNewWarningLevel.HasValue ||
                    FileUpdateTimeTooNewErrorLevel.HasValue;
            }
        }

        /// <summary>
        /// Checks only the four numeric value levels. Example 10 sets ValueTooHighErrorLevel = 0,
        /// which makes this true, since 0 is still a value.
        /// </summary>
        [HideInEditor]
        public bool HasValueBounderiesSet
        {
            get
            {
                return ValueTooLowWarningLevel.HasValue ||
                    ValueTooLowErrorLevel.HasValue ||
                    ValueTooHighWarningLevel.HasValue ||
                    ValueTooHighErrorLevel.HasValue;
            }
        }
    }
}
