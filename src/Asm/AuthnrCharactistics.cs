/*
 * Named bit values for authenticator characteristics: user verification methods, matcher
 * protection, key protection, attachment hints and transaction confirmation display. Within each
 * group every nonzero value is a distinct power of two, so a characteristic is a mask built by
 * OR-ing flags and tested with AND.
 */
using System;

namespace FidoManager.Asm
{
    public class AuthnrCharactistics
    {
        /// <summary>
        /// Only the fingerprint, none and all user-verification flags are public; the others can be
        /// used only inside this class. For example, fingerprint plus passcode is 0x0002 | 0x0004 =
        /// 0x0006.
        /// </summary>
        const UInt16 USER_VERIFY_PRESENCE = 0x0001;
        public const UInt16 USER_VERIFY_FINGERPRINT = 0x0002;
        const UInt16 USER_VERIFY_PASSCODE = 0x0004;
        const UInt16 USER_VERIFY_VOICEPRINT = 0x0008;
        const UInt16 USER_VERIFY_FACEPRINT = 0x0010;
        const UInt16 USER_VERIFY_LOCATION = 0x0020;
        const UInt16 USER_VERIFY_EYEPRINT = 0x0040;
        const UInt16 USER_VERIFY_PATTERN = 0x0080;
        const UInt16 USER_VERIFY_HANDPRINT = 0x0100;
        public const UInt16 USER_VERIFY_NONE = 0x0200;
        public const UInt16 USER_VERIFY_ALL = 0x0400;

        public const UInt16 MATCHER_PROTECTION_SOFTWARE = 0x0001;
        public const UInt16 MATCHER_PROTECTION_TEE = 0x0002;
        public const UInt16 MATCHER_PROTECTION_ON_CHIP = 0x0004;

        public const UInt16 KEY_PROTECTION_SOFTWARE = 0x0001;
        public const UInt16 KEY_PROTECTION_HARDWARE = 0x0002;
        public const UInt16 KEY_PROTECTION_TEE = 0x0004;
        public const UInt16 KEY_PROTECTION_SECURE_ELEMENT = 0x0008;
        public const UInt16 KEY_PROTECTION_REMOTE_HANDLE = 0x0010;

        /// <summary>
        /// Attachment hints combine the same way, for example external plus wireless gives 0x0002 |
        /// 0x0008 = 0x000A.
        /// </summary>
        public const UInt16 ATTACHMENT_HINT_INTERNAL = 0x0001;
        public const UInt16 ATTACHMENT_HINT_EXTERNAL = 0x0002;
        public const UInt16 ATTACHMENT_HINT_WIRED = 0x0004;
        public const UInt16 ATTACHMENT_HINT_WIRELESS = 0x0008;
        public const UInt16 ATTACHMENT_HINT_NFC = 0x0010;
        public const UInt16 ATTACHMENT_HINT_BLUETOOTH = 0x0020;
        public const UInt16 ATTACHMENT_HINT_NETWORK = 0x0040;
        public const UInt16 ATTACHMENT_HINT_READY = 0x0080;
        public const UInt16 ATTACHMENT_HINT_WIFI_DIRECT = 0x0100;

        /// <summary>
        /// Not-supported is zero, meaning no display bits are set, so it cannot be detected by
        /// AND-ing with a mask.
        /// </summary>
        public const UInt16 TRANSACTION_CONFIRMATION_DISPLAY_NOT_SUPPORTED = 0x0000;
        public const UInt16 TRANSACTION_CONFIRMATION_DISPLAY_ANY = 0x0001;
        public const UInt16 TRANSACTION_CONFIRMATION_DISPLAY_PRIVILEGED_SOFTWARE = 0x0002;
        public const UInt16 TRANSACTION_CONFIRMATION_DISPLAY_TEE = 0x0004;
        public const UInt16 TRANSACTION_CONFIRMATION_DISPLAY_HARDWARE = 0x0008;
        public const UInt16 TRANSACTION_CONFIRMATION_DISPLAY_REMOTE = 0x0010;

    }
}
