/*
 * Handles the ASM GetRegistrations request. It ignores the JSON args, asks the current ASM
 * communicator for the registrations of the given authenticator index, and returns the serialized
 * status and data. If no communicator exists, it returns the base error response.
 */
using System;
using Newtonsoft.Json;

namespace FidoManager.Asm
{
    class GetRegistrationsRequest : RequestBase, IRequest
    {
        static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(GetRegistrationsRequest));
        public Uaf.Asm.RequestTypes RequestType
        {
            get { return Uaf.Asm.RequestTypes.GetRegistrations; }
        }

        public string Execute(UInt16 authenticatorIndex, string json)
        {
            IAsmCommunicator asmCommunicator = AsmOrchestrator.GetAsmCommunicator();
            if (asmCommunicator != null)
            {
                asmResp.statusCode = asmCommunicator.GetRegistrations(authenticatorIndex, out Uaf.Asm.GetRegistrationsOut getRegOut);
                asmResp.responseData = getRegOut;
            }

            return (JsonConvert.SerializeObject(asmResp));
        }
    }
}
