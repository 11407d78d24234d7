/*
 * Closes sample periods for one device on schedule. Once started, the worker holds the current
 * device period, and TaskIsAvailable turns true when service time passes the period's end. Execute
 * then has every sensor worker of the device close its sample period in parallel, queues the
 * combined results and advances to the next period. The stop methods only change state, but the
 * next Execute in a stopped state sets the period to null. That keeps TaskIsAvailable false until
 * StartIfPossible computes a new period.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Threading;
using Garbedor.Infra.Shared;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent
{
    internal class DeviceWorker : IAsyncTask
    {

        /// <summary>
        /// The first value is the enum default, so a new worker starts in stopped_for_first_load.
        /// </summary>
        internal enum DeviceWorkerState { stopped_for_first_load, started, stopped_for_maintenance, stopped_for_delete }

        private DeviceWorkerState _state;
        private Worker _worker;
        private DeviceDef _deviceDef;
        private Lock<bool> _taskIsRunning;
        /// <summary>
        /// Null means no scheduled period. StartIfPossible replaces it with a new Lock; Execute
        /// updates it through Set.
        /// </summary>
        private Lock<DevicePeriod> _currentDevicePeriod;
        internal Guid DeviceId { get; private set; }

        internal DeviceWorker(Worker worker, Guid deviceId)
        {
            DeviceId            = deviceId;
            _worker             = worker;
            _taskIsRunning      = new Lock<bool>(false);
            _currentDevicePeriod= new Lock<DevicePeriod>(null);
        }

        public Guid TaskGuid { get { return DeviceId; } }

        /// <summary>
        /// From either stopped state, loads the device definition and computes the current period
        /// from service time, sample frequency and sample offset. If the definition is missing it
        /// returns without changing state, so a later call can try again.
        /// </summary>
        internal void StartIfPossible()
        {
            lock (this)
            {
                switch (_state)
                {
                    case DeviceWorkerState.stopped_for_first_load:
                    case DeviceWorkerState.stopped_for_maintenance:
                        _deviceDef = _worker.SensorWorkers.GetDeviceDef(DeviceId);

                        if (_deviceDef == null)
                            return;

                        _currentDevicePeriod = new Lock<DevicePeriod>(TimeCalc.GetCurrentDevicePeriod(_worker.ServiceTime, _deviceDef.SampleFrequency, _deviceDef.SampleOffset));
                        _state = DeviceWorkerState.started;
                        break;

                    case DeviceWorkerState.started:
                        break;
                    case DeviceWorkerState.stopped_for_delete:
                        break;
                    default:
                        throw new InvalidOperationException(String.Format("Unknown state {0}.", _state));
                }
            }
        }

        /// <summary>
        /// Valid only from started; otherwise the exception is logged and the state is kept. The
        /// finish line is logged in either case.
        /// </summary>
        internal void StopForUpdate(object data)
        {
            try
            {
                lock (this)
                {
                    DemandValidState(DeviceWorkerState.started);
                    _state = DeviceWorkerState.stopped_for_maintenance;
                }
            }
            catch (Exception ex)
            {
                Log.Error(String.Empty, ex);
            }
            Log.Info(String.Format("DeviceWorker-StopForUpdate-Finish-{0}", DeviceId));
        }

        /// <summary>
        /// Same rule as StopForUpdate, ending in stopped_for_delete, which StartIfPossible then
        /// leaves as it is.
        /// </summary>
        internal void StopForDelete(object data)
        {
            try
            {
                lock (this)
                {
                    DemandValidState(DeviceWorkerState.started);
                    _state = DeviceWorkerState.stopped_for_delete;
                }
            }
            catch (Exception ex)
            {
                Log.Error(String.Empty, ex);
            }
            Log.Info(String.Format("DeviceWorker-StopForDelete-Finish-{0}", DeviceId));
        }

        private void DemandValidState(DeviceWorkerState state)
        {
            if (_state != state)
                throw new InvalidOperationException(String.Format("Invalid state {0}. Should have been {1}", _state, state));
        }

        private static ILog Log = LogManager.GetLogger(typeof(DeviceWorker));

        /// <summary>
        /// Runs under the object lock, so a stop call waits while a period is being closed. In a
        /// stopped state the period is cleared instead of closed. Otherwise the period advances
        /// only after the results are queued. If closing throws, the period stays and
        /// TaskIsAvailable remains true, so the same period is tried again.
        /// </summary>
        public void Execute(object data)
        {
            try
            {
                lock (this)
                {
                    if (_state != DeviceWorkerState.started)
                    {
                        _currentDevicePeriod.Set(null);
                        return;
                    }

                    CloseSamplePeriodOfAllSensors();
                    _currentDevicePeriod.Set(_currentDevicePeriod.Get().Next);
                }
            }
            catch (Exception ex)
            {
                Log.Error(String.Empty, ex);
            }
            finally
            {
                TaskIsRunning = false;
            }
        }

        /// <summary>
        /// All sensor workers of the device share one close service that carries the period end.
        /// WaitUntilQueueEmpty blocks until all have run before results and statuses are read from
        /// it. The result part carries the period just closed, because Execute advances the period
        /// only after this returns.
        /// </summary>
        internal void CloseSamplePeriodOfAllSensors()
        {
            DateTime end = _currentDevicePeriod.Get().GetEndTimeUtc();

            SensorWorkerCloseSamplePeriodService commonCloseService = new SensorWorkerCloseSamplePeriodService { EndTime = end };

            TrackingThreadPoolWrapper threadPool = new TrackingThreadPoolWrapper();

            IEnumerable < SensorWorker > deviceSensorWorkers = _worker.SensorWorkers.GetDeviceSensorWorkers(_deviceDef.DeviceId);

            foreach (SensorWorker sensorWorker in deviceSensorWorkers)
                threadPool.QueueWorkItem(sensorWorker.CloseSamplePeriod, commonCloseService);
            
            threadPool.WaitUntilQueueEmpty();

            DeviceResultPart deviceResult = new DeviceResultPart
            {
                DeviceId = _deviceDef.DeviceId,
                Period = _currentDevicePeriod.Get(),
                Results = commonCloseService.GetSensorResults(),
                Statuses = commonCloseService.GetSensorStatusesInPeriod()
            };
            //Put results in a queue to be transmitted to the service at the next communication (synchronic or asynchronic)
           _worker.DeviceResultQueue.Append(deviceResult);

        }

        /// <summary>
        /// Takes no lock. Example: for a period ending at 10:05:00 service time, the task is
        /// available at any moment after that.
        /// </summary>
        public bool TaskIsAvailable
        {
            get 
            {
                if (_currentDevicePeriod.Get() == null)
                    return false;
                return _worker.ServiceTime.GetCurrentTimeAtService() > _currentDevicePeriod.Get().GetEndTimeUtc();
            }
        }

        public bool TaskIsRunning
        {
            get { return _taskIsRunning.Get(); }
            set { _taskIsRunning.Set(value); }
        }

        /// <summary>
        /// A worker that never loaded a definition also reports a change.
        /// </summary>
        internal bool AnyDefIsChanged()
        {
            if (_deviceDef == null)
                return true;

            DeviceDef deviceDef = _worker.SensorWorkers.GetDeviceDef(_deviceDef.DeviceId);

            //If device itself is deleted, just return true. We will be stopped soon enough.
            if (deviceDef == null)
                return true;

            if (deviceDef.Hash != _deviceDef.Hash)
                return true;

            return false;
        }

        internal bool IsStoppedForDelete
        {
            get
            {
                return _state == DeviceWorkerState.stopped_for_delete;
            }
        }


        /// <summary>
        /// Relies on a current period, so it is meaningful only while the worker is started.
        /// </summary>
        internal int GetStoragePeriodNumber(int storageFrequency, DateTime nowUtc)
        {
            return _currentDevicePeriod.Get().GetStoragePeriod(storageFrequency, nowUtc);
        }

        internal bool IsStoppedForFirstLoadOrMaintenance
        {
            get
            {
                return _state == DeviceWorkerState.stopped_for_first_load ||
                       _state == DeviceWorkerState.stopped_for_maintenance;
            }
        }
    }
}
