/*
 * Parses the body as a UAF message and passes it to the UAF client's NotifyResult; the origin is
 * not passed on.
 */
using FidoManager.Client;
using FidoManager.Uaf.Client;
using Intel.Ita;
using log4net;
using Newtonsoft.Json;

namespace FidoManager.CS
{
    /// <summary>
    /// security/notifyuafresult: hands the server's response code for a UAF response to the client.
    /// </summary>
    class NotifyResultTransaction : HttpTransaction
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(NotifyResultTransaction));

        public override string ProcessRequest(string body, string origin)
        {
            try
            {
                ClientOrchestrator.GetUafClient().NotifyResult(JsonConvert.DeserializeObject<UAFMessage>(body));
            }
            catch (JsonException e)
            {
                m_Log.Debug("Malformed UAF message", e);
            }
            // The answer is NO_ERROR in every case, even when the body was malformed and the
            // client was never called.
            return JsonConvert.SerializeObject(new { errorCode = ErrorCode.NO_ERROR });
        }
    }
}
