using System;
using Newtonsoft.Json;

namespace FidoManager.Asm
{
    // The purpose of this request is to obtain information about the UAF stack.
    // - This request has no input parameters.
    // - The output contains information about the ASM, its version, and a list of the currently available 
    //   authenticators with their AAID, authentication algorithm, authentication attestation, supported 
    //   transaction content type, and authenticator metadata.

    class GetInfoRequest : RequestBase, IRequest
    {
        static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(GetInfoRequest));
        public Uaf.Asm.RequestTypes RequestType
        {
            get { return Uaf.Asm.RequestTypes.GetInfo; }
        }

        /// <summary>
        /// Both arguments are ignored; the call asks about every available authenticator.
        /// </summary>
        public string Execute(UInt16 authenticatorIndex, string json)
        {
            IAsmCommunicator asmCommunicator = AsmOrchestrator.GetAsmCommunicator();
            // With no communicator the default error status is returned.
            if (asmCommunicator != null)
            {
                asmResp.statusCode = asmCommunicator.GetInfo(out Uaf.Asm.GetInfoOut getInfoOut);
                // getInfoOut is stored whatever status came back.
                asmResp.responseData = getInfoOut;
            }

            return (JsonConvert.SerializeObject(asmResp));
        }
    }
}
