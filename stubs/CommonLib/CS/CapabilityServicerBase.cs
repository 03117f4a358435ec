// Stand-in for the host service's servicer base: registers a feature's endpoints with the local agent.
using Intel.Ita;
using log4net;

namespace CommonLib.CS
{
    public enum RegisterStatus
    {
        ENDPOINTS_ALREADY_REGISTERED,
        REGISTRATION_FAILED,
        REGISTRATION_UNAVAILABLE
    }

    public abstract class CapabilityServicerBase
    {
        protected ItaService m_Ita = new ItaService();
        protected readonly object m_ConnectionLock = new object();
        protected ConnectionState m_ConnectionState = ConnectionState.NOT_CONNECTED;
        protected ILog m_Log = LogManager.GetLogger(typeof(CapabilityServicerBase));

        protected CapabilityServicerBase()
        {
            m_Ita.OnConnectionStateChange += state =>
            {
                if (state == ConnectionState.CONNECTED)
                {
                    RegisterEndpoints();
                }
            };
        }

        public void Start()
        {
            m_Log.DebugFormat("Start: registration status {0}", RegisterEndpoints());
        }

        public void Stop()
        {
            UnregisterEndpoints();
        }

        protected abstract RegisterStatus RegisterEndpoints();

        protected abstract void UnregisterEndpoints();
    }
}
