/*
 * Drives the periodic exchange with the agent service. TaskIsAvailable is true when immediate
 * communication was requested or the planned interval has elapsed, and false while dormant;
 * Execute then runs ExecuteSync. ExecuteSync loads credentials, collects queued message parts from
 * the worker into one request and calls the service. It then calibrates service time, plans the
 * next call from the response's NextRequest and hands the response parts to MessagePartHandler. On
 * failure it counts consecutive errors and backs off using GetRetryTimespanAfterError. The
 * interval stopwatch and the running flag are guarded by locking this instance.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Diagnostics;
using Garbedor.Infra.Agent.AgentService;
using Garbedor.Infra.Agent.Lib;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent
{
    internal class CommunicationWithAgentWorker : IAsyncTask
    {
        private static ILog Log = LogManager.GetLogger(typeof(CommunicationWithAgentWorker));
        
        /// <summary>
        /// Status passed on to message part collection; Execute always uses normal.
        /// </summary>
        internal enum StatusToCommunicate
        {
            normal,
            stop,
            pause
        }

        /// <summary>
        /// Loaded lazily, and set back to null when the local command queue signals an invalidated
        /// account.
        /// </summary>
        private AgentServiceCredentials _agentServiceCredentials;
        private readonly MessagePartQueue messagePartQueue = new MessagePartQueue();
        /// <summary>
        /// Restarted by SetNextRequestTimeSpan; its elapsed time is compared with
        /// _nextRequestTimeSpan in TaskIsAvailable.
        /// </summary>
        private readonly Stopwatch _nextRequestStopwatch = new Stopwatch();
        private readonly Worker _worker;
        private TimeSpan _nextRequestTimeSpan;
        /// <summary>
        /// Selects the back-off step. It is reset to zero after each successful call and by
        /// ResetErrorCount.
        /// </summary>
        private int _numberOfConsecutiveErrors;
        /// <summary>
        /// Limits the elapsed and interval debug lines in TaskIsAvailable to once per planned
        /// interval.
        /// </summary>
        private bool _logged;
        /// <summary>
        /// Set by RequireImmediateCommunication to make TaskIsAvailable true before the interval
        /// elapses, and cleared at the start of every ExecuteSync.
        /// </summary>
        private readonly Lock<bool> _immediateCommunicationRequired = new Lock<bool>(false);
        /// <summary>
        /// Set when no credentials exist, which keeps TaskIsAvailable false. It is cleared by
        /// RequireImmediateCommunication or by a successful exchange.
        /// </summary>
        private readonly Lock<bool> _isDormant = new Lock<bool>(false);

        /// <summary>
        /// CommunicationWithAgentWorker
        /// </summary>
        /// <param name="worker"></param>
        internal CommunicationWithAgentWorker(Worker worker)
        {
            _worker = worker;
            TaskGuid = Guid.NewGuid();
        }


        /// <summary>
        /// TaskGuid
        /// </summary>
        public Guid TaskGuid { get; private set; }

        /// <summary>
        /// Execute
        /// </summary>
        /// <param name="o"></param>
        public void Execute(object o)
        {
            try
            {
                ExecuteSync(StatusToCommunicate.normal);
            }
            catch (Exception ex)
            {
                Log.Error("Exception occurred", ex);
            }
        }

        /// <summary>
        /// Performs one exchange synchronously. On failure it logs, counts the error, schedules a
        /// retry, clears TaskIsRunning and rethrows the error wrapped in InvalidOperationException.
        /// The immediate flag is cleared first, so a request raised during the exchange makes the
        /// task available again right after it.
        /// </summary>
        internal void ExecuteSync(StatusToCommunicate status)
        {
            using (IndentedDebugLogger logger = new IndentedDebugLogger(Log, "Communicate with AgentService"))
            {
                try
                {
                    _immediateCommunicationRequired.Set(false);

                    //(Re)load credentials
                    LoadCredentialsIfNeeded();

                    //Reset Definitions to 0 if this is the first time that connects with this installation after an update
                    bool resetSensorWorkersAndGetListOfDefinitions = false;
                    // On the first call for an account, all sensor workers are reset and refreshed
                    // with empty lists. The request then also carries the credential store info.
                    if (_agentServiceCredentials.FirstTimeCallForThisAccount)
                    {
                        _worker.SensorWorkers.ResetAll();
                        _worker.SensorWorkers.RefreshSensorWorkers(true, new List<String>(), new Dictionary<String, String>(), logger);
                        resetSensorWorkersAndGetListOfDefinitions = true;
                    }

                    // Without credentials no request is sent and the worker goes dormant; the
                    // planned next time is left as it was.
                    if (!_agentServiceCredentials.IsAvailable)
                    {
                        //Go to dormant state
                        _isDormant.Set(true);
                        _immediateCommunicationRequired.Set(false);
                        logger.Debug("Go to dormant state (no credentials present)");
                    }
                    else
                    {

                        //Create request message
                        Request request = CreateRequestMessage();

                        //Get all message parts from workers and fill in part of the message
                        bool listOfSensorsAndDevicesToBeSent;
                        // The out flag reports whether the lists of sensors and devices were
                        // included; it decides below whether the definition check is recorded as
                        // done.
                        messagePartQueue.CollectAvailableMessageParts(_worker, status, _agentServiceCredentials.FirstTimeCallForThisAccount, out listOfSensorsAndDevicesToBeSent);

                        //Get the whole message from messagePartQueue
                        request.MessageParts = messagePartQueue.GetMessagePartsToBeTransmitted(MessagingDateTime.Now);


                        if (resetSensorWorkersAndGetListOfDefinitions)
                        {
                            CredentialStoreInfo credentialStoreInfo = GetCredentialStoreInfo(_worker.CredentialStore);
                            request.MessageParts.Add(new SerializedMessagePart(credentialStoreInfo));
                        }

                        //run with this request
                        Stopwatch stopwatch = new Stopwatch();
                        stopwatch.Start();

                        Response response;

                        try
                        {
                            response = AgentServiceWrapper.Call<Response>(
                                AgentService.AgentSettings.Default.AgentServiceUrl,
                                AgentServiceWrapper.location.Outside,
                                _agentServiceCredentials.AgentName,
                                _agentServiceCredentials.AgentPassword,
                                request,
                                AgentService.AgentSettings.Default.Timeout);
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                        //if call was fine, to check how correct the local time is
                        //also, registered at this time, no problem
                        _numberOfConsecutiveErrors                          = 0;
                        _agentServiceCredentials.FirstTimeCallForThisAccount= false;

                        lock (this)
                        {
                            _worker.ServiceTime.Calibrate(response.CurrentTime.ToDateTime(), stopwatch);

                            //Ready. plan next call
                            DateTime nextRequestDateTime = response.NextRequest.ToDateTime();
                            DateTime currentDateTimeAtService = _worker.ServiceTime.GetCurrentTimeAtService();

                            // The next interval is NextRequest minus the calibrated service time.
                            // For example, NextRequest 10:00:30 with a service time of 10:00:05
                            // gives 25 seconds. A NextRequest already in the past gives a negative
                            // interval, which TaskIsAvailable treats as elapsed.
                            TimeSpan nextRequestTimespan = nextRequestDateTime.Subtract(currentDateTimeAtService);

                            logger.Debug(String.Format("NextRequestDateTime: {0}", nextRequestDateTime));
                            logger.Debug(String.Format("CurrentDateTime: {0}", currentDateTimeAtService));
                            logger.Debug(String.Format("TimeSpan: {0}", nextRequestTimespan));


                            SetNextRequestTimeSpan(nextRequestTimespan);
                        }

                        //Only in case of a normal request, 
                        //  where lists of requests should have been transmitted as well
                        // CheckDefinition will not be done exactly once every configured number of seconds, 
                        // because that wont be possible unless we wait for every list request every time. 
                        // (Unreliable anyway, that is why we have a configurable Retry setting on every single call)
                        if (listOfSensorsAndDevicesToBeSent)
                            _worker.SetLastCheckDefsExecuted();

                        //No more information available.
                        messagePartQueue.Clear();

                        //what to do with the response
                        MessagePartHandler.Create(_worker).HandleMessageParts(response.MessageParts, logger);
                        // A successful exchange always leaves the dormant state.
                        _isDormant.Set(false);

                    }
                    // TaskIsRunning is cleared on both the success and the failure path so the
                    // task can be scheduled again.
                    TaskIsRunning = false;
                }
                catch (Exception ex)
                {
                    // The count is incremented before the retry interval is chosen, so the first
                    // failure waits 5 seconds. An unknown-user failure resets the stored agent
                    // name and password. Execute catches the rethrown exception and logs it a
                    // second time.
                    _numberOfConsecutiveErrors++;

                    Log.Error(String.Empty, ex);

                    if (ex is UserUnknownConsoleException)
                    {
                        // we only overwrite the AgentName and AgentPassword if 
                        // we received a user unknown or password wrong exception. 
                        _agentServiceCredentials.ResetCredentials();
                    }

                    SetNextRequestTimeSpan(GetRetryTimespanAfterError());
                    
                    TaskIsRunning           = false;
                    throw new InvalidOperationException("Exception in ExecuteSync", ex);
                }
            }
        }

        /// <summary>
        /// A count of zero, left by a success or ResetErrorCount, also falls in the first band.
        /// Example: after the 12th failure in a row, the next attempt waits 300 seconds.
        /// </summary>
        private TimeSpan GetRetryTimespanAfterError()
        {
            TimeSpan retryTimespan;
            //Developperinfo: 
            // number of consecutive errors == 1 : 5 seconds
            // number of consecutive errors = 2 - 11 : 30 seconds
            // number of consecutive errors = 12 - 35 : 300 seconds (5 minutes)
            // number of consecutive errors > 35 : 1800 seconds (30 minutes)
            if (_numberOfConsecutiveErrors <= 1)
                retryTimespan = TimeSpan.FromSeconds(5);
            else if (_numberOfConsecutiveErrors <= 11)
                retryTimespan = TimeSpan.FromSeconds(30);
            else if (_numberOfConsecutiveErrors <= 35)
                retryTimespan = TimeSpan.FromSeconds(300);
            else
                retryTimespan = TimeSpan.FromSeconds(1800);
            return retryTimespan;
        }

        /// <summary>
        /// Restarts the interval clock from now and sets its length. Resetting _logged lets
        /// TaskIsAvailable print the new values once.
        /// </summary>
        private void SetNextRequestTimeSpan(TimeSpan retryTimespan)
        {
            lock (this)
            {
                _nextRequestStopwatch.Stop();
                _nextRequestStopwatch.Reset();
                _nextRequestStopwatch.Start();

                _nextRequestTimeSpan = retryTimespan;
                _logged = false;
            }
        }

        /// <summary>
        /// Sends the store's RSA public exponent and modulus as Base64, together with the names of
        /// the local credentials.
        /// </summary>
        private CredentialStoreInfo GetCredentialStoreInfo(CredentialStore credentialStore)
        {
            return new CredentialStoreInfo
                       {
                           RsaExponent = Convert.ToBase64String(credentialStore.Exponent),
                           RsaModulus = Convert.ToBase64String(credentialStore.Modulus),
                           LocalCredentialList = credentialStore.GetCredentialNames()
                       };
        }

        /// <summary>
        /// Also wakes a dormant worker, so TaskIsAvailable becomes true at its next check.
        /// </summary>
        internal void RequireImmediateCommunication()
        {
            _immediateCommunicationRequired.Set(true);
            _isDormant.Set(false);
        }

        /// <summary>
        /// A pending invalidate flag forces the credentials to reload. The flag is cleared here so
        /// it takes effect once.
        /// </summary>
        private void LoadCredentialsIfNeeded()
        {
            if (_worker.LocalCommandQueue.GetInvalidateAccountFlag())
            {
                _agentServiceCredentials = null;
                _worker.LocalCommandQueue.SetInvalidateAccountFlag(false);
            }
            
            if (_agentServiceCredentials == null)
            {
                _agentServiceCredentials = AgentServiceCredentials.Load();
            }
        }


        private Request CreateRequestMessage()
        {
            Request request = new Request
            {
                Version = VersionInfo.GetMessageVersion(),
                AgentType = VersionInfo.GetAgentType(),
                AgentVersion = VersionInfo.GetAgentVersion(),
                ProductVersion = VersionInfo.GetProductVersion(),
                Descriptions = RegisterAgent.GetDescriptions()
            };
            return request;
        }

        /// <summary>
        /// Checks in order: dormant overrides everything, then an immediate request, then the
        /// planned interval. The comparison is strict, so the elapsed time must exceed the
        /// interval.
        /// </summary>
        public bool TaskIsAvailable
        {
            get
            {
                lock (this)
                {
                    if (_isDormant.Get())
                        return false;
                    
                    //If an error occured, TaskIsRequired = true
                    if (_immediateCommunicationRequired.Get())
                        return true;
                    
                    TimeSpan elapsed = _nextRequestStopwatch.Elapsed;
                    
                    if (!_logged)
                    {
                        Log.Debug(String.Format("Elapsed: {0}", elapsed));
                        Log.Debug(String.Format("NextRequestTimespan: {0}", _nextRequestTimeSpan));
                        _logged = true;
                    }

                    if (elapsed > _nextRequestTimeSpan)
                    {
                        Log.Debug("CWAW.TasksIsAvailable -> true");

                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Backing value, read and written only through TaskIsRunning under the lock.
        /// </summary>
        private bool _taskIsRunning { get; set; }

        public bool TaskIsRunning
        {
            get
            {
                lock (this)
                {
                    return _taskIsRunning;
                }
            }
            set
            {
                Log.Debug(String.Format("CWAW.TaskIsRunning = {0}", value));
                lock (this)
                {
                    _taskIsRunning = value;
                }
            }
        }

        /// <summary>
        /// Takes no lock and leaves the planned interval unchanged; the next failure starts again
        /// at 5 seconds.
        /// </summary>
        internal void ResetErrorCount()
        {
            _numberOfConsecutiveErrors = 0;
        }
    }
}
