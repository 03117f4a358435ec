using log4net;

namespace FidoManager.Client
{
    /// <summary>
    /// Interface of the fido client
    /// </summary>
    /// <remarks>
    /// The intetion of this interface is to keep client classes exchangeable.
    /// </remarks>
    internal interface IClient
    {
        /// <summary>
        /// This function is invoked whenever a the client needs to get registrations.
        /// </summary>
        /// <param name="discoveryData"> A container to return discoveryData stored in the ASM.</param>
        /// <returns>Returns a discovery information stored client.</returns>
        Uaf.Client.ErrorCode Discover(out Uaf.Client.DiscoveryData discoveryData);

        /// <summary>
        /// This function used to check UAFMEssage
        /// </summary>
        /// <param name="message">Object pointer of UAFMessage</param>
        /// <param name="webOrigin">Web Origin provided by the Website</param>
        /// <returns>Returns if UAFMessage is valid or not</returns>
        Uaf.Client.ErrorCode CheckPolicy(Uaf.Client.UAFMessage message, string webOrigin);

        /// <summary>
        /// This function is used by the webbrowser to register the client.
        /// </summary>
        /// <param name="regData">Container which has registration data stored client.</param>
        /// <param name="webOrigin">the origin from which the website accessed. </param>
        /// <param name="response">response of the webapp</param>
        /// <returns> returns value defined in ErrorCode enemeration in UAFInterfaceType assembly.</returns>
        Uaf.Client.ErrorCode Register(Uaf.Client.RegistrationRequest regData, string webOrigin, out Uaf.Client.RegistrationResponse response);

        /// <summary>
        /// This function is used by the webbrowser to authenticate the client.
        /// </summary>
        /// <param name="request">Container which has authentication data stored client.</param>
        /// <param name="webOrigin">the origin from which the website accessed. </param>
        /// <param name="response">Authentication response</param>
        /// <returns>returns value defined in ErrorCode enemeration in UAFInterfaceType assembly.</returns>
        Uaf.Client.ErrorCode Authenticate(Uaf.Client.AuthenticationRequest request, string webOrigin, out Uaf.Client.AuthenticationResponse response);

        /// <summary>
        /// This function is used by the webbrowser to deregister the client.
        /// </summary>
        /// <param name="deregData"></param>
        /// <param name="webOrigin"></param>
        /// <returns> returns value defined in ErrorCode enemeration in UAFInterfaceType assembly.</returns>
        Uaf.Client.ErrorCode Deregister(Uaf.Client.DeregistrationRequest deregData, string webOrigin);

        /// <summary>
        /// This function is used to send an event message to the client.
        /// </summary>
        /// <param name="message">Event message</param>
        void NotifyResult(Uaf.Client.UAFMessage message);

        /// <summary>
        /// This function is used to cancel a request.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="webOrigin"></param>
        /// <returns> returns value defined in ErrorCode enemeration in UAFInterfaceType assembly.</returns>
        Uaf.Client.ErrorCode Cancel(Uaf.Client.CancelRequest request, string webOrigin);

        /// <summary>
        /// FC_Version_Set
        /// </summary>
        System.Collections.Generic.List<VersionPair> FC_Version_Set { get; set; }
    }
}
