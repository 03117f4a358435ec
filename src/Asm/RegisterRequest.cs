using System;
using log4net;
using Newtonsoft.Json;

namespace FidoManager.Asm
{
    // The purpose of this request is to perform a new UAF registration.
    // - The input parameters contain the AppID and username of the caller. The AppID isn't used by the ASM, but 
    //   is instead forwarded to the UAF server. There it is used by the facet plugin to determine the origin of 
    //   the ASM request and validate the URL against the list of trusted facet ids.  The username is used to 
    //   store and identify the resulting key handles.
    // - In addition to the username and AppID, the input data also contains the FinalChallenge data sent by the UAF server.
    // - The output is the UAF response message. It contains key handles, Tags and so on.

    class RegisterRequest : RequestBase, IRequest
    {
        static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(RegisterRequest));
        public Uaf.Asm.RequestTypes RequestType
        {
            get { return Uaf.Asm.RequestTypes.Register; }
        }

        /// <summary>
        /// The caller's username identifies the key handles the authenticator creates. The reply is
        /// asmResp as JSON.
        /// </summary>
        public string Execute(UInt16 authenticatorIndex, string json)
        {
            try
            {
                var regIn = JsonConvert.DeserializeObject<Uaf.Asm.RegisterIn>(json);
                // appID, username and finalChallenge are all required. Without them the current
                // asmResp is returned unchanged.
                if (String.IsNullOrWhiteSpace(regIn.appID) || String.IsNullOrWhiteSpace(regIn.username) ||
                    String.IsNullOrWhiteSpace(regIn.finalChallenge))
                {
                    m_Log.Error("Invalid RegisterIn Data");
                    return (JsonConvert.SerializeObject(asmResp));
                }

                IAsmCommunicator asmCommunicator = AsmOrchestrator.GetAsmCommunicator();
                // With no communicator the status is left unchanged.
                if (asmCommunicator != null)
                {
                    asmResp.statusCode = asmCommunicator.Register(authenticatorIndex,
                        regIn, out Uaf.Asm.RegisterOut regOut, null, null);
                    // regOut is stored whatever status came back.
                    asmResp.responseData = regOut;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged, and asmResp is serialised as it stands.
                m_Log.Error("Excetion in Register Request Processing", ex);
            }

            return (JsonConvert.SerializeObject(asmResp));
        }
    }
}
