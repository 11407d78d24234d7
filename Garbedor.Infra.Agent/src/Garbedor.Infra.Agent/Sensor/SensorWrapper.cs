/*
 * Drives a sensor object from a plug-in assembly entirely through reflection, and keeps per-period
 * bookkeeping for sensor status. SensorWrapper learns the sensor's data types from its method
 * signatures. It forwards Load, MakeSample, CloseSamplePeriod, Serialize, Deserialize and Unload
 * to the object under a lock on that object, converts results to JSON and wraps failures in
 * SensorException. When the assembly did not load, each call returns an empty or error result
 * instead of touching the object. StatusInPeriodFactory and its extension track a start status
 * plus timed changes and split them at period boundaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garbedor.Shared.Messaging;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent.Sensor {

    public class SensorWrapper : WrapperBase {

        /// <summary>
        /// These three types are set by InitializeApplicableTypes from the sensor's method
        /// signatures. They are used to create argument objects and to parse saved state.
        /// </summary>
        Type _resultType;
        Type _stateType;
        Type _snapshotType;
        string? _deviceAddress;
        /// <summary>
        /// Records whether MakeSample has run since the last CloseSamplePeriod. Serialize reports
        /// it and Deserialize restores it, so the sensor is asked to close a period only when that
        /// period has samples.
        /// </summary>
        bool _hasSamplesInCurrentPeriod;

        public SensorWrapper(Guid sensorId) : base(sensorId) {
        }

        /// <summary>
        /// Set this before Load or Deserialize, since both pass the address to the sensor.
        /// </summary>
        public void SetDeviceAddress(string? deviceAddress) {
            _deviceAddress = deviceAddress;
        }

        public void Load() {

            // Without a loaded assembly, Load does nothing.
            if (_assemblyLoaded) {

                try {

                    var methodParameters = new object?[] { _definition, _credentials, _deviceAddress };

                    // Every call into the sensor locks the sensor object, so calls from different
                    // threads into one sensor run one at a time.
                    lock (_object) {
                        Shared.ReflectionLib.InvokeMethod(_object, "Load", methodParameters);
                    }

                } catch (Exception e) {
                    throw new SensorException(SensorException.ObjectTypeEnum.Sensor, _Id, "Load", GetExceptionText(e));
                }
            }

        }

        public string Unload() {

            if (_assemblyLoaded) {

                try {

                    object? result;

                    lock (_object) {
                        result = Shared.ReflectionLib.InvokeMethod(_object, "Unload");
                    }

                    // The value returned by the sensor's Unload is handed back as JSON.
                    return JsonEngine.ToJson(result)!;

                } catch (Exception e) {
                    throw new SensorException(SensorException.ObjectTypeEnum.Sensor, _Id, "Unload", GetExceptionText(e));
                }

            } else {
                return GetAssemblyNotAvailableMessage();
            }

        }

        public void MakeSample(int storagePeriodNumber, out string status, out string snapshot, TimeSpan localOffset) {


            if (_assemblyLoaded) {

                try {


                    status = string.Empty;

                    // Creates an empty snapshot of the type found in MakeSample's signature;
                    // Activator.CreateInstance needs a parameterless constructor on that type.
                    var snapshotObject = Activator.CreateInstance(_snapshotType);
                    // Status and snapshot travel in the argument array. After the call the code
                    // reads them back from that array, expecting the sensor's by-ref parameters to
                    // have been written there.
                    var methodParameters = new object?[] { status, snapshotObject, localOffset };

                    lock (_object) {
                        // SetSubPeriod runs immediately before MakeSample inside the same lock, so
                        // no other call can change the sub-period in between.
                        Shared.ReflectionLib.InvokeMethod(_object, "SetSubPeriod", new object[] { storagePeriodNumber });
                        Shared.ReflectionLib.InvokeMethod(_object, "MakeSample", methodParameters);
                        _hasSamplesInCurrentPeriod = true;
                    }

                    status = (string)methodParameters[0]!;
                    snapshot = JsonEngine.ToJson(methodParameters[1])!;

                } catch (Exception e) {
                    // Out parameters must be assigned before throwing, hence the empty values.
                    status = string.Empty;
                    snapshot = string.Empty;
                    throw new SensorException(SensorException.ObjectTypeEnum.Sensor, _Id, "MakeSample", GetExceptionText(e));
                }

            } else {
                // Without a loaded assembly, the status is "ERROR" and the snapshot holds the
                // unsupported-sensor error JSON.
                status = "ERROR";
                snapshot = GetAssemblyNotAvailableMessage();
            }

        }

        public string CloseSamplePeriod() {

            if (_assemblyLoaded) {

                try {

                    object? resultObject;

                    lock (_object) {
                        // The sensor is asked to close the period only when a sample was taken;
                        // otherwise null is converted to JSON. The flag is reset so the next
                        // period starts empty.
                        if (_hasSamplesInCurrentPeriod) {
                            resultObject = Shared.ReflectionLib.InvokeMethod(_object, "CloseSamplePeriod");
                            _hasSamplesInCurrentPeriod = false;
                        } else {
                            resultObject = null;
                        }
                    }

                    return JsonEngine.ToJson(resultObject)!;

                } catch (Exception e) {

                    throw new SensorException(SensorException.ObjectTypeEnum.Sensor, _Id, "CloseSamplePeriod", GetExceptionText(e));

                }

            } else {
                return GetAssemblyNotAvailableMessage();
            }
        }

        public void Serialize(out string data, out string state, out bool hasSamples) {

            if (_assemblyLoaded) {

                try {


                    // Fresh result and state objects are passed in and read back after the call,
                    // in the same way as MakeSample's arguments.
                    var dataObject = Activator.CreateInstance(_resultType);
                    var stateObject = Activator.CreateInstance(_stateType);

                    var methodParameters = new object?[] { dataObject, stateObject };

                    lock (_object) {
                        Shared.ReflectionLib.InvokeMethod(_object, "Serialize", methodParameters);
                    }

                    data = JsonEngine.ToJson(methodParameters[0])!;
                    state = JsonEngine.ToJson(methodParameters[1])!;
                    // Lets the caller persist whether the open period already has samples, so that
                    // Deserialize can restore it later.
                    hasSamples = _hasSamplesInCurrentPeriod;

                } catch (Exception e) {
                    data = string.Empty;
                    state = string.Empty;
                    hasSamples = false;
                    throw new SensorException(SensorException.ObjectTypeEnum.Sensor, _Id, "Serialize", GetExceptionText(e));
                }

            } else {
                // Without a loaded assembly there is nothing to save, so empty strings and no
                // samples are returned.
                data = string.Empty;
                state = string.Empty;
                hasSamples = false;
            }

        }

        public void Deserialize(string serializedData, bool hasSamples) {

            if (_assemblyLoaded) {

                try {

                    // Saved state is parsed into the state type from Serialize's signature. It is
                    // handed to the sensor along with the same definition, credentials and address
                    // that Load uses.
                    var methodParameters = new object?[] { _definition, _credentials, _deviceAddress, JsonEngine.FromJson(serializedData, _stateType!)! };

                    lock (_object) {
                        Shared.ReflectionLib.InvokeMethod(_object, "Deserialize", methodParameters);
                        // Restored under the same lock as the sensor call, so CloseSamplePeriod
                        // sees a flag that matches the restored state.
                        _hasSamplesInCurrentPeriod = hasSamples;
                    }

                } catch (Exception e) {
                    throw new SensorException(SensorException.ObjectTypeEnum.Sensor, _Id, "Deserialize", GetExceptionText(e));
                }
            }
        }

        /// <summary>
        /// Throws InvalidOperationException if a required method is missing or has the wrong number
        /// of parameters. Initialize catches this and marks the assembly as not loaded.
        /// </summary>
        protected override void InitializeApplicableTypes(Type type) {

            var loadMethodInfo = Shared.ReflectionLib.GetMethodInfo(type, "Load");

            if (loadMethodInfo == null) {
                throw new InvalidOperationException("Method 'Load' not found.");
            }

            var loadParameterInfoList = loadMethodInfo.GetParameters();

            if (loadParameterInfoList.Length != 3) {
                throw new InvalidOperationException("Method 'Load' does not have 3 parameters.");
            }

            // The type of Load's first parameter is what the definition JSON is parsed into.
            this._definitionType = loadParameterInfoList[0].ParameterType;

            var resultMethodInfo = Shared.ReflectionLib.GetMethodInfo(type, "CloseSamplePeriod");

            if (resultMethodInfo == null) {
                throw new InvalidOperationException("Method 'CloseSamplePeriod' not found.");
            }

            // The return type of CloseSamplePeriod is also the type of the data object that
            // Serialize creates.
            this._resultType = resultMethodInfo.ReturnParameter.ParameterType;

            var serializeMethodInfo = Shared.ReflectionLib.GetMethodInfo(type, "Serialize");

            if (serializeMethodInfo == null) {
                throw new InvalidOperationException("Method 'Serialize' not found.");
            }

            var serializeParameterInfoList = serializeMethodInfo.GetParameters();

            if (serializeParameterInfoList.Length != 2) {
                throw new InvalidOperationException("Method 'Serialize' does not have 2 parameters.");
            }

            // Serialize's second parameter is by-ref, so GetElementType yields the underlying
            // state type; the same applies to MakeSample's snapshot parameter below.
            this._stateType = serializeParameterInfoList[1].ParameterType.GetElementType()!;

            var makeSampleMethodInfo = Shared.ReflectionLib.GetMethodInfo(type, "MakeSample");

            if (makeSampleMethodInfo == null) {
                throw new InvalidOperationException("Method 'MakeSample' not found.");
            }

            var makeSampleParameterInfoList = makeSampleMethodInfo.GetParameters();

            if (makeSampleParameterInfoList.Length != 3) {
                throw new InvalidOperationException("Method 'MakeSample' does not have 3 parameters");
            }

            this._snapshotType = makeSampleParameterInfoList[1].ParameterType.GetElementType()!;
        }

        /// <summary>
        /// Returned in place of sensor output whenever the assembly did not load.
        /// </summary>
        private string GetAssemblyNotAvailableMessage() {

            var sensorResult = new Infra.Shared.SensorResultError {
                ResultCode = 10000,
                ErrorCode = 10000,
                ErrorMessage = "Sensor type not supported by agent. Please update the agent."
            };

            return JsonEngine.ToJson(sensorResult)!;
        }

    }

    internal static class StatusInPeriodExtensions {

        /// <summary>
        /// Gives the status in force at the end of the period: the last recorded change, or the
        /// start status if there are no changes.
        /// </summary>
        internal static StatusInfo GetLastStatus(this StatusInPeriod statusInPeriod) {

            var lastChange = statusInPeriod.StatusChanges.LastOrDefault();

            return lastChange != null
                    ? lastChange.NewStatus
                    : statusInPeriod.StartStatus;

        }

    }

    internal class StatusInPeriodFactory {

        internal static StatusInPeriod Create(StatusInfo startStatus) {
            return new StatusInPeriod {
                StartStatus = startStatus,
                StatusChanges = new List<StatusChange>()
            };
        }

        /// <summary>
        /// Adds a new status to the change list for this period if that actually differs from the last reported status.
        /// </summary>
        /// <param name="timestamp">Timestamp of the new status, typically DateTime.UtcNow</param>
        internal static bool AddStatus(StatusInPeriod statusInPeriod, DateTime timestamp, StatusInfo newStatus) {

            // Only the Status member is compared, so a new StatusInfo with the same Status but
            // other differences is not recorded, and the method returns false.
            if (newStatus.Status == statusInPeriod.GetLastStatus().Status)
                return false;

            var change = new StatusChange {
                Timestamp = new MessagingDateTime(timestamp),
                NewStatus = newStatus
            };

            statusInPeriod.StatusChanges.Add(change);
            return true;
        }

        /// <summary>
        /// Splits off the part of a period before endTime. Changes strictly earlier than endTime
        /// move, in time order, into a new period that keeps the old start status, and the existing
        /// period's start status advances with each move. For example, start A with changes B at
        /// 10, C at 20 and D at 40, cut at 30, gives a result of A→B→C and leaves the existing
        /// period starting at C with only D.
        /// </summary>
        internal static StatusInPeriod CutStatusForPeriod(StatusInPeriod existing, DateTime endTime) {

            var result = new StatusInPeriod {
                StartStatus = existing.StartStatus,
                StatusChanges = new List<StatusChange>()
            };

            var statusChangesForPeriod = existing.StatusChanges
                                                 .Where(sc => sc.Timestamp < new MessagingDateTime(endTime))
                                                 .OrderBy(sc => sc.Timestamp)
                                                 .ToList();

            foreach (var item in statusChangesForPeriod) {
                // AddStatus may skip a change that repeats the previous status, but that change is
                // still removed from the existing period.
                AddStatus(result, item.Timestamp.ToDateTime(), item.NewStatus);
                existing.StatusChanges.Remove(item);
                existing.StartStatus = item.NewStatus;
            }

            return result;
        }
    }

}
