/*
 * Tracks one provisioning run at a time and schedules retries after failures; subclasses supply
 * the actual exchange through StartProvisioningAsync. A run calls ProvisioningStart to claim the
 * active slot and ProvisioningComplete to release it. After an asynchronous failure,
 * ProvisioningComplete takes a delay from one of two retry policies, chosen by whether a network
 * looks usable, and arms a one-shot timer whose handler starts another run. Provision lets a
 * caller force a synchronous run: it pauses any armed timer, blocks until the run ends or a wait
 * limit passes, and rearms the timer if provisioning is still incomplete. The class also saves and
 * loads JSON blob files and exchanges JSON with the backend.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace FidoManager.Provisioning
{
    public abstract class BaseProvisioner
    {
        /// <summary>
        /// Static, so every provisioner shares it; AppletProvisioner reassigns it in its
        /// constructor.
        /// </summary>
        protected static ILog m_Log = LogManager.GetLogger(typeof(BaseProvisioner));

        private const int SEC = 1000;
        private const int MIN = 60 * 1000;
        private const int ON_DEMAND_WAIT_DEFAULT = 10 * SEC;
        /// <summary>
        /// Provision waits by polling, one granule of one second at a time; the default total wait
        /// is ten seconds.
        /// </summary>
        private const int ON_DEMAND_WAIT_GRANULE = 1 * SEC;

        private UInt32 onDemandMaxWait;
        /// <summary>
        /// UNKNOWN until the first run. ProvisioningStart is the only place that sets IN_PROGRESS,
        /// and ProvisioningComplete the only place that sets COMPLETE or FAILED.
        /// </summary>
        private ProvisioningStatus ProvisioningState = ProvisioningStatus.UNKNOWN;
        /// <summary>
        /// True from ProvisioningStart until ProvisioningComplete. ProvisioningStart tests and sets
        /// it under lock(this), so two runs cannot both claim the slot.
        /// </summary>
        private Boolean ProvisioningActive = false;
        /// <summary>
        /// True while Provision is working. Asynchronous starts are refused during that time, and a
        /// second Provision call waits for the first instead of starting a run.
        /// </summary>
        private Boolean ProvisioningOnDemandPending = false;
        protected readonly string m_RestEndPoint;

        /// <summary>
        /// Implementations call ProvisioningStart before any work and ProvisioningComplete when
        /// done; sync true marks an on-demand run started by Provision.
        /// </summary>
        protected abstract Task StartProvisioningAsync(bool sync = false);
        public abstract Boolean AttestationCertExpired();

        /// <summary>
        /// Worked schedule: the first failure waits 5 minutes (CONST, once). The second call
        /// exceeds CONST's single iteration, so SUMUP adds 5 minutes to the previous 5 and gives
        /// 10, then 15, and so on up to 120. The next sum, 125, passes the cap, so FREEZE repeats
        /// 120 minutes. Because FREEZE never advances, this policy never returns a negative value.
        /// </summary>
        private ProvisioningRetry NoNetworkRetry = new ProvisioningRetry(new List<ProvisioningRetryItem>() {
            new ProvisioningRetryItem(DelayChangeType.CONST, 5 * MIN, 1),   // 5 minutes, once
            new ProvisioningRetryItem(DelayChangeType.SUMUP, 5 * MIN, 2 * 60 * MIN),    // from 5 minutes, increment by 5 minutes till 2 hour
            new ProvisioningRetryItem(DelayChangeType.FREEZE)   // freeze the last value retry
        });

        /// <summary>
        /// Same schedule as NoNetworkRetry but with its own position, so network outages and other
        /// failures advance separately; ProvisioningComplete rewinds both together.
        /// </summary>
        private ProvisioningRetry ProvisioningFailedRetry = new ProvisioningRetry(new List<ProvisioningRetryItem>() {
            new ProvisioningRetryItem(DelayChangeType.CONST, 5 * MIN, 1),   // 5 minutes, once
            new ProvisioningRetryItem(DelayChangeType.SUMUP, 5 * MIN, 2 * 60 * MIN),    // from 5 minutes, increment by 5 minutes till 2 hour
            new ProvisioningRetryItem(DelayChangeType.FREEZE)   // freeze the last value retry
        });

        /// <summary>
        /// One timer serves both kinds of retry; the Elapsed handler attached to it decides which
        /// kind runs. AutoReset is set false before each start, so each start gives a single
        /// firing.
        /// </summary>
        System.Timers.Timer ProvisioningTimer = new System.Timers.Timer();

        private enum ProvisioningStatus : Int32
        {
            UNKNOWN = 0x0000,
            COMPLETE = 0x0001,
            IN_PROGRESS = 0x0002,
            FAILED = 0x0003
        };

        /// <summary>
        /// How GetDelay derives each delay. CONST repeats a fixed value a set number of times.
        /// MULTUP multiplies the previous delay and SUMUP adds to it, both up to a cap. RAND picks
        /// a value in a range. FREEZE repeats the last delay, and WRAP restarts the policy.
        /// </summary>
        private enum DelayChangeType : Int32
        {
            CONST = 0x0000,
            MULTUP = 0x0001,
            SUMUP = 0x0002,
            RAND = 0x0003,
            FREEZE = 0x0004,
            WRAP = 0x0005
        };

        /// <summary>
        /// One step of a retry policy. The constructor maps the positional p1 to p3 onto fields
        /// according to the step type, so the same argument position means different things for
        /// different types.
        /// </summary>
        private class ProvisioningRetryItem
        {
            public DelayChangeType dType;
            /// <summary>
            /// Counts how many times GetDelay has used this step; only CONST and RAND steps count.
            /// </summary>
            public UInt32 numIterations = 0;     // to track
            /// <summary>
            /// Only RAND treats 0 as unlimited; a CONST step with maxIterations 0 is skipped on its
            /// first call.
            /// </summary>
            public UInt32 maxIterations = 0;     // 0-infinity
            public UInt32 highValue = 0;
            public UInt32 lowValue = 0;
            public UInt32 opVal = 0;

            /// <summary>
            /// Worked mapping: (SUMUP, 5 min, 120 min) sets opVal to 5 minutes and highValue to 120
            /// minutes, while (CONST, 5 min, 1) sets opVal to 5 minutes and maxIterations to 1.
            /// FREEZE and WRAP take no parameters.
            /// </summary>
            public ProvisioningRetryItem(DelayChangeType dtype, UInt32 p1 = 0, UInt32 p2 = 0, UInt32 p3 = 0)
            {
                dType = dtype;
                numIterations = 0;
                switch (dtype)
                {
                    case DelayChangeType.MULTUP:
                        {
                            opVal = p1;
                            highValue = p2;
                        }
                        break;
                    case DelayChangeType.SUMUP:
                        {
                            opVal = p1;
                            highValue = p2;
                        }
                        break;
                    case DelayChangeType.RAND:
                        {
                            lowValue = p1;
                            highValue = p2;
                            maxIterations = p3;
                        }
                        break;
                    case DelayChangeType.CONST:
                        {
                            opVal = p1;
                            maxIterations = p2;
                        }
                        break;
                    case DelayChangeType.FREEZE:
                        break;
                    case DelayChangeType.WRAP:
                        break;
                }
            }
        };

        /// <summary>
        /// Walks a list of steps, remembering the current step and the last delay it returned. Each
        /// GetDelay call moves the walk forward, so it should be called once per retry.
        /// </summary>
        private class ProvisioningRetry
        {
            private UInt32 CurrentDelay = 0;
            private Int32 CurrentIndex = 0;
            public List<ProvisioningRetryItem> Delays;
            private System.Random rndRetry = new System.Random();

            public ProvisioningRetry()
            {
                Delays = new List<ProvisioningRetryItem>();
            }

            public ProvisioningRetry(List<ProvisioningRetryItem> delays)
            {
                Delays = delays;
            }

            /// <summary>
            /// Returns the last delay handed out without moving the walk forward.
            /// </summary>
            public int GetCurrentDelay()
            {
                return (int)CurrentDelay;
            }

            /// <summary>
            /// Returns -2 when the policy cannot produce a delay (empty list, bad range, zero base)
            /// and -1 once every step is used up. An exhausted step moves CurrentIndex forward and
            /// the method recurses, so one call can pass through several steps.
            /// </summary>
            public int GetDelay() // in millisec, could return -1 if we have reached the last phase
            {
                if (Delays == null || Delays.Count == 0)
                {
                    return -2;   // negative value indicates no retry
                }

                if (CurrentIndex >= Delays.Count)
                {
                    return -1;   // -1 means the end of the policy
                }

                UInt32 ldelay = 0;
                switch (Delays[CurrentIndex].dType)
                {
                    case DelayChangeType.RAND:
                        {
                            // Random.Next throws when the low bound exceeds the high bound, so
                            // that range is refused here, as is an empty range.
                            if (Delays[CurrentIndex].lowValue >= Delays[CurrentIndex].highValue)
                            {
                                return -2;
                            }

                            Delays[CurrentIndex].numIterations++;
                            if (Delays[CurrentIndex].maxIterations > 0 && Delays[CurrentIndex].numIterations > Delays[CurrentIndex].maxIterations)
                            {
                                // move the next val in the series of retries
                                ++CurrentIndex;
                                return GetDelay();
                            }
                            else
                            {
                                // Random.Next excludes the upper bound, so the delay lies in
                                // [lowValue, highValue).
                                ldelay = (UInt32)rndRetry.Next((int)Delays[CurrentIndex].lowValue, (int)Delays[CurrentIndex].highValue);
                                // ldelay is unsigned, so this check only catches zero.
                                if (ldelay <= 0)
                                {
                                    return -2;
                                }
                            }
                        }
                        break;
                    case DelayChangeType.CONST:
                        {
                            Delays[CurrentIndex].numIterations++;
                            // The count is incremented before the comparison, so maxIterations 1
                            // returns the value once and the second call moves on to the next
                            // step.
                            if (Delays[CurrentIndex].numIterations > Delays[CurrentIndex].maxIterations)
                            {
                                // move the next val in the series of retries
                                ++CurrentIndex;
                                return GetDelay();
                            }
                            else
                            {
                                ldelay = Delays[CurrentIndex].opVal;
                                if (ldelay <= 0)
                                {
                                    return -2;
                                }
                            }
                        }
                        break;
                    case DelayChangeType.MULTUP:
                        {
                            // MULTUP grows from the previous delay, so an earlier step must have
                            // produced one; after a reset CurrentDelay is 0 and this step returns
                            // -2.
                            if (CurrentDelay <= 0)
                            {
                                return -2;
                            }

                            // Example: CurrentDelay 2000 with opVal 2 and highValue 10000 gives
                            // 4000, then 8000; the next product, 16000, passes the cap and the
                            // walk moves on.
                            ldelay = CurrentDelay * Delays[CurrentIndex].opVal;
                            if (ldelay > Delays[CurrentIndex].highValue)
                            {
                                // move the next val in the series of retries
                                ++CurrentIndex;
                                return GetDelay();
                            }
                        }
                        break;
                    case DelayChangeType.SUMUP:
                        {
                            if (Delays[CurrentIndex].opVal == 0)
                            {
                                return -2;
                            }

                            // Unlike MULTUP, SUMUP works from a CurrentDelay of 0, so as the first
                            // step it starts at opVal.
                            ldelay = CurrentDelay + Delays[CurrentIndex].opVal;
                            if (ldelay > Delays[CurrentIndex].highValue)
                            {
                                // move the next val in the series of retries
                                ++CurrentIndex;
                                return GetDelay();
                            }
                        }
                        break;
                    case DelayChangeType.FREEZE:
                        {
                            if (CurrentDelay <= 0)
                            {
                                return -2;
                            }

                            // This step never advances, so a policy ending in FREEZE keeps
                            // returning the last delay and never reports -1.
                            ldelay = CurrentDelay;
                        }
                        break;
                    case DelayChangeType.WRAP:
                        {
                            if (CurrentIndex == 0)
                            {
                                // infinite loop of nothing is going to happen
                                return -2;
                            }

                            // start retry policy at 0
                            ResetDelay();
                            // ResetDelay clears the counters and CurrentDelay, so the walk starts
                            // over from the first step.
                            return GetDelay();
                        }
                    default :
                        {
                            return -2; // negative value indicates no retry
                        }

                }
                // Reached only with a positive delay, which becomes the base for a following
                // SUMUP, MULTUP or FREEZE step.
                CurrentDelay = ldelay;
                return (int)ldelay;
            }

            /// <summary>
            /// Passes only p1 and p2, so a RAND step added here keeps maxIterations 0 and repeats
            /// without limit.
            /// </summary>
            public void AddDelay(DelayChangeType dtype, UInt32 p1 = 0, UInt32 p2 = 0)
            {
                Delays.Add(new ProvisioningRetryItem(dtype, p1, p2));
            }

            public void ClearDelay()
            {
                Delays.Clear();
            }

            /// <summary>
            /// ProvisioningComplete calls this after a success and after a policy runs out, so the
            /// next series of failures starts from the first step.
            /// </summary>
            public void ResetDelay()
            {
                for (int i = 0; i < Delays.Count; i++)
                {
                    Delays[i].numIterations = 0;
                }

                CurrentIndex = 0;
                CurrentDelay = 0;   // force an initial value
            }
        };

        /// <summary>
        /// Values sent in sessionstate: One accompanies S1 and Three accompanies M3.
        /// </summary>
        protected enum BackendSessionStates { One = 1, Three = 3 };

        /// <summary>
        /// JSON body for backend calls; Json.NET writes the lower-case property names exactly as
        /// declared.
        /// </summary>
        protected class SigmaInfo
        {
            public String sessionid { get; set; }

            public Int32 sessionstate { get; set; }

            public String data { get; set; }
        }

        /// <summary>
        /// Creates the program data directory up front so later blob writes have a folder; a
        /// failure there is only logged.
        /// </summary>
        public BaseProvisioner(string endpoint)
        {
            m_RestEndPoint = endpoint;
            Initialize();
        }

        public Boolean IsProvisioningComplete()
        {
            return ProvisioningState == ProvisioningStatus.COMPLETE;
        }

        public Boolean IsProvisioningRunning()
        {
            return ProvisioningState == ProvisioningStatus.IN_PROGRESS;
        }

        /// <summary>
        /// Claims the single active slot under lock(this). It refuses when a run is active, and
        /// also when an asynchronous run tries to start while Provision is pending, which keeps
        /// timer retries from colliding with an on-demand run.
        /// </summary>
        protected Boolean ProvisioningStart(bool sync)
        {
            lock (this)
            {
                if (ProvisioningActive)
                {
                    m_Log.Error("Start failed: active provisioning in progress");
                    return false;
                }

                if (ProvisioningOnDemandPending && !sync)
                {
                    m_Log.Error("Start failed: async start during on-demand");
                    return false;
                }

                ProvisioningActive = true;
                ProvisioningState = ProvisioningStatus.IN_PROGRESS;
                return true;
            }
        }

        /// <summary>
        /// Releases the slot and decides what follows. Success sets COMPLETE and rewinds both
        /// policies. A synchronous failure sets FAILED and leaves the retry decision to Provision.
        /// An asynchronous failure takes a delay from the policy that IsNetworkAlive selects and
        /// arms the timer, leaving the state at IN_PROGRESS while it waits.
        /// </summary>
        protected void ProvisioningComplete(Boolean success, Boolean sync)
        {
            m_Log.DebugFormat("ProvisioningComplete(success={0}, sync={1})", success, sync);

            ProvisioningActive = false;

            if (success)
            {
                ProvisioningState = ProvisioningStatus.COMPLETE;
                NoNetworkRetry.ResetDelay();
                ProvisioningFailedRetry.ResetDelay();
                return;
            }

            if (sync)
            {
                ProvisioningState = ProvisioningStatus.FAILED;
                return;
            }

            int delay;
            bool noNetwork = !IsNetworkAlive();
            if (noNetwork)
            {
                delay = NoNetworkRetry.GetDelay();
            }
            else
            {
                delay = ProvisioningFailedRetry.GetDelay();
            }

            // A negative delay ends retrying: the state becomes FAILED and both policies are
            // rewound for any later series of failures.
            if (delay < 0)
            {
                ProvisioningState = ProvisioningStatus.FAILED;
                m_Log.ErrorFormat("Provisioning failed{0}, no more retry attempts, provisioning terminated",
                    noNetwork ? " (no network)" : "");
                NoNetworkRetry.ResetDelay();
                ProvisioningFailedRetry.ResetDelay();
            }
            else
            {
                m_Log.DebugFormat("Provisioning failed{0}, wait {1} ms before retry", noNetwork ? " (no network)" : "", delay);
                // Each handler detaches itself when it starts a run, so the handler attached here
                // belongs to this retry.
                ProvisioningTimer.AutoReset = false;
                if (noNetwork)
                {
                    ProvisioningTimer.Elapsed += ProvisioningTimer_Elapsed_NoNetwork;
                }
                else
                {
                    ProvisioningTimer.Elapsed += ProvisioningTimer_Elapsed_ProvisioningFailure;
                }
                ProvisioningTimer.Interval = delay;
                ProvisioningTimer.Start();
            }
        }

        /// <summary>
        /// Blocking on-demand provisioning that returns whether provisioning is complete
        /// afterwards. maxWait is in milliseconds, rounded up to whole seconds, and 0 means waiting
        /// without limit.
        /// </summary>
        public Boolean Provision(UInt32 maxWait = ON_DEMAND_WAIT_DEFAULT)
        {
            // Example: a maxWait of 2500 becomes 2500 / 1000 = 2, plus one is 3, times 1000 gives
            // 3000.
            if (maxWait > 0 && maxWait % ON_DEMAND_WAIT_GRANULE != 0)
            {
                maxWait /= ON_DEMAND_WAIT_GRANULE;
                maxWait++;
                maxWait *= ON_DEMAND_WAIT_GRANULE;
            }

            if (maxWait == 0)
            {
                maxWait = UInt32.MaxValue;
            }

            // A caller arriving while another Provision call is pending starts no run. It polls
            // once a second until the first call clears the flag or maxWait passes.
            if (ProvisioningOnDemandPending)
            {
                UInt32 totalDelay = 0;
                do
                {
                    Thread.Sleep(ON_DEMAND_WAIT_GRANULE);
                    if (!ProvisioningOnDemandPending)
                    {
                        break;
                    }
                    totalDelay += ON_DEMAND_WAIT_GRANULE;
                }
                while (totalDelay < maxWait);
                return IsProvisioningComplete();
            }

            Boolean restartedAsync;
            double asyncDelay;
            Boolean runInSync = false;

            lock (this)
            {
                ProvisioningOnDemandPending = true;
                // Records whether a retry timer was armed, and its interval, before stopping it,
                // so the timer can be rearmed if this call does not finish provisioning.
                restartedAsync = ProvisioningTimer.Enabled;
                asyncDelay = ProvisioningTimer.Interval;

                ProvisioningTimer.Stop();
                // IN_PROGRESS with ProvisioningActive false means a failed run is waiting on the
                // retry timer, so a fresh synchronous run is started. IN_PROGRESS with
                // ProvisioningActive true means this call waits for the running attempt instead.
                if (IsProvisioningRunning())
                {
                    if (ProvisioningActive)
                    {
                        m_Log.DebugFormat("Provision from {0}/active", ProvisioningState);
                    }
                    else
                    {
                        m_Log.DebugFormat("Provision from {0}/inactive", ProvisioningState);
                        runInSync = true;
                    }
                }
                else
                {
                    m_Log.DebugFormat("Provision from {0}", ProvisioningState);
                    runInSync = true;
                }
            }

            if (runInSync)
            {
                // Blocks on the run's task. sync true lets ProvisioningStart accept the run
                // despite the pending flag, and makes a failure set FAILED instead of arming the
                // timer.
                StartProvisioningAsync(true).Wait();
            }
            else
            {
                // Polls once a second until the active run releases the slot or maxWait passes.
                UInt32 totalDelay = 0;
                do
                {
                    Thread.Sleep(ON_DEMAND_WAIT_GRANULE);
                    if (!ProvisioningActive)
                    {
                        break;
                    }
                    totalDelay += ON_DEMAND_WAIT_GRANULE;
                }
                while (totalDelay < maxWait);
            }

            lock (this)
            {
                // If the stopped timer had been armed and provisioning is still incomplete, the
                // timer is rearmed with the next failure delay, and a value of 0 or less becomes
                // 20 ms. The handler attached when the timer was first armed is still in place and
                // receives the firing.
                if (restartedAsync && !IsProvisioningComplete())
                {
                    asyncDelay = ProvisioningFailedRetry.GetDelay();
                    if (asyncDelay <= 0)
                    {
                        asyncDelay = 20;
                    }
                    m_Log.DebugFormat("Restarting async provisioning timer ({0})", asyncDelay);
                    ProvisioningTimer.AutoReset = false;
                    ProvisioningTimer.Interval = asyncDelay;
                    ProvisioningTimer.Start();
                }
                else if (restartedAsync)
                {
                    // The stopped retry is not needed any more, so its handler goes with it.
                    ProvisioningTimer.Elapsed -= ProvisioningTimer_Elapsed_NoNetwork;
                    ProvisioningTimer.Elapsed -= ProvisioningTimer_Elapsed_ProvisioningFailure;
                }

                // Cleared under the lock just before returning, which lets waiting Provision
                // callers and asynchronous starts go ahead.
                ProvisioningOnDemandPending = false;
                return IsProvisioningComplete();
            }
        }

        /// <summary>
        /// Runs on a timer thread under lock(this). While no network is found it steps
        /// NoNetworkRetry and rearms the timer. Once a network appears, or the policy returns a
        /// negative value, it detaches itself and starts a new asynchronous run.
        /// </summary>
        private void ProvisioningTimer_Elapsed_NoNetwork(object sender, ElapsedEventArgs e)
        {
            lock (this)
            {
                if (!IsNetworkAlive())
                {
                    int delay = NoNetworkRetry.GetDelay();
                    if (delay < 0)
                    {
                        ProvisioningTimer.Elapsed -= ProvisioningTimer_Elapsed_NoNetwork;
                        m_Log.Debug("NoNetwork retry policy exhausted, retry provisioning");
                        StartProvisioningAsync();
                    }
                    else
                    {
                        m_Log.DebugFormat("No network, wait {0} ms before retry", delay);
                        ProvisioningTimer.AutoReset = false;
                        ProvisioningTimer.Interval = delay;
                        ProvisioningTimer.Start();
                    }
                }
                else
                {
                    ProvisioningTimer.Elapsed -= ProvisioningTimer_Elapsed_NoNetwork;
                    m_Log.Debug("Network available, retry provisioning");
                    StartProvisioningAsync();
                }
            }
        }

        /// <summary>
        /// Detaches before starting a run, so each arming of the timer leads to one run through
        /// this handler.
        /// </summary>
        private void ProvisioningTimer_Elapsed_ProvisioningFailure(object sender, ElapsedEventArgs e)
        {
            ProvisioningTimer.Elapsed -= ProvisioningTimer_Elapsed_ProvisioningFailure;
            StartProvisioningAsync();
        }

        /// <summary>
        /// Counts a network as usable only when some interface that is up, and is neither a tunnel
        /// nor a loopback, has both received and sent bytes.
        /// </summary>
        private static bool IsNetworkAlive()
        {
            // the machine isn't connected to any network
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return false;
            }

            // the network is available and adapter stats are concrete
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(NI => (NI.OperationalStatus == OperationalStatus.Up)
                   && (NI.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                   && (NI.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                .Select(NI => NI.GetIPv4Statistics())
                .Any(data => (data.BytesReceived > 0 && data.BytesSent > 0));
        }

        private void Initialize()
        {
            try
            {
                Directory.CreateDirectory(Constants.ProgramDataDirectory);
            }
            catch (Exception e)
            {
                m_Log.Error("BAD EXCEPTION", e);
            }
        }

        /// <summary>
        /// Serializes with Json.NET and overwrites the file. The path is the directory string
        /// joined directly to fileName, so the directory constant has to end with a separator.
        /// Exceptions are logged and swallowed, so callers cannot tell that a write failed.
        /// </summary>
        protected void WriteProvisionBlob<T>(T blob, string fileName) where T : class
        {
            try
            {
                m_Log.Debug("Serialize the blob data before saving");
                var blobData = JsonConvert.SerializeObject(blob);
                System.IO.File.WriteAllText(Constants.ProgramDataDirectory + fileName, blobData);
                m_Log.Debug("Blob data has been stored successfully.");
            }
            catch (Exception ex)
            {
                m_Log.Error("EXCEPTION While writting the blob -:", ex);
            }
        }

        /// <summary>
        /// Returns null for a missing file or for any read or parse failure, so callers need only a
        /// null check; a file that holds JSON null also yields null.
        /// </summary>
        protected T LoadProvisionBlob<T>(string fileName) where T : class
        {
            try
            {
                if (!File.Exists(Constants.ProgramDataDirectory + fileName))
                {
                    m_Log.Debug("Provision blob missing: " + Constants.ProgramDataDirectory + fileName);
                    return null;
                }

                m_Log.Debug("Read the blob and DeSerialize data");
                T FoundBlob = JsonConvert.DeserializeObject<T>(System.IO.File.ReadAllText(Constants.ProgramDataDirectory + fileName));
                m_Log.Debug("We have the needed Blob");
                return FoundBlob;
            }
            catch (Exception ex)
            {
                m_Log.Error("EXCEPTION While loading the blob -:", ex);
                return null;
            }
        }

        protected async Task<T> PostDataToBackEnd<T>(T sigma, string restEndPoint) where T : class
        {
            return await PostOrGetData<T>(sigma, restEndPoint);
        }
        /// <summary>
        /// Sends a GET with no body and deserializes the reply into T.
        /// </summary>
        protected async Task<T> GetDataFromBackEnd<T>(string restEndPoint) where T : class
        {
            return await PostOrGetData<T>(null, restEndPoint, HttpMethods.Get);
        }

        private enum HttpMethods { Get, Post };
        /// <summary>
        /// Builds a new HttpClient for each call, with a JSON Accept header, the current culture as
        /// Accept-Language and a TOKEN Authorization header, then deserializes a successful
        /// response into T. Returns null on a non-success status or on any exception, and disposes
        /// the client in the finally block.
        /// </summary>
        private async Task<T> PostOrGetData<T>(T sigma, string restEndPoint, HttpMethods httpMethod = HttpMethods.Post) where T : class
        {
            HttpClient hClient = new HttpClient();
            try
            {
                T backEndResponse = null;
                hClient.DefaultRequestHeaders.Accept.Clear();
                hClient.DefaultRequestHeaders.AcceptLanguage.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue(System.Globalization.CultureInfo.CurrentCulture.Name));
                hClient.DefaultRequestHeaders.Add("Authorization", "TOKEN " + Base64ApiKey);
                hClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                m_Log.Debug("Communicating with server :-" + restEndPoint);
                m_Log.Debug("Serialize the sigma data before posting");

                HttpResponseMessage response = null;
                if (httpMethod == HttpMethods.Post)
                {
                    var jsonPost = JsonConvert.SerializeObject(sigma);
                    m_Log.DebugFormat("Posting Serialized sigma data", jsonPost);
                    response = await hClient.PostAsync(new Uri(restEndPoint), new StringContent(jsonPost, System.Text.Encoding.UTF8, "application/json"));
                }
                else if (httpMethod == HttpMethods.Get)
                {
                    response = await hClient.GetAsync(restEndPoint);
                }

                if (response != null && response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    m_Log.DebugFormat("We got the Backend Response", responseContent);
                    backEndResponse = JsonConvert.DeserializeObject<T>(responseContent);
                }
                else
                {
                    m_Log.Warn("Http call ISA Backend did not succeed.");
                }
                return backEndResponse;
            }
            catch (Exception ex)
            {
                m_Log.Error("EXCEPTION While Transacting with backend server -:", ex);
                return null;
            }
            finally
            {
                hClient.Dispose();
            }
        }

        /// <summary>
        /// Encodes the key text as ASCII bytes and then as Base64 for the Authorization header.
        /// </summary>
        private string Base64ApiKey
        {
            get
            {
                string API_KEY = "YOUR_API_KEY";
                var ApiKeyBytes = System.Text.Encoding.ASCII.GetBytes(API_KEY);
                return System.Convert.ToBase64String(ApiKeyBytes);
            }
        }
    }
}
