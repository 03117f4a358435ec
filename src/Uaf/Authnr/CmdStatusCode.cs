namespace FidoManager.Uaf.Authnr
{
    /// <summary>
    /// CmdStatusCode
    /// </summary>
    internal enum CmdStatusCode : ushort
    {
        /// <summary>
        /// status OK
        /// </summary>
        UAF_CMD_STATUS_OK = 0,

        /// <summary>
        /// unknown error
        /// </summary>
        UAF_CMD_STATUS_ERR_UNKNOWN,

        /// <summary>
        /// access denied
        /// </summary>
        UAF_CMD_STATUS_ACCESS_DENIED,

        /// <summary>
        /// user not enrolled
        /// </summary>
        UAF_CMD_STATUS_USER_NOT_ENROLLED,
        
        /// <summary>
        /// cannot render transaction content
        /// </summary>
        UAF_CMD_STATUS_CANNOT_RENDER_TRANSACTION_CONTENT,

        /// <summary>
        /// transaction cancelled
        /// </summary>
        UAF_CMD_STATUS_USER_CANCELLED,

        /// <summary>
        /// UAFV1_AUTHENTICATOR_COMMAND not supported
        /// </summary>
        UAF_CMD_STATUS_CMD_NOT_SUPPORTED,

        /// <summary>
        /// attestation not supported
        /// </summary>
        UAF_CMD_STATUS_ATTESTATION_NOT_SUPPORTED,

        /// <summary>
        /// invalid parameters
        /// </summary>
        UAF_CMD_STATUS_PARAMS_INVALID,

        /// <summary>
        /// UAF key disappeared permanently 
        /// </summary>
        UAF_CMD_STATUS_KEY_DISAPPEARED_PERMANENTLY,

        /// <summary>
        /// Timeout
        /// </summary>
        UAF_CMD_STATUS_TIMEOUT,

        /// <summary>
        /// user not resposive
        /// </summary>
        UAF_CMD_STATUS_USER_NOT_RESPONSIVE = 14,

        /// <summary>
        /// insufficient resources
        /// </summary>
        UAF_CMD_STATUS_INSUFFICIENT_RESOURCES,

        /// <summary>
        /// key blob fails authentication 
        /// </summary>
        BAD_KEY_BLOB = 1403,

        /// <summary>
        /// bad key handle
        /// </summary>
        BAD_KEY_HANDLE = 1406,

        /// <summary>
        /// missing RP Binding extension
        /// </summary>
        MISSING_RP_BINDING_EXT,

        /// <summary>
        /// bad RP signature format
        /// </summary>
        BAD_RP_SIGNATURE_FORMAT = 1409,
        
        /// <summary>
        /// bad RP public key
        /// </summary>
        BAD_RP_PUBLIC_KEY,

        /// <summary>
        /// RP signature mismatch
        /// </summary>
        RP_SIGNATURE_MISMATCH,

        /// <summary>
        /// RP counter not increased
        /// </summary>
        RP_COUNTER_NOT_GREATER,

        /// <summary>
        /// RP public key not in white list
        /// </summary>
        RP_PUBLIC_KEY_NOT_IN_WHITELIST,

        /// <summary>
        /// RP metadata signature not from white list
        /// </summary>
        RP_MR_SIGNER_NOT_IN_WHITELIST,
    }

}
