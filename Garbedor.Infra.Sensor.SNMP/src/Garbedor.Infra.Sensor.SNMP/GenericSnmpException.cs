/*
 * Wraps any other SharpSnmpLib error, keeping its message and inner exception.
 */
using System;

namespace Garbedor.Infra.Sensor.SNMP
{
  internal class GenericSnmpException : ApplicationException
  {
    public GenericSnmpException(Exception ex)
      : base(ex.Message, ex)
    { }
  }
}
