/*
 * Models the client side of a UAF authentication exchange. AuthenticationRequest carries the
 * incoming header, challenge, optional transactions and policy, and IsWellFormed checks it before
 * use. AuthenticationResponse returns the header, fcParams and one AuthenticatorSignAssertion per
 * authenticator. Each assertion keeps its base64url TLV blob and decodes it lazily on first access
 * to expose the AAID and key ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FidoManager.Uaf.Asm;
using FidoManager.Asm;
using log4net;
using Newtonsoft.Json;

namespace FidoManager.Uaf.Client
{
    public class AuthenticationRequest
    {
        [JsonProperty(Required = Required.Always)]
        public OperationHeader header { get; set; }
        [JsonProperty(Required = Required.Always)]
        public string challenge { get; set; }
        public List<Transaction> transaction { get; set; }
        [JsonProperty(Required = Required.Always)]
        public Policy policy { get; set; }

        public bool IsWellFormed()
        {

            if (this.header.IsWellFormed() == false)
            {
                return false;
            }

            if (this.challenge == null)
            {
                return false;
            }
            // The challenge must decode to between 8 and 64 bytes. For example, a 43-character
            // base64url string decodes to 32 bytes and passes, while 64 characters decode to 48
            // bytes.
            int nChallengeLen = Utility.FromBase64UrlString(this.challenge).Length;
            if (nChallengeLen < 8 || nChallengeLen > 64)
            {
                return false;
            }


            if (this.policy == null)
            {
                return false;
            }

            if (this.policy.IsWellFormed() == false)
            {
                return false;
            }

            // Transactions are optional, but if the list is present it must hold at least one
            // entry and every entry must pass Transaction.IsWellFormed. An empty list is rejected
            // rather than treated as absent.
            if (this.transaction != null)
            {
                if (this.transaction.Count == 0)
                {
                    return false;
                }
                if (this.transaction.All(x => x.IsWellFormed()) == false)
                {
                    return false;
                }
            }

            return true;
        }

    }

    public class AuthenticationResponse
    {
        static readonly ILog m_Log = LogManager.GetLogger(typeof(AuthenticationResponse));

        [JsonProperty(Required = Required.Always)]
        public OperationHeader header { get; set; }
        [JsonProperty(Required = Required.Always)]
        public string fcParams { get; set; }
        [JsonProperty(Required = Required.Always)]
        public List<AuthenticatorSignAssertion> assertions { get; set; }
    }

    public class AuthenticatorSignAssertion
    {
        static readonly ILog m_Log = LogManager.GetLogger(typeof(AuthenticatorSignAssertion));

        private string m_AAID;
        private string m_KeyID;

        [JsonProperty(Required = Required.Always)]
        public string assertionScheme { get; set; }
        [JsonProperty(Required = Required.Always)]
        public string assertion { get; set; }
        

        public Extension[] exts { get; set; }

        [JsonIgnore]
        public string KeyID
        {
            // The cached value is used once it is set. While it is still null or empty, each read
            // runs Extract again, so a failed decode is retried on every access rather than
            // remembered.
            get
            {
                if (string.IsNullOrEmpty(this.m_KeyID) == true)
                {
                    this.Extract();
                }
                return this.m_KeyID;
            }
        }

        [JsonIgnore]
        public string Aaid
        {
            get
            {
                if (string.IsNullOrEmpty(this.m_AAID) == true)
                {
                    this.Extract();
                }
                return this.m_AAID;
            }
        }

        /// <summary>
        /// Decodes the base64url assertion as TLV and takes the single TAG_UAFV1_SIGNED_DATA value.
        /// It parses those bytes as a second TLV stream, storing the AAID as a string and the key
        /// ID re-encoded as base64url. Any exception is logged and swallowed, leaving the fields as
        /// they were.
        /// </summary>
        private void Extract()
        {
            try
            {
                TlvHelper tlvHelper = new TlvHelper(Utility.FromBase64UrlString(this.assertion), true);
                byte[] signedData;
                // If there are zero or several signed-data tags, only a debug message is logged,
                // and both Aaid and KeyID stay empty.
                if(tlvHelper.GetTagCount(Tag.TAG_UAFV1_SIGNED_DATA) == 1)
                {
                    signedData = tlvHelper.GetBytes(Tag.TAG_UAFV1_SIGNED_DATA);
                }
                else
                {
                    m_Log.Debug("Unknown TLV from assertion Data");
                    return;
                }
                TlvHelper signedDataTlv = new TlvHelper(signedData, false);
                m_AAID = signedDataTlv.GetString(Tag.TAG_AAID);
                // This runs after the AAID has been stored, so if reading the key ID throws, Aaid
                // is set while KeyID stays empty.
                m_KeyID = Utility.ToBase64UrlString(signedDataTlv.GetBytes(Tag.TAG_KEYID));
                m_Log.Debug($"Assertion AAID={m_AAID} KeyID={m_KeyID}");
            }
            catch (Exception ex)
            {
                m_Log.Error("Unable to decode the assertion data", ex);
            }
        }
    }
}
