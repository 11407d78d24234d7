/*
 * Drives a sensor plugin object by reflection, method by method, after WrapperBase.Initialize has
 * loaded it. Load or Deserialize prepare the plugin, MakeSample records samples, CloseSamplePeriod
 * ends a period, Serialize captures data and state, and Unload shuts it down. Each plugin call
 * runs under a lock on the plugin object, and results and errors come back as JSON strings and
 * exception text instead of objects or thrown exceptions. SetDeviceAddress has to come before Load
 * or Deserialize, because both pass the stored address to the plugin.
 */
using Garbedor.Infra.Shared.Messaging;
using System;
using System.Collections.Concurrent;
using System.Security.Policy;
using System.Reflection;
using System.Runtime.Serialization.Json;

namespace Garbedor.Infra.Shared
{
  public class SensorWrapper: WrapperBase
  {
    /// <summary>
    /// InitializeApplicableTypes reads these types from the plugin's signatures. They decide which
    /// instances are created for Serialize and MakeSample and which type Deserialize parses the
    /// state into.
    /// </summary>
    private Type _resultType;
    private Type _stateType;
    private Type _snapshotType;

    private string _deviceAddress;

    /// <summary>
    /// Becomes true once a sample is made after the last closed period. It decides whether
    /// CloseSamplePeriod calls the plugin, and Serialize and Deserialize carry it over.
    /// </summary>
    private bool _hasSamplesInCurrentPeriod;

    public void SetDeviceAddress(string deviceAddress)
    {
      _deviceAddress = deviceAddress;
    }

    public void Load(out string exceptionText)
    {
      try
      {
        var parameters = new object[] { _definition, _credentials, _deviceAddress };
        lock (_object)
        {
          ReflectionLib.InvokeMethod(_object, "Load", parameters);
        }
        
        exceptionText = string.Empty;
      }
      catch (Exception ex)
      {
        exceptionText = GetExceptionText(ex);
      }
    }

    public string Unload(out string exceptionText)
    {
      try
      {
        object peakObject;
        lock (_object)
        {
          peakObject = ReflectionLib.InvokeMethod(_object, "Unload", null);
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

    public void MakeSample(int storagePeriodNumber, out string status, out string snapshot, TimeSpan localOffset, out string exceptionText)
    {
      try
      {
        status = string.Empty;
        // Status and snapshot are read back from this array after the call, so the plugin fills
        // them as by-ref arguments; the snapshot starts as a new instance of the snapshot type.
        var parameters = new object[] { status, Activator.CreateInstance(_snapshotType), localOffset };
        lock (_object)
        {
          // SetSubPeriod and MakeSample run under one lock, so no other call on this wrapper can
          // run between them.
          ReflectionLib.InvokeMethod(_object, "SetSubPeriod", new object[] { storagePeriodNumber });
          ReflectionLib.InvokeMethod(_object, "MakeSample", parameters);
          _hasSamplesInCurrentPeriod = true;
        }

        status = (string)parameters[0];
        snapshot = JsonEngine.ToJson(parameters[1]);
        exceptionText = string.Empty;
      }
      catch (Exception ex)
      {
        status = string.Empty;
        snapshot = string.Empty;
        exceptionText = GetExceptionText(ex);
      }
    }

    public string CloseSamplePeriod(out string exceptionText)
    {
      try
      {
        object peakObject;
        lock (_object)
        {
          // With no samples since the last close, the plugin is skipped and the result is an empty
          // string, because ToJson(null) returns an empty string.
          if (_hasSamplesInCurrentPeriod)
          {
            peakObject = ReflectionLib.InvokeMethod(_object, "CloseSamplePeriod", null);
            _hasSamplesInCurrentPeriod = false;
          }
          else
          {
            peakObject = null;
          }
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

    public void Serialize(out string data, out string state, out bool hasSamples, out string exceptionText)
    {
      try
      {
        // Result and state start as new instances of CloseSamplePeriod's return type and of the
        // element type of Serialize's second parameter, and are read back after the call.
        var parameters = new object[] { Activator.CreateInstance(_resultType), Activator.CreateInstance(_stateType) };
        lock (_object)
        {
          ReflectionLib.InvokeMethod(_object, "Serialize", parameters);
        }
        
        data = JsonEngine.ToJson(parameters[0]);
        state = JsonEngine.ToJson(parameters[1]);
        hasSamples = _hasSamplesInCurrentPeriod;
        exceptionText = string.Empty;
      }
      catch (Exception ex)
      {
        data = string.Empty;
        state = string.Empty;
        hasSamples = false;
        exceptionText = GetExceptionText(ex);
      }
    }

    public void Deserialize(string serializedData, bool hasSamples, out string exceptionText)
    {
      try
      {
        // The state JSON is parsed before the lock, so a JsonException lands in the catch before
        // the plugin runs and leaves the flag unchanged. Empty text passes null as the state.
        var parameters = new object[] { _definition, _credentials, _deviceAddress, JsonEngine.FromJson(serializedData, _stateType) };
        lock (_object)
        {
          ReflectionLib.InvokeMethod(_object, "Deserialize", parameters);
          _hasSamplesInCurrentPeriod = hasSamples;
        }
        
        exceptionText = string.Empty;
      }
      catch (Exception ex)
      {
        exceptionText = GetExceptionText(ex);
      }
    }

    protected override void InitializeApplicableTypes(Type type)
    {
      // Each required method is checked for presence and parameter count, and a failed check makes
      // WrapperBase.Initialize report an InvalidOperationException.
      var method = ReflectionLib.GetMethodInfo(type, "Load");
      if (method == null)
        throw new InvalidOperationException("Method 'Load' not found.");

      var parameters = method.GetParameters();
      if (parameters.Length != 3)
        throw new InvalidOperationException("Method 'Load' does not have 3 parameters.");
      _definitionType = parameters[0].ParameterType;

      method = ReflectionLib.GetMethodInfo(type, "CloseSamplePeriod");
      if (method == null)
        throw new InvalidOperationException("Method 'CloseSamplePeriod' not found.");
      _resultType = method.ReturnParameter.ParameterType;

      method = ReflectionLib.GetMethodInfo(type, "Serialize");
      if (method == null)
        throw new InvalidOperationException("Method 'Serialize' not found.");

      parameters = method.GetParameters();
      if (parameters.Length != 2)
        throw new InvalidOperationException("Method 'Serialize' does not have 2 parameters.");
      // GetElementType strips the by-ref marker, so a ref or out State parameter yields State.
      _stateType = parameters[1].ParameterType.GetElementType();

      method = ReflectionLib.GetMethodInfo(type, "MakeSample");
      if (method == null)
        throw new InvalidOperationException("Method 'MakeSample' not found.");

      parameters = method.GetParameters();
      if (parameters.Length != 3)
        throw new InvalidOperationException("Method 'MakeSample' does not have 3 parameters");
      _snapshotType = parameters[1].ParameterType.GetElementType();
    }
  }
}
