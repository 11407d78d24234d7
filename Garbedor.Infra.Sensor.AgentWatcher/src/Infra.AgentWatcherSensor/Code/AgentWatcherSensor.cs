using System;

using Garbedor.Infra.Shared;

namespace Garbedor.Infra.Sensor.AgentWatcher
{
	/// <summary>
	/// This sensor shows the number of devices with an agent in use.
	/// </summary>
	[Dependencies("System.ComponentModel.Annotations:4.2.1.0," +
		"Garbedor.Infra.SensorHelper:1.2," +
		"Garbedor.Infra.Shared.Sensors:1.2," +
		"Garbedor.Infra.Shared.Messaging:1.2," +
		"Garbedor.ServiceGuard.Messaging:1.2")]
	[HeartbeatSensorType("AgentWatcher", "F1E79323-E433-4CC5-BB6D-ACA84EDD866B")]
	[OperatingSystem("Windows,Linux")]
	public class AgentWatcherSensor
	{
	}
}
