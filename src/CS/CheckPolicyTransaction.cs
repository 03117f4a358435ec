/*
 * Parses the body as a UAF message, asks the UAF client whether it could process that message for
 * the given origin, and answers a JSON object holding only that error code.
 */
using FidoManager.Client;
using FidoManager.Uaf.Client;
using Intel.Ita;
using log4net;
using Newtonsoft.Json;

namespace FidoManager.CS
{
    /// <summary>
    /// security/checkpolicy: answers whether the client could process the UAF message of the body.
    /// </summary>
    class CheckPolicyTransaction : HttpTransaction
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(CheckPolicyTransaction));

        public override string ProcessRequest(string body, string origin)
        {
            // This stays the answer when the body is not valid JSON for a UAF message.
            ErrorCode errorCode = ErrorCode.PROTOCOL_ERROR;
            try
            {
                errorCode = ClientOrchestrator.GetUafClient().CheckPolicy(JsonConvert.DeserializeObject<UAFMessage>(body), origin);
            }
            catch (JsonException e)
            {
                m_Log.Debug("Malformed UAF message", e);
            }
            return JsonConvert.SerializeObject(new { errorCode });
        }
    }
}
