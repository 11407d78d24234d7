/*
 * Wraps a SharpSnmpLib messaging TimeoutException in an ApplicationException, keeping its message
 * and the original exception as the inner exception.
 */
using System;
using Lextm.SharpSnmpLib.Messaging;

namespace Garbedor.Infra.Sensor.SNMP
{
	internal class SnmpTimeoutException : ApplicationException
	{
		public SnmpTimeoutException(Lextm.SharpSnmpLib.Messaging.TimeoutException ex)
			: base(ex.Message, ex)
		{
		}
	}
}
