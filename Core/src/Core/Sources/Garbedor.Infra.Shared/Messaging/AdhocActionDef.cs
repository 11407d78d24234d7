/*
 * Data contract describing one ad hoc action: its id, type id, hashes, the credential keys it
 * needs, a deletion flag and a definition string. The JSON keys are the short DataMember names,
 * such as "ID", "C" and "Def".
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging
{
  [DataContract]
  public class AdhocActionDef
  {
    [DataMember(Name = "ID")]
    public Guid AdhocActionId { get; set; }

    [DataMember(Name = "C")]
    public List<string> NeededCredentialKeys { get; set; }

    [DataMember(Name = "AH")]
    public string AdhocActionHash { get; set; }

    [DataMember(Name = "T")]
    public Guid AdhocActionTypeId { get; set; }

    [DataMember(Name = "AATH")]
    public string AdhocActionTypeHash { get; set; }

    [DataMember(Name = "X")]
    public bool IsDeleted { get; set; }

    [DataMember(Name = "Def")]
    public string Definition { get; set; }
  }
}
