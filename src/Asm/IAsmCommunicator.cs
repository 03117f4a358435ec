using FidoManager.Uaf.Asm;
using System.Collections.Generic;

namespace FidoManager.Asm
{
    /// <summary>
    /// Interface for the Communicator
    /// </summary>
    internal interface IAsmCommunicator
    {
        /// <summary>
        /// Authenticator list
        /// </summary>
        List<AuthenticatorMetaData> Authenticators { get; }

        /// <summary>
        /// This method used by FidoUafClient
        /// </summary>
        /// <param name="getInfoOut">conains the json output after reading from the File</param>
        /// <returns>0 on success else fails</returns>
        StatusCode GetInfo(out GetInfoOut getInfoOut);

        /// <summary>
        /// This method used by FidoUafClient
        /// </summary>
        /// <param name="authenticatorIndex">authenticator index provided by Authenticator from GetInfo response</param>
        /// <param name="registerIn">A container for sending the registration information about the RP to the Authenticator</param>
        /// <param name="registerOut">A container for sending the gnerated key informtion from Authenticator to RP</param>
        /// <param name="exts">Extension container for extensions provided by RP</param>
        /// <param name="serverChallenge">Server challenge for the current operation</param>
        /// <returns>result is 0 on success or some error code on failuere.</returns>
        StatusCode Register(ushort authenticatorIndex, RegisterIn registerIn, out RegisterOut registerOut, Uaf.Extension[] exts, string serverChallenge);

        /// <summary>
        /// This method is used by FidoUafClient to authenticate
        /// </summary>
        /// <param name="authenticatorIndex">authenticator index provided by Authenticator from GetInfo response</param>
        /// <param name="authIn">Object which contains the params sent by RP in authentication request</param>
        /// <param name="authOut">A Container for sending signatured produced by Authenticator</param>
        /// <param name="exts">Extension container for extensions provided by RP</param>
        /// <param name="serverChallenge">Server challenge for the current operation</param>
        /// <returns>result is 0 on success or some error code on failuere.</returns>
        StatusCode Authenticate(ushort authenticatorIndex, AuthenticateIn authIn, out AuthenticateOut authOut, Uaf.Extension[] exts, string serverChallenge);

        /// <summary>
        /// This method is used by FidoUafClient to De-Register
        /// </summary>
        /// <param name="authenticatorIndex">authenticator index provided by Authenticator from GetInfo response</param>
        /// <param name="deregisterIn">Object which contains the deregister information sent by RP</param>
        /// <returns>result is 0 on success or some error code on failuere.</returns>
        StatusCode Deregister(ushort authenticatorIndex, DeregisterIn deregisterIn, bool deleteAll = false);

        /// <summary>
        /// This method is used by FidoUafClient to get Local Registrations
        /// </summary>
        /// <param name="authenticatorIndex">authenticator index provided by Authenticator from GetInfo response</param>
        /// <param name="getRegistrationsOut">A Container to send the Registration Information to the RP</param>
        /// <returns>result is 0 on success or some error code on failuere.</returns>
        StatusCode GetRegistrations(ushort authenticatorIndex, out GetRegistrationsOut getRegistrationsOut);

        /// <summary>
        /// This method is used by FidoUafClient to Open Settings
        /// </summary>
        /// <param name="authenticatorIndex">authenticator index provided by Authenticator from GetInfo response</param>
        /// <returns>result is 0 on success or some error code on failuere.</returns>
        StatusCode OpenSettings(ushort authenticatorIndex);

        /// <summary>
        /// Cancel the UI
        /// </summary>
        /// <returns>Result is 0 on success or some error code on failuere.</returns>
        StatusCode Cancel();

        /// <summary>
        /// Trigger reprovisioning
        /// </summary>
        void TriggerReprovisioning();
    }
}
