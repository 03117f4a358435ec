/*
 * Runs one UAF operation from a request body. The message is parsed, its policy is checked against
 * the origin (except for Cancel), and its version is negotiated into an index. The request at that
 * index goes to the client method for the operation. The answer always carries the error code;
 * only a successful Reg or Auth adds the client's response under uafMessage.uafProtocolMessage.
 */
using FidoManager.Client;
using FidoManager.Uaf.Client;
using Intel.Ita;
using log4net;
using Newtonsoft.Json;

namespace FidoManager.CS
{
    /// <summary>
    /// security/processuafoperation: checks the policy of a Reg, Auth or Dereg message, then hands
    /// the request of the negotiated version to the client; Cancel goes to the client directly.
    /// </summary>
    class ProcessUafOperationTransaction : HttpTransaction
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(ProcessUafOperationTransaction));

        public override string ProcessRequest(string body, string origin)
        {
            IClient client = ClientOrchestrator.GetUafClient();
            ErrorCode errorCode = ErrorCode.PROTOCOL_ERROR;
            object response = null;
            int index = 0;
            try
            {
                UAFMessage message = JsonConvert.DeserializeObject<UAFMessage>(body);
                Operation operation = message.GetOperation();
                if (operation != Operation.Cancel)
                {
                    errorCode = client.CheckPolicy(message, origin);
                }
                // Cancel goes to version negotiation with no policy check. Other operations get
                // there only if the policy check gave NO_ERROR; otherwise that code is the answer.
                if (operation == Operation.Cancel || errorCode == ErrorCode.NO_ERROR)
                {
                    errorCode = message.VersionNegotiatedMessage(out index);
                }
                if (errorCode == ErrorCode.NO_ERROR)
                {
                    switch (operation)
                    {
                        case Operation.Reg:
                            errorCode = client.Register(Request<RegistrationRequest>(message, index), origin, out RegistrationResponse registration);
                            response = registration;
                            break;
                        case Operation.Auth:
                            errorCode = client.Authenticate(Request<AuthenticationRequest>(message, index), origin, out AuthenticationResponse authentication);
                            response = authentication;
                            break;
                        case Operation.Dereg:
                            errorCode = client.Deregister(Request<DeregistrationRequest>(message, index), origin);
                            break;
                        // Every operation that is not Reg, Auth or Dereg lands here and is handled
                        // as a Cancel.
                        default:
                            errorCode = client.Cancel(Request<CancelRequest>(message, index), origin);
                            break;
                    }
                }
            }
            catch (JsonException e)
            {
                m_Log.Debug("Malformed UAF message", e);
                errorCode = ErrorCode.PROTOCOL_ERROR;
            }

            m_Log.DebugFormat("ProcessUafOperation: {0}", errorCode);
            // Dereg and Cancel never set response, so they answer only the error code even on
            // success.
            if (errorCode != ErrorCode.NO_ERROR || response == null)
            {
                return JsonConvert.SerializeObject(new { errorCode });
            }
            // The response is put in a one-element array and serialized to a string with null
            // fields left out, so the outer JSON carries it as a string value, not as a nested
            // object.
            string uafProtocolMessage = JsonConvert.SerializeObject(new[] { response }, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            return JsonConvert.SerializeObject(new { errorCode, uafMessage = new { uafProtocolMessage } });
        }

        /// <summary>
        /// Parses the whole uafProtocolMessage as an array of T and returns the element at the
        /// negotiated index; a JsonException thrown here becomes PROTOCOL_ERROR in the caller.
        /// </summary>
        private static T Request<T>(UAFMessage message, int index)
        {
            return JsonConvert.DeserializeObject<T[]>(message.uafProtocolMessage)[index];
        }
    }
}
