/*
 * Models a UAF registration request made of a header, a challenge, a username and a policy, and
 * checks it after deserialization; the username must arrive as a JSON string because of
 * StrictStringConverter.
 */
using Newtonsoft.Json;
using System;

namespace FidoManager.Uaf.Client
{

    public class RegistrationRequest
    {
        [JsonProperty(Required = Required.Always)]
        public OperationHeader header { get; set; }

        [JsonProperty(Required = Required.Always)]
        public String challenge { get; set; }

        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(StrictStringConverter))]
        public String username { get; set; }

        [JsonProperty(Required = Required.Always)]
        public Policy policy { get; set; }

        public bool IsWellFormed()
        {
            if( this.header.IsWellFormed() == false )
                return false;

            if (username == null || username.Length < 1 || username.Length > 128)
                return false;

            // The challenge must decode from base64url to 8 to 64 bytes; for example, 11
            // characters give 8 bytes.
            if (challenge == null || Utility.FromBase64UrlString(challenge).Length < 8 || Utility.FromBase64UrlString(challenge).Length > 64)
                return false;

            if (policy == null || policy.IsWellFormed() == false)
                return false;

            return true;
        }
    }
}
