/*
 * Serializable base for definitions, with a DebugOptions string hidden from the editor.
 */
using System.Runtime.Serialization;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.SensorHelper
{
    [DataContract]
    public abstract class DefinitionBase
    {
        [DataMember]
        [HideInEditor]
        public string DebugOptions { get; set; }
    }
}
