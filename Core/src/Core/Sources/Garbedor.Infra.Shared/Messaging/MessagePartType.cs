/*
 * Pairs a message part name with a version number. Its text form is "Name.Version", which Parse
 * reads back.
 */
using System;

namespace Garbedor.Shared.Messaging
{
  public struct MessagePartType
  {
    public enum NameValue
    {
      AgentStatusChange,
      DeviceResult,
      CheckDefs,
      Defs,
      LogEntry,
      RequestDef,
      SensorStatusChange,
      CredentialStoreInfo,
      AgentControl,
      AdhocActionResult,
      AgentReleaseData,
      AgentUpdateMessage
    }

    public NameValue Name { get; private set; }
    public int Version { get; private set; }

    public MessagePartType(NameValue name, int version)
    {
      Name = name;
      Version = version;
    }

    public override string ToString()
    {
      return string.Format("{0}.{1}", Name, Version);
    }

    /// <summary>
    /// Splits at the last dot, so "LogEntry.1" gives LogEntry and version 1. Text with no dot
    /// throws FormatException. An unknown name fails in Enum.Parse, and a version that is not a
    /// number fails in int.Parse.
    /// </summary>
    public static MessagePartType Parse(string serialized)
    {
      var indexOfDot = serialized.LastIndexOf('.');
      if (indexOfDot < 0)
        throw new FormatException(string.Format("Invalid message part type '{0}'", serialized));

      var name = (NameValue)Enum.Parse(typeof(NameValue), serialized.Substring(0, indexOfDot));
      return new MessagePartType(name, int.Parse(serialized.Substring(indexOfDot + 1)));
    }
  }
}
