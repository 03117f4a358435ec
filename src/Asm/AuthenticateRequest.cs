/*
 * Handles the ASM Authenticate request. It parses the JSON args into an AuthenticateIn and checks
 * that appID, finalChallenge and each transaction's contentType and content are non-blank. It then
 * passes the input to the current ASM communicator and returns the serialized response. A failed
 * check, a missing communicator or an exception returns the base class's error response unchanged.
 */
using System;
using log4net;
using Newtonsoft.Json;

namespace FidoManager.Asm
{
    class AuthenticateRequest : RequestBase, IRequest
    {
        static readonly ILog m_Log = log4net.LogManager.GetLogger(typeof(AuthenticateRequest));
        public Uaf.Asm.RequestTypes RequestType
        {
            get { return Uaf.Asm.RequestTypes.Authenticate; }
        }

        public string Execute(UInt16 authenticatorIndex, string json)
        {
            try
            {
                var authIn = JsonConvert.DeserializeObject<Uaf.Asm.AuthenticateIn>(json);
                // A blank appID or finalChallenge ends here with the error status. JSON that
                // parses to null makes this access throw, and the catch below handles it.
                if (String.IsNullOrWhiteSpace(authIn.appID) || String.IsNullOrWhiteSpace(authIn.finalChallenge))
                {
                    m_Log.Error("Invalid AuthenticateIn Data");
                    return (JsonConvert.SerializeObject(asmResp));
                }
                // A null transaction array is allowed, but one blank entry rejects the whole
                // request.
                if (authIn.transaction != null)
                {
                    foreach (Uaf.Transaction tx in authIn.transaction)
                    {
                        if (String.IsNullOrWhiteSpace(tx.contentType) || String.IsNullOrWhiteSpace(tx.content))
                        {
                            m_Log.Error("Invalid transaction data!");
                            return (JsonConvert.SerializeObject(asmResp));
                        }
                    }
                }

                IAsmCommunicator asmCommunicator = AsmOrchestrator.GetAsmCommunicator();
                if (asmCommunicator != null)
                {
                    // The communicator's status replaces the error status, and authOut is attached
                    // whatever that status is.
                    asmResp.statusCode = asmCommunicator.Authenticate(authenticatorIndex, authIn,
                        out Uaf.Asm.AuthenticateOut authOut, null, null);
                    asmResp.responseData = authOut;
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("Excetion in Register Request Processing", ex);
            }

            return (JsonConvert.SerializeObject(asmResp));
        }
    }
}
