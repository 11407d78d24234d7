using System.Runtime.InteropServices;
using System.Runtime.Serialization;

using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.AgentWatcher
{
	/// <summary>
	/// The SensorDefinition class is used to configure a sensor.
	/// The client UI will automatically create an input using the description attribute of this class.
	/// The default value is the value assigned and can be bound at editor-time.
	/// The binding attributes are equal as what is provided for WPF binding.
	/// </summary>
	[Guid("ebef7a0e-208c-4110-b9c6-49b7e907d7e8")]
	[DataContract]
	public class SensorDefinition : DefinitionBase
	{
		/// <summary>
		/// Number of seconds of non executions for warning.
		/// </summary>
		[DataMember(Name = "W")]
		[Location(Tab = "AdvancedTab", Section = "LevelsSection", Ordinal = 1)]
		public int WarningThreshold
		{
			// The serialized name "W", not the property name, is what stored definitions match on;
			// changing it loses saved values, which then read as 0.
			get;
			set;
		}

		/// <summary>
		/// Number of seconds of non executions for error.
		/// </summary>
		[DataMember(Name = "E")]
		[Location(Tab = "AdvancedTab", Section = "LevelsSection", Ordinal = 2)]
		public int ErrorThreshold
		{
			// Stored as "E"; like WarningThreshold, a count of seconds that reads as 0 when
			// absent.
			get;
			set;
		}

		/// <summary>
		/// The status when the AgentWatcher has been paused.
		/// </summary>
		[DataMember(Name = "P")]
		[Location(Tab = "AdvancedTab", Section = "LevelsSection", Ordinal = 3)]
		public AgentWatcherState PausedState
		{
			// An unset value is OK, the first AgentWatcherState member; moving another member
			// first changes this default here and in StoppedState.
			get;
			set;
		}

		/// <summary>
		/// The status when the AgentWatcher has been stopped.
		/// </summary>
		[DataMember(Name = "S")]
		[Location(Tab = "AdvancedTab", Section = "LevelsSection", Ordinal = 4)]
		public AgentWatcherState StoppedState
		{
			get;
			set;
		}

		/// <summary>
		/// The status to show when the AgentWatcher has been paused/stopped.
		/// </summary>
		public enum AgentWatcherState
		{
			/// <summary>
			/// The status will be OK.
			/// </summary>
			OK,

			/// <summary>
			/// The status will be warning.
			/// </summary>
			Warning,

			/// <summary>
			/// The status will be error.
			/// </summary>
			Error
		}
	}
}
