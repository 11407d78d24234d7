/*
 * Raised by SnmpLib when an agent answers NoSuchName; stores the queried object id both as a
 * property and in Data.
 */
using System;

namespace Garbedor.Infra.Sensor.SNMP
{
  internal class NoSuchNameException : ApplicationException
  {
    public string ObjectId { get; private set; }

    public NoSuchNameException(Exception ex, string objectId)
      : base(ex.Message, ex)
    {
      this.ObjectId = objectId;
      this.Data.Add("ObjectId", objectId);
    }
  }
}
