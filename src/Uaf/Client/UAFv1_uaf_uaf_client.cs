namespace FidoManager.Uaf.Client
{
    /// <summary>
    /// Error cde
    /// </summary>
    public enum ErrorCode : ushort
    {
        /// <summary>
        /// operation successful
        /// </summary>
        NO_ERROR = 0,

        /// <summary>
        /// user action progress
        /// </summary>
        WAIT_USER_ACTION = 1,

        /// <summary>
        /// insecure transport 
        /// </summary>
        INSECURE_TRANSPORT = 2,

        /// <summary>
        /// user cancelled operation
        /// </summary>
        USER_CANCELLED = 3,

        /// <summary>
        /// unsupported UAF message version
        /// </summary>
        UNSUPPORTED_VERSION = 4,

        /// <summary>
        /// no suitable authenticator
        /// </summary>
        NO_SUITABLE_AUTHENTICATOR = 5,

        /// <summary>
        /// invalid paramerters
        /// </summary>
        PROTOCOL_ERROR = 6,

        /// <summary>
        /// untrusted Facet ID
        /// </summary>
        UNTRUSTED_FACET_ID = 7,

        /// <summary>
        /// UAF key disappeared permanently
        /// </summary>
        KEY_DISAPPEARED_PERMANENTLY = 9,

        /// <summary>
        /// /UAF: RP public Key is not whitelisted by authenticator - 12
        /// </summary>
        AUTHENTICATOR_ACCESS_DENIED = 12,

        /// <summary>
        /// transaction content invalid
        /// </summary>
        INVALID_TRANSACTION_CONTENT,

        /// <summary>
        /// user not responsive
        /// </summary>
        USER_NOT_RESPONSIVE,
        /// <summary>
        /// UAF: Not enough resources to process request. - 15
        /// </summary>
        INSUFFICIENT_AUTHENTICATOR_RESOURCES,
        /// <summary>
        /// UAF defined error 16
        /// </summary>
        USER_LOCKOUT,
        /// <summary>
        /// UAF defined error 17
        /// </summary>
        USER_NOT_ENROLLED,

        /// <summary>
        /// other error
        /// </summary>
        UNKNOWN = 255
    }

    /// <summary>
    /// Result codes a server hands back after a registration, as UafStatusCode values
    /// </summary>
    public enum RegistrationNotifyCode : ushort
    {
        /// <summary>
        /// the user cancelled the registration
        /// </summary>
        USER_CANCELLED_REGISTER = (ushort)ErrorCode.USER_CANCELLED,

        /// <summary>
        /// the server did not accept the authenticator's attestation
        /// </summary>
        REGISTER_RESULT_UNACCEPTABLE_AUTHENTICATOR_VERSION = (ushort)UafStatusCode.UnacceptableAttestation
    }

    /// <summary>
    /// Result codes a server hands back after an authentication, as UafStatusCode values
    /// </summary>
    public enum AuthenticationNotifyCode : ushort
    {
        /// <summary>
        /// the user cancelled the authentication
        /// </summary>
        USER_CANCELLED_AUTH = (ushort)ErrorCode.USER_CANCELLED,

        /// <summary>
        /// the server does not know the key
        /// </summary>
        AUTH_RESULT_UNKNOWN_KEY = (ushort)UafStatusCode.UnknownKeyID,

        /// <summary>
        /// the authenticator is not secure enough for the server
        /// </summary>
        AUTH_RESULT_INSUFFICIENT_AUTHENTICATOR_SECURITY_LEVEL = (ushort)UafStatusCode.UnacceptableAuthenticator,

        /// <summary>
        /// the server does not trust the facet
        /// </summary>
        AUTH_RESULT_UNTRUSTED_FACET_ID = (ushort)UafStatusCode.Forbidden,

        /// <summary>
        /// the server did not accept the authenticator's attestation
        /// </summary>
        REGISTER_RESULT_UNACCEPTABLE_AUTHENTICATOR_VERSION = (ushort)UafStatusCode.UnacceptableAttestation
    }

    /// <summary>
    /// Operation type
    /// </summary>
    internal enum Operation
    {
        /// <summary>
        /// Registartion
        /// </summary>
        Reg = 0,

        /// <summary>
        /// Authenticate
        /// </summary>
        Auth,

        /// <summary>
        /// De-register
        /// </summary>
        Dereg,

        /// <summary>
        /// Cancel
        /// </summary>
        Cancel,

        /// <summary>
        /// Invalid
        /// </summary>
        Invalid = -1
    }
}
