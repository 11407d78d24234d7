/*
 * Serializable copy of an exception chain. Create records the type name, message, source, stack
 * trace, machine name and caller-supplied extra text, then recurses into InnerException so the
 * nested ExceptionDetails follow the same chain.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Garbedor.Shared.Messaging
{
  [DataContract]
  public class ExceptionDetails
  {
    [DataMember(Name = "T")]
    public string Type { get; set; }

    [DataMember(Name = "M")]
    public string Message { get; set; }

    [DataMember(Name = "MN")]
    public string MachineName { get; set; }

    [DataMember(Name = "S")]
    public string Source { get; set; }

    [DataMember(Name = "X")]
    public string ExtraInfo { get; set; }

    [DataMember(Name = "ST")]
    public string StackTrace { get; set; }

    [DataMember(Name = "D")]
    public Dictionary<object, object> Data { get; set; }
      
    [DataMember(Name = "E")]
    public ExceptionDetails InnerException { get; set; }

    public static ExceptionDetails Create(Exception ex, Func<Exception, string> extraInfoFunc)
    {
      var result = new ExceptionDetails()
      {
        Message = ex.Message,
        StackTrace = ex.StackTrace,
        Type = ex.GetType().Name,
        Source = ex.Source,
        ExtraInfo = extraInfoFunc(ex),
        MachineName = Environment.MachineName
      };
      // Data stays null when the exception has no Data entries; otherwise every key/value pair is
      // copied, including the "Json" entry that JsonException adds.
      if (ex.Data.Count > 0)
      {
        result.Data = new Dictionary<object, object>();
        foreach (var key in ex.Data.Keys)
        {
          result.Data.Add(key, ex.Data[key]);
        }
      }
      
      // extraInfoFunc runs again at every level of the chain.
      if (ex.InnerException != null)
        result.InnerException = Create(ex.InnerException, extraInfoFunc);

      return result;
    }
  }
}
