/*
 * Holds the settings of one disk space sensor: the filesystem df reports on, the warning and error
 * percentage thresholds, the timeout and the data-not-available flag, serialized through
 * DataContract under short member names. The constructor fills in defaults, and Examples supplies
 * sample configurations.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper.Linux;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.Sensor
{
	namespace Linux.DiskSpace
	{
		/// <summary>
		/// Represents the details of a single LinuxDiskSpace sensor
		/// </summary>
		[Guid("089BC826-CD67-421A-B2A2-BC9EAD58916D")]
		[DataContract]
		public class LinuxDiskSpaceSensorDefinition : LinuxDefinitionBase
		{
			/// <summary>
			/// An empty value means df is run without a filesystem argument.
			/// </summary>
			[DataMember(Name = "FS")]
			public string FileSystem { get; set; }

            /// <summary>
            /// Null disables the check, and free space below this percentage sets WARNING.
            /// </summary>
            [DataMember(Name = "WL1")]
            [Range(0, 100)]
            public int? DiskFreeWarningLevel { get; set; }

            /// <summary>
            /// Checked after the warning level, so it takes precedence when both thresholds are
            /// crossed.
            /// </summary>
            [DataMember(Name = "EL1")]
            [Range(0, 100)]
            public int? DiskFreeErrorLevel { get; set; }

            [DataMember(Name = "T")]
			[Range(0, 60)]
			public sealed override int Timeout { get; set; }

			[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "bool", Justification = "Keep for backward compatibility.")]
			[DataMember(Name = "INA")]
			public sealed override bool IgnoreDataNotAvailable { get; set; }


			public LinuxDiskSpaceSensorDefinition()
				: base()
			{
				this.FileSystem = string.Empty;
				this.Timeout = 30;
				this.DiskFreeWarningLevel = null;
				this.DiskFreeErrorLevel = null;
				this.IgnoreDataNotAvailable = false;
			}

			public static Dictionary<string, Tuple<string, string, object>> Examples
			{
				get
				{
					var examples = new Dictionary<string, Tuple<string, string, object>>();
					// Each entry maps a display label to a tuple of host address, operating system
					// name and definition; this one leaves FileSystem empty, while the next
					// targets the root filesystem.
					examples.Add("Server01 / 10.180.1.30", new Tuple<string, string, object>("10.180.1.30", "Linux", new LinuxDiskSpaceSensorDefinition {
						FileSystem = "", Timeout = 30, DiskFreeWarningLevel = 20, DiskFreeErrorLevel = 10, IgnoreDataNotAvailable = false
					}));
					examples.Add("Firewall Kantoor / 10.180.1.1", new Tuple<string, string, object>("10.180.1.1", "Linux", new LinuxDiskSpaceSensorDefinition
					{
						FileSystem = "/", Timeout = 30, DiskFreeWarningLevel = 20, DiskFreeErrorLevel = 10, IgnoreDataNotAvailable = false
					}));
					return examples;
				}
			}
		}
	}
}
