/*
 * Adapts a class loaded at run time as an adhoc action. InitializeApplicableTypes requires a
 * method named Execute with exactly four parameters and takes the type of its first parameter as
 * the definition type. Execute calls that method by reflection with the definition, the
 * credentials, the local offset and a progress callback, and returns the result as JSON.
 */
using System;
using System.Reflection;
using Garbedor.Infra.Agent.Lib.Security.Credential;
using Garbedor.Infra.Shared;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Agent.Sensor;

public class AdhocActionWrapper : WrapperBase
{
    public AdhocActionWrapper(Guid adhocActionId)
        : base(adhocActionId)
    {
    }

    protected override void InitializeApplicableTypes(Type type)
    {
        MethodInfo executeMethodInfo = ReflectionLib.GetMethodInfo(type, "Execute");
        if (executeMethodInfo == null)
        {
            throw new InvalidOperationException("Method 'Execute' not found.");
        }

        ParameterInfo[] executeMethodInfoParameters = executeMethodInfo.GetParameters();
        if (executeMethodInfoParameters.Length != 4)
        {
            throw new InvalidOperationException("Method 'Execute' does not have 4 parameters.");
        }

        _definitionType = executeMethodInfoParameters[0].ParameterType;
    }

    public string Execute(TimeSpan localOffset)
    {
        try
        {
            Action<object> progressUpdateAction = (p) => ProgressUpdateAction(p);

            object actionResult;

            var parameters = new object[] { _definition, _credentials, localOffset, progressUpdateAction };
            // Locking on the loaded instance keeps two calls from running inside the same object
            // at once.
            lock (_object)
            {
                actionResult = ReflectionLib.InvokeMethod(_object, "Execute", parameters);
            }

            return JsonEngine.ToJson(actionResult);
        }
        catch (Exception ex)
        {
            // Any failure, including one thrown by the action itself, comes out as a
            // SensorException with the original exception inside, which AdhocActionWorker reports
            // to the service.
            throw new SensorException(SensorException.ObjectTypeEnum.AdhocAction, _Id, "Execute", ex);
        }
    }

    private void ProgressUpdateAction(object progress)
    {

    }
}
