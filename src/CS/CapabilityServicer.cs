/*
 * Registers the FIDO UAF client's endpoints (discover, check policy, process operation and notify
 * result) with an ItaService under one authentication path, and tracks whether that registration
 * has succeeded. Start and the service's CONNECTED notifications both lead to
 * RegisterClientEndpoints while m_ConnectionState is NOT_CONNECTED. Stop detaches from the
 * notifications and unregisters everything. m_ConnectionState is the only state shared between
 * these paths: only a fully successful registration sets it to CONNECTED, and unregistration sets
 * it back to NOT_CONNECTED.
 */
using System;
using log4net;
using log4net.Config;
using Intel.Ita;

namespace FidoManager.CS
{
    class CapabilityServicer
    {
        static readonly ILog m_Log = log4net.LogManager.GetLogger(typeof(CapabilityServicer));
        public const string DISCOVER_EP = "security/discover";
        public const string CHECKPOLICY_EP = "security/checkpolicy";
        public const string PROCESSUAFOPERATION_EP = "security/processuafoperation";
        public const string PROCESSUAFNOTIFYRESULT_EP = "security/notifyuafresult";
        private const string AUTHENTICATION_PATH 	= "auth/security";

        private ItaService m_Ita;
        private ConnectionState m_ConnectionState;


        // constructor
        public CapabilityServicer( )
        {
            m_Ita = new ItaService( );
            // Subscribing here means a CONNECTED notification can register the endpoints even if
            // Start has not yet succeeded.
            m_Ita.OnConnectionStateChange += new ItaService.ConnectionStateChangeHandler( Ita_OnConnectionStateChange );
        }

        /// <summary>
        /// A CONNECTED event registers the endpoints while they are not registered, so a failed
        /// registration is tried again on the next one; a NOT_CONNECTED event leaves
        /// m_ConnectionState unchanged.
        /// </summary>
        private void Ita_OnConnectionStateChange( ConnectionState state )
        {
            m_Log.DebugFormat( "OnConnectionStateChange: ConnectionState = {0}", state );

            if( state == ConnectionState.NOT_CONNECTED )
            {
                return;
            }

            if( state == ConnectionState.CONNECTED )
            {
                if( m_ConnectionState == ConnectionState.NOT_CONNECTED )
                {
                    // RegisterClientEndpoints sets CONNECTED only once all endpoints are registered.
                    RegisterClientEndpoints();
                }
            }
            else
            {
                m_Log.DebugFormat( "OnConnectionStateChange: Unhandled State: ConnectionState = {0}", state );
            }
        }

        /// <summary>
        /// Calling start before we have completed initialization of ITA would cause not intitialized. and a crash.
        /// calling register requires SPE service installed and ITA launched.
        /// </summary>
        public void Start( )
        {
            m_Log.DebugFormat( "Start: m_ConnectionState = {0}", m_ConnectionState );

            // only register if we are currently disconnected
            if( m_ConnectionState == ConnectionState.NOT_CONNECTED )
            {
                // When registration fails, m_ConnectionState stays NOT_CONNECTED, so a later Start
                // or CONNECTED event runs the whole sequence again.
                RegisterClientEndpoints();
            }
        }

        public void Stop( )
        {
            // Detaching first keeps a CONNECTED notification during teardown from registering the
            // endpoints again once UnregisterClientEndpoints has reset the state to NOT_CONNECTED.
            m_Ita.OnConnectionStateChange -= Ita_OnConnectionStateChange;
            UnregisterClientEndpoints();
            m_Ita = null;
        }

        private void RegisterClientEndpoints( )
        {
            m_Log.Debug( "Start FIDO UAF Client Endpoint Registration" );
            try
            {
                // register endpoints
                m_Ita.RegisterAuthEndpoint( AUTHENTICATION_PATH, new AuthTransactionFactory<AuthenticationTransaction>( ) );

                m_Ita.RegisterEndpoint( DISCOVER_EP,              AUTHENTICATION_PATH, new HttpTransactionFactory<DiscoverTransaction>( ), null );
                m_Ita.RegisterEndpoint( CHECKPOLICY_EP,           AUTHENTICATION_PATH, new HttpTransactionFactory<CheckPolicyTransaction>( ), null );
                m_Ita.RegisterEndpoint( PROCESSUAFOPERATION_EP,   AUTHENTICATION_PATH, new HttpTransactionFactory<ProcessUafOperationTransaction>( ), null );
                m_Ita.RegisterEndpoint( PROCESSUAFNOTIFYRESULT_EP, AUTHENTICATION_PATH, new HttpTransactionFactory<NotifyResultTransaction>( ), null ); 

                // Reached only if all five registrations returned; if one throws, the ones before
                // it stay registered and the state is left as it was.
                m_ConnectionState = ConnectionState.CONNECTED;
                m_Log.Debug( "FIDO UAF Client Endpoint Registration Completed" );
            }
            catch( EndpointAlreadyRegistered ex )
            {
                m_Log.Error( "Client Endpoint already Registered", ex );
            }
            catch( Exception ex )
            {
                m_Log.Error( "Exception Registering Client Endpoints ", ex );
            }
        }

        private void UnregisterClientEndpoints()
        {
            m_Log.Debug("Stop: Unregister FIDO UAF Client Endpoints");

            // There is no exception handling here, so a failing unregistration leaves Stop early,
            // with the later endpoints still registered and m_Ita not cleared.
            m_Ita.UnregisterAuthEndpoint(AUTHENTICATION_PATH);
            m_Ita.UnregisterEndpoint(DISCOVER_EP);
            m_Ita.UnregisterEndpoint(CHECKPOLICY_EP);
            m_Ita.UnregisterEndpoint(PROCESSUAFOPERATION_EP);
            m_Ita.UnregisterEndpoint(PROCESSUAFNOTIFYRESULT_EP);
           
            m_ConnectionState = ConnectionState.NOT_CONNECTED;
        }
    }
}
