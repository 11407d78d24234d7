/*
 * Raised by SnmpLib when an agent answers ResourceUnavailable; keeps the inner error and stores
 * the object id both as a property and in Data.
 */
using System;

namespace Garbedor.Infra.Sensor.SNMP
{
  internal class ResourceUnavailableException : ApplicationException
  {
    public string ObjectId { get; private set; }

    public ResourceUnavailableException(Exception ex, string objectId)
      : base(ex.Message, ex)
    {
      this.ObjectId = objectId;
      this.Data.Add("ObjectId", objectId);
    }
  }
}
