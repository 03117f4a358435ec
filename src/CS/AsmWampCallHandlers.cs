/*
 * Answers three WAMP calls (asminit, asmprocess and asmuninit), each bound by its
 * CallHandlerAttribute to one of the route constants. Init and uninit only log the first argument
 * and reply with an empty argument list. Process hands the first argument, as a string, to one
 * shared AsmRequestHandler and returns the handler's response string as the single reply argument.
 */
using FidoManager.Extensions;
using FidoManager.Asm;
using System.Reflection;
using log4net;
using Ita.Wamp.Messages;
using Ita.Wamp.Attributes;
using System;
using System.Collections.Generic;


namespace FidoManager.CS
{
    class AsmWampCallHandlers
    {
        static readonly ILog m_Log = log4net.LogManager.GetLogger( MethodBase.GetCurrentMethod( ).DeclaringType );

        internal const string ASM_INIT   = "security/asminit";
        internal const string ASM_PROCESS = "security/asmprocess";
        internal const string ASM_UNINIT = "security/asmuninit";

        /// <summary>
        /// One handler instance is created with this object and serves every asmprocess call it
        /// receives.
        /// </summary>
        FidoManager.Asm.AsmRequestHandler m_Handler = new AsmRequestHandler( );

        // Constructor
        public AsmWampCallHandlers( )
        { }

        /// <summary>
        /// First called method regardless of whether we have been called from an app or a web browser. 
        /// </summary>
        [CallHandlerAttribute( ASM_INIT )]
        public MessageResult AsmInit( MessageCall call )
        {
            // Reading Arguments[ 0 ] requires the caller to send at least one argument.
            m_Log.DebugFormat( "Received: {0}", call.Arguments[ 0 ] );

            MessageResult result = new MessageResult( call )
            {
                Arguments = new List<Object>( )
            };

            return result;
        }
        
        // here we actually do something based on what the AJAX call has called us to do. 
        [CallHandlerAttribute( ASM_PROCESS )]
        public MessageResult AsmProcess( MessageCall call )
        {
            m_Log.DebugFormat( "Received: {0}", call.Arguments[0] );
            string responseMessage;

            // A null first argument makes ToString throw here, before the handler is reached;
            // whatever responseMessage holds after the call is sent back unchanged.
            m_Handler.ProcessRequest( call.Arguments[ 0 ].ToString( ), out responseMessage );

            MessageResult result = new MessageResult( call )
            {
                Arguments = new List<Object>( )
                    {
                        responseMessage
                    }
            };
            return result;
        }

        [CallHandlerAttribute( ASM_UNINIT )]
        public MessageResult AsmUninit( MessageCall call )
        {
            m_Log.DebugFormat( "Received: {0}", call.Arguments[ 0 ] );

             MessageResult result = new MessageResult( call )
            {
                Arguments = new List<Object>( )
            };

            return result;
        }
    }
}
