/*
 * Exception for a failed method call in a loaded sensor or adhoc action. One constructor wraps an
 * inner exception and the other carries failure text; both store the object type, the id and the
 * method name in Data.
 */
using System;

namespace Garbedor.Infra.Agent.Sensor;

public sealed class SensorException : ApplicationException
{
    public enum ObjectTypeEnum
    {
        Sensor,
        AdhocAction
    }

    /// <summary>
    /// The format arguments are the method, the id and the type, so the message reads, for example,
    /// "Method 'Execute' in AdhocAction '&lt;id&gt;' failed."
    /// </summary>
    internal SensorException(ObjectTypeEnum objectType, Guid sensorId, string methodName, Exception ex) : base(
        string.Format("Method '{0}' in {2} '{1}' failed.", methodName, sensorId, objectType), ex)
    {
        Data.Add("ObjectType", objectType);
        Data.Add("SensorID", sensorId);
        Data.Add("MethodName", methodName);
    }

    /// <summary>
    /// This variant has no inner exception; the failure text is appended to the message.
    /// </summary>
    internal SensorException(ObjectTypeEnum objectType, Guid sensorId, string methodName, string exceptionText) :
        base(string.Format("Method '{0}' in {2} '{1}' failed. Exception Text: {3}",
            methodName, sensorId, objectType, exceptionText))
    {
        Data.Add("ObjectType", objectType);
        Data.Add("SensorID", sensorId);
        Data.Add("MethodName", methodName);
    }
}
