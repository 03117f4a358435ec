// Stand-in for the provisioning library: the base of the sealed-data provisioners. It runs one
// provisioning at a time, keeps the blobs under the folder it is given and talks JSON to the
// backend at PROVISIONING_BACKEND_URL (default http://127.0.0.1:8778).
using System;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;

namespace Provisioner
{
    public delegate void ProvisioningCompleteHandler(bool isSuccess);

    public abstract class Provisioner
    {
        /// <summary>
        /// The stand-ins provide both the enclave and the management engine.
        /// </summary>
        public static bool m_IsSgxEnabled = true;
        public static bool m_IsMeAvailable = true;

        public static string BackendServer
        {
            get { return Environment.GetEnvironmentVariable("PROVISIONING_BACKEND_URL") ?? "http://127.0.0.1:8778"; }
        }

        protected enum ProvisioningStartStatus { SUCCESS, FAILED }

        protected class SigmaInfo
        {
            public string sessionid { get; set; }
            public int sessionstate { get; set; }
            public string data { get; set; }
        }

        protected ILog m_Log = LogManager.GetLogger(typeof(Provisioner));
        protected bool m_ProvisionerDisabled;
        protected readonly string m_RestEndPoint;
        private readonly string m_Folder;
        private readonly ManualResetEventSlim m_Idle = new ManualResetEventSlim(true);
        private int m_Running;
        private bool m_Complete;

        protected Provisioner(string endpoint, string folder)
        {
            m_RestEndPoint = endpoint;
            m_Folder = folder;
            Directory.CreateDirectory(folder);
        }

        protected abstract Task StartProvisioningTask(bool sync = false);

        public bool IsProvisioningRunning()
        {
            return m_Running != 0;
        }

        public bool IsProvisioningComplete()
        {
            return m_Complete;
        }

        /// <summary>
        /// Runs a provisioning now, or waits for the one running, up to maxWait ms (0: no limit).
        /// </summary>
        public bool Provision(uint maxWait = 10000)
        {
            int wait = maxWait == 0 ? Timeout.Infinite : (int)maxWait;
            if (!StartProvisioningTask(true).Wait(wait) || !m_Idle.Wait(wait))
            {
                return false;
            }
            return IsProvisioningComplete();
        }

        public Task RestartProvisioningAsync()
        {
            return StartProvisioningTask();
        }

        protected ProvisioningStartStatus ProvisioningStart(bool sync)
        {
            if (Interlocked.CompareExchange(ref m_Running, 1, 0) != 0)
            {
                m_Log.Debug("Provisioning already running");
                return ProvisioningStartStatus.FAILED;
            }
            m_Idle.Reset();
            return ProvisioningStartStatus.SUCCESS;
        }

        /// <summary>
        /// Ends the run that startStatus started; a run that did not start leaves the state alone.
        /// </summary>
        protected void ProvisioningComplete(ProvisioningStartStatus startStatus, bool success, bool sync)
        {
            if (startStatus != ProvisioningStartStatus.SUCCESS)
            {
                return;
            }
            m_Complete = success;
            m_Running = 0;
            m_Idle.Set();
            m_Log.InfoFormat("Provisioning complete: success = {0}", success);
        }

        protected bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// Answers null for a missing or unreadable blob, so that provisioning starts again.
        /// </summary>
        protected T LoadProvisionBlob<T>(string fileName) where T : class
        {
            string path = Path.Combine(m_Folder, fileName);
            try
            {
                return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : null;
            }
            catch (JsonException e)
            {
                m_Log.Warn("Unreadable blob " + path, e);
                return null;
            }
        }

        protected void WriteProvisionBlob<T>(T blob, string fileName) where T : class
        {
            File.WriteAllText(Path.Combine(m_Folder, fileName), JsonConvert.SerializeObject(blob));
        }

        protected Task<T> GetDataFromBackEnd<T>(string url) where T : class
        {
            return Send<T>(new HttpRequestMessage(HttpMethod.Get, url));
        }

        protected Task<T> PostDataToBackEnd<T>(T data, string url) where T : class
        {
            return Send<T>(new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json")
            });
        }

        /// <summary>
        /// Answers null for a failed request or a status other than success.
        /// </summary>
        private async Task<T> Send<T>(HttpRequestMessage request) where T : class
        {
            try
            {
                using (var client = new HttpClient())
                using (var response = await client.SendAsync(request))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        m_Log.WarnFormat("Backend answered {0} to {1}", response.StatusCode, request.RequestUri);
                        return null;
                    }
                    return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (HttpRequestException e)
            {
                m_Log.Warn("Backend not reachable: " + request.RequestUri, e);
                return null;
            }
        }
    }
}
