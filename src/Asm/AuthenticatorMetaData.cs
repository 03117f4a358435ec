/*
 * Holds one authenticator's info, key-handle limit, API version, key IDs and stored registration
 * data, and answers questions about it. It says whether requested extensions are acceptable, which
 * kind of authenticator it is, and whether it has registrations for an app ID or for any of a set
 * of key IDs. The kind checks compare the aaid exactly against fixed strings, so an aaid in
 * another letter case does not match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FidoManager.Extensions;
using log4net;
using FidoManager.Uaf.Asm;
using Newtonsoft.Json.Linq;

namespace FidoManager.Asm
{
    class AuthenticatorMetaData
    {
        public AuthenticatorInfo AuthInfo { get; set; }

        public byte MaxKeyHandles { get; set; }

        public byte ApiVersion { get; set; }

        public List<string> KeyIDs { get; set; }

        static readonly string[] m_appletAAIDs = new string[] { "8086#5002", "8086#5003", "8086#5004" };  //FE , WW , CN

        static readonly string[] m_sgxAAIDs = new string[] { "8086#5006", "8086#5016" };   //Server-Based, Fingerprint

        public PersistentData RegistrationData { get; set; }

        /// <summary>
        /// Null or empty extensions pass. Only extensions flagged fail_if_unknown need their id in
        /// supportedExtensionIDs, and a null supported list rejects any such extension.
        /// </summary>
        internal bool AreExtensionsKnown(Uaf.Extension[] exts)
        {
            if (exts == null || exts.Length == 0) return true;

            foreach (Uaf.Extension ext in exts)
            {
                if (ext.fail_if_unknown)
                {
                    if (this.AuthInfo.supportedExtensionIDs == null ||
                        this.AuthInfo.supportedExtensionIDs.Any(id => id == ext.id) == false)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        internal bool IsSilentAuthenticator()
        {
            return AuthInfo.IsSilentAuthenticator();
        }

        internal bool IsFingerPrintAuthenticator()
        {
            return "8086#5016" == AuthInfo.aaid;
        }

        internal bool IsAppletBased()
        {
            return m_appletAAIDs.Contains(AuthInfo.aaid);
        }

        internal bool IsSgxBased()
        {
            return m_sgxAAIDs.Contains(AuthInfo.aaid);
        }

        public bool HasRegistrations(string appId)
        {
            return this.RegistrationData.HasAaidAppId(AuthInfo.aaid, appId);
        }

        /// <summary>
        /// True when at least one given ID is found in the registration data; an empty list gives
        /// false.
        /// </summary>
        public bool HasKeyIds(List<String> keyIDs)
        {
            return keyIDs.Any(id => this.RegistrationData.HasKeyId(id));
        }

        public override string ToString()
        {
            return string.Format(" {0} : {1} ", AuthInfo.title, AuthInfo.aaid);
        }
    }
}
