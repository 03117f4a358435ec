/*
 * Holds the registration response types and a converter that makes a JSON property accept only
 * string tokens. AuthenticatorRegistrationAssertion carries base64url assertion text and, on the
 * first read of Aaid or KeyID, parses it as nested TLV data to fill both values.
 */
using Newtonsoft.Json;
using System;
using System.Text;
using FidoManager.Asm;
using FidoManager.Extensions;

namespace FidoManager.Uaf.Client
{

    class StrictStringConverter : JsonConverter
    {
        readonly JsonSerializer m_DefaultSerializer = new JsonSerializer();

        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(string));
        }

        /// <summary>
        /// Accepts only a string token; a number such as 42, a boolean or a null throws
        /// JsonSerializationException instead of becoming text. A fresh default serializer reads
        /// the value, so the caller's settings are not used.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JsonToken tokenType = reader.TokenType;

            if (tokenType == JsonToken.String)
            {
                return m_DefaultSerializer.Deserialize(reader, objectType);
            }
            else
            {
                throw new JsonSerializationException(String.Format("Token \"{0}\" of type {1} was not a JSON string", reader.Value, reader.TokenType));
            }
        }

        /// <summary>
        /// With CanWrite false, Newtonsoft writes the property normally, so WriteJson is not
        /// reached.
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

    public class AuthenticatorRegistrationAssertion
    {
        private const int TAG_KEY_REGISTRATION_DATA = 0x3E03;
        private const int TAG_AAID = 0x2E0B;
        private const int TAG_KEYID = 0x2E09;

        static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(AuthenticatorRegistrationAssertion));
        /// <summary>
        /// A public field without attributes, so it is serialized and optional.
        /// </summary>
        public Extension[] exts;
        [JsonProperty(Required = Required.Always)]
        public String assertionScheme { get; set; }

        [JsonProperty(Required = Required.Always)]
        public String assertion { get; set; }

        public DisplayPNGCharacteristicsDescriptor[] tcDisplayPNGCharacteristics { get; set; }

        private string m_AAID;

        [JsonIgnore]
        public string Aaid
        {
            // Parses lazily, and parses again on each read while the value is still null or empty,
            // for instance after a failed decode.
            get
            {
                if (string.IsNullOrEmpty(m_AAID))
                {
                    this.Extract();
                }
                return m_AAID;
            }
        }

        private string m_KeyID;

        [JsonIgnore]
        public string KeyID
        {
            get
            {
                if (string.IsNullOrEmpty(m_KeyID))
                {
                    Extract();
                }
                return m_KeyID;
            }
        }

        /// <summary>
        /// Expects exactly one key registration data element in the outer TLV; otherwise it logs
        /// and leaves both values unset. Inside that element, the AAID is read as text and the key
        /// ID bytes are re-encoded as base64url. Any decoding exception is logged and swallowed.
        /// </summary>
        private void Extract()
        {
            try
            {
                TlvHelper tlvObj = new TlvHelper(Utility.FromBase64UrlString(assertion), true);
                byte[] keyRegistrationData;
                if (tlvObj.GetTagCount(TAG_KEY_REGISTRATION_DATA) == 1)
                {
                    keyRegistrationData = tlvObj.GetBytes(TAG_KEY_REGISTRATION_DATA, 0);
                }
                else
                {
                    m_Log.Debug("Unknown TLV from assertion Data");
                    return;
                }
                TlvHelper tlvObjAssertion = new TlvHelper(keyRegistrationData, false);
                m_AAID = tlvObjAssertion.GetString(TAG_AAID, 0);
                m_KeyID = tlvObjAssertion.GetBytes(TAG_KEYID, 0).ToBase64UrlString();
                m_Log.Debug(String.Format("Assertion AAID={0} KeyID={1}", m_AAID, m_KeyID));
            }
            catch (Exception ex)
            {
                m_Log.Error("Unable to decode the assertion data",ex);
            }
        }
    }

    public class RegistrationResponse
    {
        [JsonProperty(Required = Required.Always)]
        public OperationHeader header { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string fcParams { get; set; }

        /// <summary>
        /// assertions is a public field, which Newtonsoft still reads and writes, so
        /// Required.Always applies to it as well.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public AuthenticatorRegistrationAssertion[] assertions;
    }
}
