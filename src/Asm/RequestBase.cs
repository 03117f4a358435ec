/*
 * Gives each request object an error-status response, which Execute overwrites with the
 * communicator's result and returns as it is on any early exit.
 */
using log4net;
using Newtonsoft.Json;

namespace FidoManager.Asm
{
    class RequestBase
    {

        protected Uaf.Asm.AsmResponseData asmResp { get; set; }

        public RequestBase()
        {
            asmResp = new Uaf.Asm.AsmResponseData
            {
                statusCode = Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR,
                responseData = null,
                exts = null
            };
        }
    }
}
