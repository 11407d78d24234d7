/*
 * Defines log severity levels, the outcomes of an agent update and a serializable log record. The
 * record reports itself as a LogEntry part, version 1, and carries its timestamp only through a
 * string member.
 */
using System.Runtime.Serialization;

namespace Garbedor.Shared.Messaging
{
  public enum ErrorLevel
  {
    Debug,
    Info,
    Warning,
    Error,
    Critical,
    AppError
  }

  public enum AgentUpdateResult
  {
    AU_OK,
    AU_ERROR_UNEXPECTED,
    AU_ERROR_DOWNLOAD_FAILED
  }

  [DataContract]
  public class LogEntry : IMessagePart
  {
    /// <summary>
    /// Serialized as member "T" in place of TimestampUtc. Reading gives MessagingDateTime.ToString,
    /// or null when no time is set. Writing parses the text back, and a null or empty string leaves
    /// TimestampUtc null.
    /// </summary>
    [DataMember(Name = "T")]
    public string _TimestampUtc
    {
      get { return TimestampUtc?.ToString(); }
      set { TimestampUtc = MessagingDateTime.Parse(value); }
    }

    /// <summary>
    /// Not a data member itself, so its value travels only through _TimestampUtc.
    /// </summary>
    public MessagingDateTime TimestampUtc { get; set; }

    [DataMember(Name = "D")]
    public string Details { get; set; }

    [DataMember(Name = "C")]
    public short ErrorCode { get; set; }

    [DataMember(Name = "L")]
    public ErrorLevel ErrorLevel { get; set; }

    public MessagePartType MessagePartType => new MessagePartType(MessagePartType.NameValue.LogEntry, 1);
  }
}
