/*
 * Defines the JSON-shaped data exchanged with an ASM. AsmRequestData and AsmResponseData are the
 * envelope around every call. The In and Out classes hold the inputs and outputs of each request
 * type: register, authenticate, deregister, get info and get registrations. AuthenticatorInfo
 * describes one authenticator reported by get info. Tag holds the numeric TLV tags, attribute
 * flags and algorithm identifiers used when authenticator data is encoded or parsed.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FidoManager.Uaf.Asm
{
    /// <summary>
    /// args is a plain string, not one of the typed In classes below, so the caller must turn the
    /// request-specific input into text before placing it here.
    /// </summary>
    internal class AsmRequestData
    {
        public string requestType { get; set; }
        public Version asmVersion { get; set; }
        public ushort authenticatorIndex { get; set; }
        public string args { get; set; }
        public Extension[] exts { get; set; }
    }

    internal class AsmResponseData
    {
        public StatusCode statusCode { get; set; }
        /// <summary>
        /// responseData is an untyped object, so whoever reads it must convert it into the Out
        /// class that matches the request that was sent.
        /// </summary>
        public object responseData { get; set; }
        public Extension[] exts { get; set; }
    }

    internal class GetInfoOut
    {
        public List<AuthenticatorInfo> Authenticators { get; set; }
    }

    internal class AuthenticatorInfo
    {
        public AuthenticatorInfo()
        {
            // The array starts with one slot that holds null until it is assigned, so code that
            // walks asmVersions on a new instance meets a null entry.
            this.asmVersions = new Version[1];
        }
        public ushort authenticatorIndex { get; set; }
        public bool isUserEnrolled { get; set; }
        public bool hasSettings { get; set; }
        public bool isRoamingAuthenticator { get; set; }
        public Version[] asmVersions { get; set; }
        public string aaid { get; set; }
        public string assertionScheme { get; set; }
        public ushort authenticationAlgorithm { get; set; }
        public List<ushort> attestationTypes { get; set; }
        public uint userVerification { get; set; }
        public ushort keyProtection { get; set; }
        public ushort matcherProtection { get; set; }
        public uint attachmentHint { get; set; }
        public bool isSecondFactorOnly { get; set; }
        public string[] supportedExtensionIDs { get; set; }
        public ushort tcDisplay { get; set; }
        public string tcDisplayContentType { get; set; }
        public DisplayPNGCharacteristicsDescriptor[] tcDisplayPNGCharacteristics { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public string icon { get; set; }

        /// <summary>
        /// Returns true only when the authenticator is second-factor-only and the first four
        /// characters of aaid equal Constants.INTEL_VENDOR_ID. An aaid shorter than four characters
        /// makes Substring throw ArgumentOutOfRangeException, and a null aaid throws
        /// NullReferenceException.
        /// </summary>
        internal bool IsSilentAuthenticator()
        {
            if (this.isSecondFactorOnly == true)
            {
                if (this.aaid.Substring(0,4) == Constants.INTEL_VENDOR_ID)
                {
                    return true;
                }
            }
            return false;
        }
    }

    internal class RegisterIn
    {
        public string appID { get; set; }
        public string username { get; set; }
        public string finalChallenge { get; set; }
        public ushort attestationType { get; set; }
    }

    internal class RegisterOut
    {
        public string assertion { get; set; }
        public string assertionScheme { get; set; }
    }

    internal class AuthenticateIn
    {
        public string appID { get; set; }
        public List<string> keyIDs { get; set; }
        public string finalChallenge { get; set; }
        public List<Transaction> transaction { get; set; }
    }

    internal class AuthenticateOut
    {
        public string assertion { get; set; }
        public string assertionScheme { get; set; }
    }

    internal class DeregisterIn
    {
        public string appID { get; set; }
        public string keyID { get; set; }
    }

    internal class GetRegistrationsOut
    {
        public AppRegistration[] appRegs { get; set; }
    }

    internal class AppRegistration
    {
        public string appID { get; set; }
        public string[] keyIDs { get; set; }
    }

    //Tags are shared -at least for UAFV1, may not be the case for UAFV2
    public class Tag
    {

        //Commands and Command Responses
        public const ushort TAG_UAFV1_GETINFO_CMD = 0x3401;
        /// <summary>
        /// Each response tag is its command tag plus 0x0200, so GETINFO 0x3401 is answered by
        /// 0x3601. The same holds for register, sign, deregister, open settings and cancel.
        /// </summary>
        public const ushort TAG_UAFV1_GETINFO_CMD_RESPONSE = 0x3601;

        public const ushort TAG_UAFV1_REGISTER_CMD = 0x3402;
        public const ushort TAG_UAFV1_REGISTER_CMD_RESPONSE = 0x3602;

        public const ushort TAG_UAFV1_SIGN_CMD = 0x3403;
        public const ushort TAG_UAFV1_SIGN_CMD_RESPONSE = 0x3603;

        public const ushort TAG_UAFV1_DEREGISTER_CMD = 0x3404;
        public const ushort TAG_UAFV1_DEREGISTER_CMD_RESPONSE = 0x3604;

        public const ushort TAG_UAFV1_OPEN_SETTINGS_CMD = 0x3406;
        public const ushort TAG_UAFV1_OPEN_SETTINGS_CMD_RESPONSE = 0x3606;

        public const ushort TAG_UAF_INTEL_CANCEL_CMD = 0x3408;
        public const ushort TAG_UAF_INTEL_CANCEL_CMD_RESP = 0x3608;

        //Command Parameters and Response parameters
        public const ushort TAG_KEYHANDLE = 0x2801;
        /// <summary>
        /// In the UAF TLV encoding, the 0x1000 bit marks a composite tag whose value is itself a
        /// TLV sequence. This value and 0x3811 have that bit set, while the 0x28xx parameter tags
        /// around them do not.
        /// </summary>
        public const ushort TAG_USERNAME_AND_KEYHANDLE = 0x3802;

        public const ushort TAG_USERVERIFY_TOKEN = 0x2803;
        public const ushort TAG_APPID = 0x2804;

        public const ushort TAG_KEYHANDLE_ACCESS_TOKEN = 0x2805;

        public const ushort TAG_USERNAME = 0x2806;
        public const ushort TAG_ATTESTATION_TYPE = 0x2807;

        public const ushort TAG_STATUS_CODE = 0x2808;

        public const ushort TAG_AUTHENTICATOR_METADATA = 0x2809;

        public const ushort TAG_ASSERTION_SCHEME = 0x280A;

        public const ushort TAG_TC_DISPLAY_PNG_CHARACTERISTICS = 0x280B;
        public const ushort TAG_TC_DISPLAY_CONTENT_TYPE = 0x280C;

        public const ushort TAG_AUTHENTICATOR_INDEX = 0x280d;

        public const ushort TAG_API_VERSION = 0x280e;
        public const ushort TAG_AUTHENTICATOR_ASSERTION = 0x280f;
        public const ushort TAG_TRANSACTION_CONTENT = 0x2810;

        public const ushort TAG_AUTHENTICATOR_INFO = 0x3811;
        public const ushort TAG_SUPPORTED_EXTENSION_ID = 0x2812;

        //AAIDs and command parameters
        public const ushort TAG_UAFV1_REG_ASSERTION = 0x3E01;
        public const ushort TAG_UAFV1_AUTH_ASSERTION = 0x3E02;
        public const ushort TAG_UAFV1_KRD = 0x3E03;
        public const ushort TAG_UAFV1_SIGNED_DATA = 0x3E04;


        /// <summary>
        /// The 0x2Exx tags have the 0x1000 bit clear, so they carry raw values such as a
        /// certificate, a signature, a key ID or counters.
        /// </summary>
        public const ushort TAG_ATTESTATION_CERT = 0x2E05;
        public const ushort TAG_SIGNATURE = 0x2E06;

        public const ushort TAG_ATTESTATION_BASIC_FULL = 0x3E07;
        public const ushort TAG_ATTESTATION_BASIC_SURROGATE = 0x3E08;

        public const ushort TAG_KEYID = 0x2E09;
        public const ushort TAG_FINAL_CHALLENGE = 0x2E0A;
        public const ushort TAG_AAID = 0x2E0B;
        public const ushort TAG_PUB_KEY = 0x2E0C;
        public const ushort TAG_COUNTERS = 0x2E0D;
        public const ushort TAG_ASSERTION_INFO = 0x2e0e;
        public const ushort TAG_AUTHENTICATOR_NONCE = 0x2e0f;
        public const ushort TAG_TRANSACTION_CONTENT_HASH = 0x2e10;
        /// <summary>
        /// Both extension tags are composite (0x3E11, 0x3E12). Their contents appear to be the
        /// TAG_EXTENSION_ID and TAG_EXTENSION_DATA entries declared next.
        /// </summary>
        public const ushort TAG_EXTENSION_1 = 0x3e11;
        public const ushort TAG_EXTENSION_2 = 0x3e12;

        public const ushort TAG_EXTENSION_ID = 0x2e13;
        public const ushort TAG_EXTENSION_DATA = 0x2e14;


        //Authenticator Attributes
        public const ushort AUTHENTICATOR_SECOND_FACTOR = 0x01;
        public const ushort AUTHENTICATOR_ROAMING = 0x02;
        public const ushort AUTHENTICATOR_STORES_KEY_HANDLES = 0x04;
        public const ushort AUTHENTICATOR_BUILTIN_ENROLLMENT_UI = 0x08;
        public const ushort AUTHENTICATOR_BUILTIN_SETTINGS_UI = 0x10;
        public const ushort AUTHENTICATOR_EXPECTS_TAG_APPID = 0x20;
        public const ushort AUTHENTICATOR_USER_ENROLLED = 0x0040;


        /// <summary>
        /// These algorithm identifiers are plain sequential values, not bit flags, so they are
        /// compared for equality rather than masked. Each scheme comes as a RAW and a DER pair.
        /// </summary>
        public const ushort UAF_ALG_SIGN_SECP256R1_ECDSA_SHA256_RAW = 0x0001;
        public const ushort UAF_ALG_SIGN_SECP256R1_ECDSA_SHA256_DER = 0x0002;
        public const ushort UAF_ALG_SIGN_RSASSA_PSS_SHA256_RAW = 0x0003;
        public const ushort UAF_ALG_SIGN_RSASSA_PSS_SHA256_DER = 0x0004;
        public const ushort UAF_ALG_SIGN_SECP256K1_ECDSA_SHA256_RAW = 0x0005;
        public const ushort UAF_ALG_SIGN_SECP256K1_ECDSA_SHA256_DER = 0x0006;
    }
}
