/*
 * Sends UAF command bytes to an applet through FidoAppletWrapper and returns the applet's response
 * bytes. The constructor initializes the applet for the UAF protocol and records whether that
 * worked. SendUAFCommand refuses to run if it did not. Otherwise it opens a new session for each
 * command, builds an initial counter blob, sends the command, and always closes the session
 * afterward. Every failure path gives the caller null.
 */
using FidoManager.Provisioning;
using log4net;
using System;

namespace FidoManager.Asm
{
    /// <summary>
    /// This class will handle to calls requested via FidoAppletWrapper from the
    /// application
    /// </summary>
    internal class FidoApplet : IFidoProviderManager
    {
        /// <summary>
        /// Class level logger
        /// </summary>
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(FidoApplet));

        /// <summary>
        /// Set once by the constructor; when false, every SendUAFCommand call returns null without
        /// opening a session.
        /// </summary>
        private bool m_AppletInitialized;

        /// <summary>
        /// Create a FidoApplet object
        /// </summary>
        public FidoApplet()
        {
            m_AppletInitialized = FidoAppletWrapper.FidoAppletInit(FidoAppletWrapper.FIDO_PROTOCOL.UAF);
            if (!m_AppletInitialized)
            {
                m_Log.Error("Applet init has FAILED");
            }
        }

        /// <summary>
        /// This function is used to talk to FIDO Applet
        /// </summary>
        /// <param name="uafCommandTlv">UAF Command To be sent</param>
        /// <returns></returns>
        public byte[] SendUAFCommand(byte[] uafCommandTlv)
        {
            byte[] respApdu = null;
            if (!m_AppletInitialized)
            {
                m_Log.Error("Applet init has FAILED");
                return null;
            }

            // Starts at zero so the finally block closes a session only when one was actually
            // opened.
            IntPtr FidoSessionHandle = IntPtr.Zero;
            try
            {
                FidoSessionHandle = FidoAppletWrapper.FidoAppletOpenSession(FidoAppletWrapper.FIDO_PROTOCOL.UAF);

                if (FidoSessionHandle != IntPtr.Zero)
                {
                    // A fresh counter blob is made per session and passed by reference, so the
                    // wrapper may update it during the send.
                    byte[] COUNTERS_BLOB = FidoAppletWrapper.GenerateInitialCounterBlob(FidoSessionHandle);

                    m_Log.DebugFormat("Sending UAF Command with length: {0}", uafCommandTlv.Length);
                    int statusCode;
                    statusCode = FidoAppletWrapper.SendUAFCommand(FidoSessionHandle, ref COUNTERS_BLOB, uafCommandTlv, out respApdu);
                    // Any nonzero status discards the response; the finally block still closes the
                    // session.
                    if (statusCode != 0)
                    {
                        return null;
                    }
                }
                else
                {
                    m_Log.Error("Unable to get a Session Handle");
                }
            }
            catch (Exception exp)
            {
                // Exceptions are logged, not rethrown, so the caller gets a null response instead.
                m_Log.Error("Exception communicating with Authenticator", exp);
            }
            finally
            {
                if (FidoSessionHandle != IntPtr.Zero)
                {
                    FidoAppletWrapper.FidoAppletCloseSession(FidoSessionHandle);
                }
            }

            return respApdu;
        }

        /// <summary>
        /// Dispose the provider
        /// </summary>
        public void Dispose()
        {
            // Only logs; sessions are closed per call, so no session is released here.
            m_Log.Debug("FidoApplet is being disposed.");
        }
    }
}
