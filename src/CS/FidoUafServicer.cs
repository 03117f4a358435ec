/*
 * Registers four FIDO UAF HTTP endpoints behind one authentication endpoint with the m_Ita host,
 * and removes them again. RegisterEndpoints and UnregisterEndpoints both hold the base class's
 * m_ConnectionLock while reading or changing the shared m_ConnectionState. Once registration
 * succeeds, later RegisterEndpoints calls do nothing until UnregisterEndpoints sets the state back
 * to UNREGISTERED.
 */
using CommonLib.CS;
using Intel.Ita;
using log4net;
using System;

namespace FidoManager.CS
{
    /// <summary>
    /// FIDO servicer.
    /// </summary>
    class FidoUafServicer : CapabilityServicerBase
    {
        #region Constants

        /// <summary>
        /// FIDO UAF endpoint paths
        /// </summary>
        public static readonly string DISCOVER_EP = "security/discover";
        public static readonly string CHECKPOLICY_EP = "security/checkpolicy";
        public static readonly string PROCESSUAFOPERATION_EP = "security/processuafoperation";
        public static readonly string PROCESSUAFNOTIFYRESULT_EP = "security/notifyuafresult";

        /// <summary>
        /// Authentication path guarding the FIDO UAF endpoints
        /// </summary>
        private static readonly string AUTHENTICATION_PATH = "auth/security";

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public FidoUafServicer() : base()
        {
            m_Log = LogManager.GetLogger(typeof(FidoUafServicer));
        }

        #region Overrides

        /// <summary>
        /// A successful registration and the already-registered case return the same status,
        /// ENDPOINTS_ALREADY_REGISTERED, from the end of the method.
        /// </summary>
        protected override RegisterStatus RegisterEndpoints()
        {
            lock (m_ConnectionLock)
            {
                // The state is checked inside the lock, so two concurrent callers cannot both run
                // the registration calls.
                if (m_ConnectionState == ConnectionState.REGISTERED)
                {
                    m_Log.Debug("FIDO UAF Client Endpoints Already registered");
                    return RegisterStatus.ENDPOINTS_ALREADY_REGISTERED;
                }
                m_Log.Debug("Start FIDO UAF Client Endpoint Registration");
                try
                {
                    // The authentication endpoint is registered before the four HTTP endpoints,
                    // and each of them passes AUTHENTICATION_PATH as its authentication path.
                    m_Ita.RegisterAuthEndpoint(AUTHENTICATION_PATH, new AuthTransactionFactory<AuthenticationTransaction>());
                    m_Ita.RegisterEndpoint(DISCOVER_EP, AUTHENTICATION_PATH, new HttpTransactionFactory<DiscoverTransaction>(), null);
                    m_Ita.RegisterEndpoint(CHECKPOLICY_EP, AUTHENTICATION_PATH, new HttpTransactionFactory<CheckPolicyTransaction>(), null);
                    m_Ita.RegisterEndpoint(PROCESSUAFOPERATION_EP, AUTHENTICATION_PATH, new HttpTransactionFactory<ProcessUafOperationTransaction>(), null);
                    m_Ita.RegisterEndpoint(PROCESSUAFNOTIFYRESULT_EP, AUTHENTICATION_PATH, new HttpTransactionFactory<NotifyResultTransaction>(), null);                
                    // The state is set only after all five registrations return without throwing.
                    // If any one throws, the state keeps its earlier value.
                    m_ConnectionState = ConnectionState.REGISTERED;
                    m_Log.Info("FIDO UAF Client Endpoint Registration Completed");
                }
                catch (EndpointRegistrationFailedException f)
                {
                    m_Log.Error("Endpoint Registration Failed", f);
                    return RegisterStatus.REGISTRATION_FAILED;
                }
                catch (EndpointAlreadyRegistered g)
                {
                    // This case is only logged. Control then reaches the final return, but
                    // m_ConnectionState stays as it was, so a later call tries every registration
                    // again.
                    m_Log.Error("Client Endpoint already Registered", g);
                }

                catch (EndpointRegistrationUnavailableException e)
                {
                    m_Log.Fatal("Endpoint Registration Failure, No endpoints can be created", e);
                    return RegisterStatus.REGISTRATION_UNAVAILABLE;
                }
                catch (Exception e)
                {
                    // Any other exception gets the same status as the unavailable case.
                    m_Log.Error("Failure Registering Client Endpoints ", e);
                    return RegisterStatus.REGISTRATION_UNAVAILABLE;
                }
            }
            return RegisterStatus.ENDPOINTS_ALREADY_REGISTERED;
        }

        protected override void UnregisterEndpoints()
        {
            m_Log.Debug("Unregister FIDO UAF Client Endpoints");
            lock (m_ConnectionLock)
            {
                // No state check is made before these calls. If one of them throws, the later
                // calls and the reset below do not run, and the state stays as it was.
                m_Ita.UnregisterAuthEndpoint(AUTHENTICATION_PATH);
                m_Ita.UnregisterEndpoint(DISCOVER_EP);
                m_Ita.UnregisterEndpoint(CHECKPOLICY_EP);
                m_Ita.UnregisterEndpoint(PROCESSUAFOPERATION_EP);
                m_Ita.UnregisterEndpoint(PROCESSUAFNOTIFYRESULT_EP);
                m_ConnectionState = ConnectionState.UNREGISTERED;
            }
        }

        #endregion
    }
}
