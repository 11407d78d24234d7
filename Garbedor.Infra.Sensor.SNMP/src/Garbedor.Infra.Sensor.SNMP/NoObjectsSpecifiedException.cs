/*
 * Parameterless application exception with no message or inner exception.
 */
using System;

namespace Garbedor.Infra.Sensor.SNMP
{
  public class NoObjectsSpecifiedException : ApplicationException
  {
    public NoObjectsSpecifiedException()
    { }
  }
}
