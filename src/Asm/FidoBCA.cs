using BCAXInterface;
using log4net;
using System;

namespace FidoManager.Asm
{
    /// <summary>
    /// This class will handle to calls requested via BCA fido implementation
    /// </summary>
    internal class FidoBCA : IFidoProviderManager
    {
        /// <summary>
        /// Class level logger
        /// </summary>
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(FidoBCA));

        /// <summary>
        /// FidoProvider instance owned by this class
        /// </summary>
        private FidoProvider m_FidoPro;

        /// <summary>
        /// Create a FidoBCA object
        /// </summary>
        public FidoBCA()
        {
            try
            {
                // If the provider cannot be created the error is logged and rethrown, so a FidoBCA
                // never exists without a provider.
                m_FidoPro = new FidoProvider();
            }
            catch (Exception exp)
            {
                m_Log.Error("BCA initialization failed : ", exp);
                // Rethrown with throw alone, which keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// This function is used to talk to BCA
        /// </summary>
        /// <param name="uafCommand">UAF Command To be sent</param>
        /// <returns></returns>
        public byte[] SendUAFCommand(byte[] uafCommand)
        {
            // A null command throws here, before the provider is called.
            m_Log.DebugFormat("Sending UAF Command with length: {0}", uafCommand.Length);
            return m_FidoPro.ProcessCommand(uafCommand);
        }

        /// <summary>
        /// Dispose BCA FidoProvider
        /// </summary>
        public void Dispose()
        {
            m_Log.Debug("FidoBCA is being disposed.");
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose the provider
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The provider is set to null after disposal, so a second Dispose call does nothing.
            if (disposing && m_FidoPro != null)
            {
                m_FidoPro.Dispose();
                m_FidoPro = null;
                m_Log.Debug("FidoBCA has been disposed.");
            }
        }
    }
}
