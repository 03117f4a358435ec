/*
 * Asks the UAF client for its discovery data, logs the error code, and answers the code and the
 * data together as one JSON object; the request body and origin are not used.
 */
using FidoManager.Client;
using Intel.Ita;
using log4net;
using Newtonsoft.Json;

namespace FidoManager.CS
{
    /// <summary>
    /// security/discover: answers the client's discovery data.
    /// </summary>
    class DiscoverTransaction : HttpTransaction
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(DiscoverTransaction));

        public override string ProcessRequest(string body, string origin)
        {
            Uaf.Client.ErrorCode errorCode = ClientOrchestrator.GetUafClient().Discover(out Uaf.Client.DiscoveryData discoveryData);
            m_Log.DebugFormat("Discover: {0}", errorCode);
            return JsonConvert.SerializeObject(new { errorCode, discoveryData });
        }
    }
}
