/*
 * Starts and stops the FIDO UAF feature by driving three parts: the ASM orchestrator, the client
 * orchestrator and the UAF servicer. All three are obtained when the manager is constructed. The
 * orchestrators come from static factories and may be null, and Start treats that as fatal. Stop
 * shuts down the servicer first, and SessionChange closes the consent UI and cancels sensor work
 * when the session changes.
 */
using System;
using CommonLib;
using log4net;
using log4net.Config;
using FidoManager.Resources;

///////////////////////////////////////////////////////////////////////////////////
//                                                                               //
//  FILE: UafManager.cs                                                          //
//  PURPOSE: This file encompasses the enclosing class to start and stop the     //
//           FIDO UAF Feature.                                                   //
//                                                                               //
///////////////////////////////////////////////////////////////////////////////////
namespace FidoManager
{
    public class UafManager : IFeatureManager
    {

        /// <summary>
        /// Each step runs only if the one before succeeded, and the servicer starts last, after
        /// both orchestrators. A null client returns false after the ASM has already been
        /// initialized, and that initialization is not undone. Exceptions are logged and also
        /// return false.
        /// </summary>
        public bool Start()
        {
            try
            {
                m_Log.Debug("Initialize the FIDO UAF ASM");
                if (null != m_AsmOrchestrator)
                {
                    // The result of InitializeAsync is not used here.
                    m_AsmOrchestrator.InitializeAsync();
                }
                else
                {
                    m_Log.Fatal("Unable to create instance of FIDO UAF ASM");
                    return false;
                }

                m_Log.Debug("Initialize the FIDO UAF Client");
                if (null != m_Client)
                {
                    m_Client.InitializeAsync();
                }
                else
                {
                    m_Log.Fatal("Unable to create instance of FIDO UAF Client");
                    return false;
                }
                m_Servicer.Start();

            }
            catch (Exception e)
            {
                m_Log.Fatal("Failure starting the FIDO UAF Feature", e);
                return false;

            }

            return true;

        }

        public void Stop()
        {
            // The servicer stops before the orchestrators are uninitialized, the reverse of the
            // order used in Start.
            m_Servicer.Stop();

            if (null != m_AsmOrchestrator)
            {
                m_Log.Debug("Uninitialize the FIDO UAF ASM");
                m_AsmOrchestrator.Uninitialize();
            }

            if (null != m_Client)
            {
                m_Log.Debug("Uninitialize the FIDO UAF Client");
                m_Client.Uninitialize();
            }
        }

        public void Suspend()
        {
            if (null != m_AsmOrchestrator)
            {
                m_AsmOrchestrator.Suspend();
            }
        }

        public void Resume()
        {
            if (null != m_AsmOrchestrator)
            {
                m_AsmOrchestrator.Resume();
            }
        }

        public void SessionChange()
        {
            m_Log.Debug("Session Changed ");

            //Close the consent UI window
            UserConsent.ForceClose();

            // Close down any sensor authentications
            FidoManager.Asm.IAsmCommunicator asmCommunicator = FidoManager.Asm.AsmOrchestrator.GetAsmCommunicator();
            // Cancel is sent only when the communicator exists and has at least one authenticator.
            if (asmCommunicator != null && asmCommunicator.Authenticators.Count > 0)
            {
                asmCommunicator.Cancel();
            }
        }

        /// <summary>
        /// Resolved once per manager at construction. Either may be null, which Start reports as
        /// fatal.
        /// </summary>
        private IOrchestrator m_AsmOrchestrator = Asm.AsmOrchestrator.GetOrchestrator();
        private IOrchestrator m_Client = Client.ClientOrchestrator.GetOrchestrator();
        private CS.FidoUafServicer m_Servicer = new CS.FidoUafServicer();
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(UafManager));


    }
}
