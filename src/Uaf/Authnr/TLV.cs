/*
 * Maps each name the authenticator layer uses to the matching constant of Tag, so the values are
 * defined once in Tag and these names always equal them. Being const, they are compile-time
 * constants and can serve as switch case labels.
 */
using FidoManager.Uaf.Asm;

namespace FidoManager.Uaf.Authnr
{
    /// <summary>
    /// Authenticator command tags under the names the ASM uses; each is the UAF tag it names.
    /// </summary>
    internal static class TLV
    {
        public const ushort TAG_GETINFO_CMD = Tag.TAG_UAFV1_GETINFO_CMD;
        public const ushort TAG_REGISTER_CMD = Tag.TAG_UAFV1_REGISTER_CMD;
        public const ushort TAG_SIGN_CMD = Tag.TAG_UAFV1_SIGN_CMD;
        public const ushort TAG_DEREGISTER_CMD = Tag.TAG_UAFV1_DEREGISTER_CMD;
        public const ushort TAG_OPEN_SETTINGS_CMD = Tag.TAG_UAFV1_OPEN_SETTINGS_CMD;
        /// <summary>
        /// The cancel command is the only command alias not taken from the UAFV1 command tags.
        /// </summary>
        public const ushort TAG_CANCEL_CMD = Tag.TAG_UAF_INTEL_CANCEL_CMD;

        public const ushort TAG_STATUS_CODE = Tag.TAG_STATUS_CODE;
        public const ushort TAG_AUTH_INDEX = Tag.TAG_AUTHENTICATOR_INDEX;
        /// <summary>
        /// The protocol version is carried in the API version tag.
        /// </summary>
        public const ushort TAG_UAF_PROTOCOL = Tag.TAG_API_VERSION;
        public const ushort TAG_AUTHENTICATOR_INFO = Tag.TAG_AUTHENTICATOR_INFO;
        public const ushort TAG_AAID = Tag.TAG_AAID;
        /// <summary>
        /// Authenticator options are carried in the metadata tag; their bits are listed in
        /// IOC_AUTHENTICATOR_OPTIONS below.
        /// </summary>
        public const ushort TAG_AUTH_OPTIONS = Tag.TAG_AUTHENTICATOR_METADATA;
        public const ushort TAG_TC_DISPLAY_CONTENT_TYPE = Tag.TAG_TC_DISPLAY_CONTENT_TYPE;
        public const ushort TAG_TC_DISPLAY_PNG_CHARACTERISTICS = Tag.TAG_TC_DISPLAY_PNG_CHARACTERISTICS;
        public const ushort TAG_ASSERTION_SCHEME = Tag.TAG_ASSERTION_SCHEME;
        /// <summary>
        /// TAG_ATTESTATION_TYPES and TAG_ATTESTATION_TYPE share one value, so a switch cannot have
        /// both as case labels.
        /// </summary>
        public const ushort TAG_ATTESTATION_TYPES = Tag.TAG_ATTESTATION_TYPE;
        public const ushort TAG_ATTESTATION_TYPE = Tag.TAG_ATTESTATION_TYPE;
        public const ushort TAG_SUPPORTED_EXTENSION_ID = Tag.TAG_SUPPORTED_EXTENSION_ID;

        public const ushort TAG_APPID = Tag.TAG_APPID;
        public const ushort TAG_USERNAME = Tag.TAG_USERNAME;
        public const ushort TAG_KEYHANDLE = Tag.TAG_KEYHANDLE;
        public const ushort TAG_KEYHANDLE_ACCESS_TOKEN = Tag.TAG_KEYHANDLE_ACCESS_TOKEN;
        public const ushort TAG_USERNAME_AND_KEYHANDLE = Tag.TAG_USERNAME_AND_KEYHANDLE;
        public const ushort TAG_TRANSACTION_CONTENT = Tag.TAG_TRANSACTION_CONTENT;
        public const ushort TAG_UAF_ASSERTION = Tag.TAG_AUTHENTICATOR_ASSERTION;
        public const ushort TAG_KEYREGISTRATION_DATA = Tag.TAG_UAFV1_KRD;
        public const ushort TAG_FINALCHALLENGE = Tag.TAG_FINAL_CHALLENGE;
        public const ushort TAG_KEYID = Tag.TAG_KEYID;

        /// <summary>
        /// The plain extension name maps to TAG_EXTENSION_1 and the optional one to
        /// TAG_EXTENSION_2.
        /// </summary>
        public const ushort TAG_EXTENSION = Tag.TAG_EXTENSION_1;
        public const ushort TAG_EXTENSION_OPTIONAL = Tag.TAG_EXTENSION_2;
        public const ushort TAG_EXTENSION_ID = Tag.TAG_EXTENSION_ID;
        public const ushort TAG_EXTENSION_DATA = Tag.TAG_EXTENSION_DATA;
    }

    /// <summary>
    /// Authenticator option bits of the GetInfo metadata block.
    /// </summary>
    internal static class IOC_AUTHENTICATOR_OPTIONS
    {
        /// <summary>
        /// Each alias is a bit mask from Tag. HAS_SETTINGS is the built-in settings UI bit, and
        /// REQUIRES_ENROLLMENT is the user-enrolled bit.
        /// </summary>
        public const ushort SECOND_FACTOR = Tag.AUTHENTICATOR_SECOND_FACTOR;
        public const ushort ROAMING = Tag.AUTHENTICATOR_ROAMING;
        public const ushort HAS_SETTINGS = Tag.AUTHENTICATOR_BUILTIN_SETTINGS_UI;
        public const ushort REQUIRES_ENROLLMENT = Tag.AUTHENTICATOR_USER_ENROLLED;
    }
}
