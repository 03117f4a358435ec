using System;
using System.Collections.Generic;
using log4net;
using Newtonsoft.Json;


namespace FidoManager.Asm
{
    /// <summary>
    /// Routes ASM JSON requests to the handler whose RequestType name equals the request's
    /// requestType string.
    /// </summary>
    internal class AsmRequestHandler
    {
        private List<IRequest> m_RequestList = new List<IRequest>();

        private static readonly ILog m_Log = LogManager.GetLogger(typeof(AsmRequestHandler));

        /// <summary>
        /// Each handler is created once; a request runs on a fresh instance of its type, so its
        /// asmResp starts as an error.
        /// </summary>
        public AsmRequestHandler()
        {
            m_RequestList.Add(new GetInfoRequest());
            m_RequestList.Add(new RegisterRequest());
            m_RequestList.Add(new AuthenticateRequest());
            m_RequestList.Add(new DeregisterRequest());
            m_RequestList.Add(new GetRegistrationsRequest());
            m_RequestList.Add(new OpenSettingsRequest());
        }

        /// <summary>
        /// Only version 1.0 requests are dispatched. An unknown type, another version, unparsable
        /// JSON or a handler exception leaves asmResponse as the error response.
        /// </summary>
        public void ProcessRequest(string asmRequest, out string asmResponse)
        {
            Uaf.Asm.AsmResponseData response = new Uaf.Asm.AsmResponseData();
            response.statusCode = Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR;
            response.responseData = null;
            response.exts = null;
            asmResponse = JsonConvert.SerializeObject(response);

            try
            {
                var requestData = JsonConvert.DeserializeObject<Uaf.Asm.AsmRequestData>(asmRequest);
                if (requestData?.asmVersion.major == 1 && requestData.asmVersion.minor == 0)
                {
                    // Exact, case-sensitive match against the enum member name.
                    var request = m_RequestList.Find(x => x.RequestType.ToString() == requestData.requestType);
                    if (request != null)
                    {
                        asmResponse = ((IRequest)Activator.CreateInstance(request.GetType())).Execute(requestData.authenticatorIndex, requestData.args);
                    }
                    else
                    {
                        m_Log.ErrorFormat(@"Request not found: Type: {0}", requestData.requestType);
                    }
                }
                else
                {
                    m_Log.ErrorFormat(@"Invalid Request: {0}", asmRequest);
                }
            }
            catch (Exception ex)
            {
                m_Log.Error(@"Failure processing Request", ex);
            }
        }
    }
}
