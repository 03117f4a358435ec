using Newtonsoft.Json;
using System;

namespace FidoManager.Asm
{
    // The purpose of this request is to delete an existing registration and all associated key handles.
    // - The input parameters contain the AppID and a KeyID. The AppID is the identifier for which the 
    //   operation is carried out and KeyID identifies the registration. Please note that KeyID is mandatory.
    // - The output is the status code indicating whether the request was executed successfully.

    class DeregisterRequest : RequestBase, IRequest
    {
        static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(DeregisterRequest));
        public Uaf.Asm.RequestTypes RequestType
        {
            get { return Uaf.Asm.RequestTypes.Deregister; }
        }

        /// <summary>
        /// Only statusCode is set; responseData stays null in the reply.
        /// </summary>
        public string Execute(UInt16 authenticatorIndex, string json)
        {
            try
            {
                var deregIn = JsonConvert.DeserializeObject<Uaf.Asm.DeregisterIn>(json);
                // Both appID and keyID are required; without either, the default error status is
                // returned.
                if (String.IsNullOrWhiteSpace(deregIn.appID) || String.IsNullOrWhiteSpace(deregIn.keyID))
                {
                    m_Log.Error("Invalid DeregisterIn Data");
                    return (JsonConvert.SerializeObject(asmResp));
                }

                IAsmCommunicator asmCommunicator = AsmOrchestrator.GetAsmCommunicator();
                // With no communicator the status is left unchanged.
                if (asmCommunicator != null)
                {
                    asmResp.statusCode = asmCommunicator.Deregister(authenticatorIndex, deregIn, false);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged, and asmResp is serialised as it stands.
                m_Log.Error("Exception in Deregister Request Processing", ex);
            }

            return (JsonConvert.SerializeObject(asmResp));
        }
    }
}
