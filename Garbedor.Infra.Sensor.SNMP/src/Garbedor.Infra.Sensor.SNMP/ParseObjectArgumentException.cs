/*
 * Application exception that carries only a caller-supplied message and no inner exception.
 */
using System;

namespace Garbedor.Infra.Sensor.SNMP
{
  public class ParseObjectArgumentException : ApplicationException
  {
    public ParseObjectArgumentException(string message) :
      base(message)
    { }
  }
}
