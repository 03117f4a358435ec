using System;
using System.Linq;
using Newtonsoft.Json;

namespace FidoManager.Tests
{
    /// <summary>
    /// Builds the UAF messages a relying party's page would hand to the client.
    /// </summary>
    static class UafMessages
    {
        public const string AppId = FeatureFixture.Origin;

        public static string Challenge()
        {
            return Utility.ToBase64UrlString(Guid.NewGuid().ToByteArray());
        }

        public static object Header(string op, string upv = "1.0", string appId = AppId)
        {
            var version = upv.Split('.').Select(ushort.Parse).ToArray();
            return new { upv = new { major = version[0], minor = version[1] }, op, appID = appId };
        }

        public static object AaidPolicy(string aaid, string keyId = null)
        {
            return new { accepted = new[] { new[] { new { aaid = new[] { aaid }, keyIDs = keyId == null ? null : new[] { keyId } } } } };
        }

        /// <summary>
        /// The body of a client endpoint: a UAFMessage holding the array of protocol messages.
        /// </summary>
        public static string Body(params object[] messages)
        {
            return JsonConvert.SerializeObject(new { uafProtocolMessage = JsonConvert.SerializeObject(messages) });
        }

        public static string Reg(string aaid, string upv = "1.0", string challenge = null)
        {
            return Body(new { header = Header("Reg", upv), challenge = challenge ?? Challenge(), username = "alice", policy = AaidPolicy(aaid) });
        }

        public static string Auth(string aaid, string keyId, string upv = "1.0")
        {
            return Body(new { header = Header("Auth", upv), challenge = Challenge(), policy = AaidPolicy(aaid, keyId) });
        }

        public static string Dereg(string aaid, string keyId)
        {
            return Body(new { header = Header("Dereg"), authenticators = new[] { new { aaid, keyID = keyId } } });
        }

        /// <summary>
        /// A notify body: the response message the client answered and the server's result code.
        /// </summary>
        public static string Notify(string uafProtocolMessage, int code)
        {
            return JsonConvert.SerializeObject(new { uafProtocolMessage, additionalData = code });
        }
    }
}
