using System;
using Newtonsoft.Json;

namespace FidoManager.Asm
{
    // The purpose of this request is to open a vendor settings page if available.
    // - This request has no input parameters.

    class OpenSettingsRequest : RequestBase, IRequest
    {
        static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(OpenSettingsRequest));
        /// <summary>
        /// The dispatcher finds this handler by this value's name, so renaming the enum member
        /// changes the accepted requestType string.
        /// </summary>
        public Uaf.Asm.RequestTypes RequestType
        {
            get { return Uaf.Asm.RequestTypes.OpenSettings; }
        }

        public string Execute(UInt16 authenticatorIndex, string json)
        {
            IAsmCommunicator asmCommunicator = AsmOrchestrator.GetAsmCommunicator();
            // With no communicator the default error status is returned.
            if (asmCommunicator != null)
            {
                asmResp.statusCode = asmCommunicator.OpenSettings(authenticatorIndex);
            }

            return (JsonConvert.SerializeObject(asmResp));
        }
    }
}
