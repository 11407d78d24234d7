/*
 * Runs a plugin's Execute method by reflection for an ad hoc action and returns the result as
 * JSON. It uses the definition and credentials that WrapperBase.Initialize set up, and reports
 * failures as exception text instead of throwing.
 */
using Garbedor.Infra.Shared.Messaging;
using System;
using System.Collections.Concurrent;
using System.Security.Policy;
using System.Reflection;
using System.Runtime.Serialization.Json;

namespace Garbedor.Infra.Shared
{
  public class AdhocActionWrapper : WrapperBase
  {
    /// <summary>
    /// Execute must exist and take exactly four parameters; the first parameter's type becomes the
    /// type the definition JSON is parsed into.
    /// </summary>
    protected override void InitializeApplicableTypes(Type type)
    {
      var method = ReflectionLib.GetMethodInfo(type, "Execute");
      if (method == null)
        throw new InvalidOperationException("Method 'Execute' not found.");

      var parameters = method.GetParameters();
      if (parameters.Length != 4)
        throw new InvalidOperationException("Method 'Execute' does not have 4 parameters.");

      _definitionType = parameters[0].ParameterType;
    }

    public string Execute(TimeSpan localOffset, out string exceptionText)
    {
      try
      {
        // The progress callback given to the plugin discards every update.
        var action = new Action<object>(p => ProgressUpdateAction(p));
        object peakObject;
        // The order must match the plugin's Execute signature: definition, credentials, local
        // offset, then progress callback.
        var parameters = new object[] { _definition, _credentials, localOffset, action};
        lock (_object)
        {
          peakObject = ReflectionLib.InvokeMethod(_object, "Execute", parameters);
        }

        exceptionText = string.Empty;
        return JsonEngine.ToJson(peakObject);
      }
      catch (Exception ex)
      {
        exceptionText = GetExceptionText(ex);
        return string.Empty;
      }

    }

    private void ProgressUpdateAction(object progress)
    {
      //Do nothing, just receive
    }
  }
}
