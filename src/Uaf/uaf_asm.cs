namespace FidoManager.Uaf
{
    /// <summary>
    /// ErrorCode
    /// </summary>
    public enum UafStatusCode : ushort
    {
        /// <summary>
        /// status OK
        /// </summary>
        OK = 1200,

        /// <summary>
        /// containing an accepted authentication result but a non-accepted Final Challenge value
        /// </summary>
        Accepted = 1202,

        /// <summary>
        /// invalid request
        /// </summary>
        BadRequest = 1400,

        /// <summary>
        /// unauthenticated user
        /// </summary>
        Unauthorized = 1401,

        /// <summary>
        /// unaccepted status
        /// </summary>
        Forbidden = 1403,

        /// <summary>
        /// resource not found
        /// </summary>
        NotFound = 1404,

        /// <summary>
        /// request time out
        /// </summary>
        RequestTimeout = 1408,

        /// <summary>
        /// unknown AAID
        /// </summary>
        UnknownAAID = 1480,

        /// <summary>
        /// unknown KeyID
        /// </summary>
        UnknownKeyID = 1481,

        /// <summary>
        /// unsupported TLS channel binding ID
        /// </summary>
        ChannelBindingRefused = 1490,

        /// <summary>
        /// malformed input
        /// </summary>
        RequestInvalid = 1491,

        /// <summary>
        /// unacceptable authenticator
        /// </summary>
        UnacceptableAuthenticator = 1492,

        /// <summary>
        /// known compromised authenticator
        /// </summary>
        RevokedAuthenticator = 1493,

        /// <summary>
        /// unacceptable key
        /// </summary>
        UnacceptableKey = 1494,

        /// <summary>
        /// unacceptable cryptographic algorithm
        /// </summary>
        UnacceptableAlgorithm = 1495,

        /// <summary>
        /// unacceptable attestation
        /// </summary>
        UnacceptableAttestation = 1496,

        /// <summary>
        /// insufficient client capability or components out of date
        /// </summary>
        UnacceptableClientCapabilities = 1497,

        /// <summary>
        /// mutually unsupported Match Criteria or Authentication Algorithm
        /// </summary>
        UnacceptableContent = 1498,

        /// <summary>
        /// generic error
        /// </summary>
        InternalServerError = 1500
    }
}

namespace FidoManager.Uaf.Asm
{
    /// <summary>
    /// Status code
    /// </summary>
    internal enum StatusCode : short
    {
        /// <summary>
        /// success
        /// </summary>
        UAF_ASM_STATUS_OK = 0,

        /// <summary>
        /// Values without an explicit number follow the previous one, so ERROR is 1, ACCESS_DENIED
        /// 2, USER_CANCELLED 3 and CANNOT_RENDER_TRANSACTION_CONTENT 4.
        /// </summary>
        UAF_ASM_STATUS_ERROR,

        UAF_ASM_STATUS_ACCESS_DENIED,

        UAF_ASM_STATUS_USER_CANCELLED,

        UAF_ASM_STATUS_CANNOT_RENDER_TRANSACTION_CONTENT,

        /// <summary>
        /// The numbering skips from 4 to 9; the values between are not defined here, so casting
        /// them gives an unnamed value.
        /// </summary>
        UAF_ASM_STATUS_KEY_DISAPPEARED_PERMANENTLY = 9,

        UAF_ASM_STATUS_AUTHENTICATOR_DISCONNECTED = 11,

        /// <summary>
        /// Explicit 14, so the next three members become 15, 16 and 17.
        /// </summary>
        UAF_ASM_STATUS_USER_NOT_RESPONSIVE = 14,

        /// <summary>
        /// Implicitly 15.
        /// </summary>
        UAF_ASM_STATUS_INSUFFICIENT_AUTHENTICATOR_RESOURCES,

        /// <summary>
        /// Implicitly 16.
        /// </summary>
        UAF_ASM_STATUS_USER_LOCKOUT,

        /// <summary>
        /// Implicitly 17, the highest value; the underlying type is short, so these codes are never
        /// negative here.
        /// </summary>
        UAF_ASM_STATUS_USER_NOT_ENROLLED
        
    }

    /// <summary>
    /// Request type
    /// </summary>
    internal enum RequestTypes
    {
        /// <summary>
        /// GetInfo is 0 and the rest count up by one, ending with OpenSettings at 5; reordering
        /// members changes every value after the move.
        /// </summary>
        GetInfo = 0,

        Register,

        Authenticate,

        Deregister,

        GetRegistrations,

        OpenSettings
    }
}
