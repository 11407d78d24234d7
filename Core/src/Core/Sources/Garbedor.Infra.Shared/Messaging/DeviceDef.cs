/*
 * Data contract for one device: its id, sample frequency and offset, hash, deletion flag and
 * address, written under short JSON keys such as "F" and "O".
 */
using System;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging
{
  [DataContract]
  public class DeviceDef
  {
    [DataMember(Name = "ID")]
    public Guid DeviceId { get; set; }

    [DataMember(Name = "F")]
    public int SampleFrequency { get; set; }

    [DataMember(Name = "O")]
    public int SampleOffset { get; set; }

    [DataMember(Name = "H")]
    public string Hash { get; set; }

    [DataMember(Name = "X")]
    public bool IsDeleted { get; set; }

    [DataMember(Name = "A")]
    public string Address { get; set; }
  }
}
