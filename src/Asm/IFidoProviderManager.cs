using System;

namespace FidoManager.Asm
{
    /// <summary>
    /// Interface for the FidoProvider
    /// </summary>
    internal interface IFidoProviderManager : IDisposable
    {
        /// <summary>
        /// This function is used to talk to FIDO Applet
        /// </summary>
        /// <param name="uafCommand">UAF Command To be sent</param>
        /// <returns></returns>
        byte[] SendUAFCommand(byte[] uafCommand);
    }
}
