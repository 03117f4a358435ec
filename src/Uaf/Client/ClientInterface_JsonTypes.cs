/*
 * Defines the JSON shapes of a UAF operation header, final challenge parameters, channel binding,
 * a JWK public key and authenticator match criteria, read and written through Newtonsoft.Json
 * attributes. Members marked Required.Always make deserialization throw when they are absent from
 * the JSON. The IsWellFormed methods then check lengths and formats. MatchCriteria.IsWellFormed
 * also rewrites its aaid and vendorID entries in upper case, so validating a criterion changes it.
 * OperationHeader.Copy gives a new header with its own strings and version, but it shares the
 * extension array with the source.
 */
using FidoManager.Asm;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace FidoManager.Uaf.Client
{
    public class OperationHeader
    {
        /// <summary>
        /// upv and op must appear in the JSON or deserialization throws; IsWellFormed does not look
        /// at either of them.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public Version upv { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string op { get; set; }

        /// <summary>
        /// Defaults to empty so that a header read without appID passes the null check in
        /// IsWellFormed; an explicit JSON null is assigned as null and fails it.
        /// </summary>
        public string appID { get; set; } = string.Empty;

        public string serverData { get; set; }

        public Extension[] exts { get; set; }

        /// <summary>
        /// Accepts an appID of 0 to 512 characters and, when serverData is present, 1 to 1536
        /// characters; a null serverData or exts passes, but each extension present must pass its
        /// own check.
        /// </summary>
        public bool IsWellFormed()
        {
            if (appID == null || appID.Length > 512)
                return false;

            if (this.serverData != null)
            {
                if (this.serverData.Length == 0 || this.serverData.Length > 1536)
                    return false;
            }

            if (exts != null)
            {
                foreach (var ext in exts)
                {
                    if (ext.IsWellFormed() == false)
                        return false;
                }
            }
                    
            return true;
        }

        public bool IsRegOperation()
        {
            // Compares against the enum member's name by exact, case-sensitive string equality, so
            // "reg" or "REG" does not count as a registration.
            return op == Operation.Reg.ToString();
        }

        public bool IsAuthOperation()
        {
            return op == Operation.Auth.ToString();
        }

        public bool IsDeregOperation()
        {
            return op == Operation.Dereg.ToString();
        }

        /// <summary>
        /// Strings are copied into new instances and upv is rebuilt from its major and minor
        /// fields, while exts is assigned by reference, so a change to an extension object shows in
        /// both headers.
        /// </summary>
        internal OperationHeader Copy()
        {
            OperationHeader cp = this.MemberwiseClone() as OperationHeader;
            cp.op = string.Copy(this.op);
            if (this.appID != null)
            {
                cp.appID = string.Copy(this.appID);
            }
            if (this.serverData != null)
            {
                cp.serverData = string.Copy(this.serverData);
            }
            Version v = new Version();
            v.major = this.upv.major;
            v.minor = this.upv.minor;
            cp.upv = v;
            cp.exts = this.exts;
            return cp;
        }
    }

    /// <summary>
    /// Every member is required, so a JSON object missing any one of them fails to deserialize.
    /// </summary>
    public class FinalChallengeParams
    {
        [JsonProperty(Required = Required.Always)]
        public String appID { get; set; }

        [JsonProperty(Required = Required.Always)]
        public String challenge { get; set; }

        [JsonProperty(Required = Required.Always)]
        public String facetID { get; set; }

        [JsonProperty(Required = Required.Always)]
        public ChannelBinding channelBinding { get; set; }
    }

    /// <summary>
    /// Each ShouldSerialize method follows the Newtonsoft naming convention, so a null member is
    /// left out of the written JSON instead of appearing as null.
    /// </summary>
    public class ChannelBinding
    {
        public String serverEndPoint { get; set; }
        public bool ShouldSerializeserverEndPoint()
        {
            return serverEndPoint != null;
        }
        public String tlsServerCertificate { get; set; }
        public bool ShouldSerializetlsServerCertificate()
        {
            return tlsServerCertificate != null;
        }
        public String tlsUnique { get; set; }
        public bool ShouldSerializetlsUnique()
        {
            return tlsUnique != null;
        }
        public string cid_pubkey { get; set; }
        public bool ShouldSerializecid_pubkey()
        {
            return cid_pubkey != null;
        }

    }
    public class JwkKey
    {
        /// <summary>
        /// kty and crv default to EC and P-256, so only x and y need setting before writing;
        /// reading JSON still demands all four.
        /// </summary>
        public JwkKey()
        {
            this.kty = "EC";
            this.crv = "P-256";
        }

        [JsonProperty(Required = Required.Always)]
        public string kty { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string crv { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string x { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string y { get; set; }

    }

    public class MatchCriteria
    {
        public List<string> aaid { get; set; }

        [JsonConverter(typeof(StringToListConverter<List<string>>))]
        public List<string> vendorID { get; set; }

        public List<string> keyIDs { get; set; }

        public uint? userVerification { get; set; }

        public ushort? keyProtection { get; set; }

        public ushort? matcherProtection { get; set; }

        public uint? attachmentHint { get; set; }

        public ushort? tcDisplay { get; set; }

        public List<ushort> authenticationAlgorithms { get; set; }

        public List<string> assertionSchemes { get; set; }

        public List<ushort> attestationTypes { get; set; }

        public ushort? authenticatorVersion { get; set; }

        public Extension[] exts { get; set; }

        /// <summary>
        /// Rejects a criterion whose members are all null; an empty but non-null list counts as
        /// present, and its per-entry checks are then skipped.
        /// </summary>
        internal bool IsWellFormed()
        {
            if (this.aaid == null && this.vendorID == null && this.keyIDs == null &&
                this.userVerification == null && this.keyProtection == null && this.matcherProtection == null &&
                this.attachmentHint == null && this.tcDisplay == null && this.authenticationAlgorithms == null &&
                this.assertionSchemes == null && this.attestationTypes == null && this.authenticatorVersion == null && this.exts == null)
                return false;

            // force Upper case for all hex charactors in AAID
            if (this.aaid?.Count > 0)
            {
                for (int i = 0; i < this.aaid.Count; i++)
                {
                    string tmp_aaid = this.aaid[i];
                    if (string.IsNullOrWhiteSpace(tmp_aaid))
                        return false;

                    // An AAID must be exactly 9 characters of hex digits or '#', with a single '#'
                    // at index 4; "abcd#0001" passes and is stored as "ABCD#0001", while
                    // "abcd0001#" fails the index test.
                    if (tmp_aaid.Length != 9 || tmp_aaid.All(c => "0123456789abcdefABCDEF#".Contains(c)) == false)
                        return false;

                    if (tmp_aaid.IndexOf("#") != 4 || tmp_aaid.Count(c => c == '#') != 1)
                        return false;

                    // Writes the upper-cased value back into the caller's list, so it lines up
                    // with vendor IDs, which are upper-cased below and compared by case-sensitive
                    // StartsWith in Policy.
                    this.aaid[i] = tmp_aaid.ToUpper();
                }
            }

            // force Upper case for all hex charactors in vendorID
            if (this.vendorID?.Count > 0)
            {
                for (var i = 0; i < this.vendorID.Count; i++)
                {
                    var vid = this.vendorID[i];
                    // Each vendor ID must be exactly four hex digits; "ab1f" becomes "AB1F", the
                    // same form as the four characters before the '#' of an AAID.
                    if (vid == null || vid.Length != 4 || vid.All(c => "0123456789abcdefABCDEF".Contains(c)) == false)
                        return false;

                    this.vendorID[i] = vid.ToUpper();
                }
            }

            if (exts != null)
            {
                foreach (var ext in exts)
                {
                    if (ext.IsWellFormed() == false)
                        return false;
                }
            }
            if (keyIDs?.Count > 0)
            {
                foreach (var key_id in keyIDs)
                {
                    // Each key ID must be non-blank base64url text that decodes to 32 to 2048
                    // bytes; an unpadded 43-character string decodes to 32 bytes and passes.
                    if (string.IsNullOrWhiteSpace(key_id) || Utility.IsValidBase64UrlString(key_id) == false)
                        return false;

                    var b64Dec = Utility.FromBase64UrlString(key_id);
                    if (b64Dec.Length < 32 || b64Dec.Length > 2048)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Applies the extra rules for entries of Policy.accepted before the common checks. With a
        /// non-empty aaid, only keyIDs, attachmentHint, exts and authenticatorVersion may accompany
        /// it. Without an aaid, authenticationAlgorithms or assertionSchemes must be non-empty.
        /// </summary>
        internal bool IsAcceptedWellFormed()
        {
            if (this.aaid != null && this.aaid.Count > 0)
            {
                if ((this.vendorID != null && this.vendorID.Count > 0) ||
                     this.userVerification != null ||
                     this.keyProtection != null ||
                     this.matcherProtection != null ||
                     this.tcDisplay != null ||
                     (this.authenticationAlgorithms != null && this.authenticationAlgorithms.Count > 0) ||
                     (this.assertionSchemes != null && this.assertionSchemes.Count > 0) ||
                     (this.attestationTypes != null && this.attestationTypes.Count > 0)
                )
                {
                    return false;
                }
            }
            else
            {
                // An empty aaid list also lands here, so a criterion with [] as aaid and only a
                // vendorID is rejected.
                if ((this.authenticationAlgorithms == null || this.authenticationAlgorithms?.Count == 0 ) &&
                    (this.assertionSchemes == null || this.assertionSchemes?.Count == 0))
                {
                    return false;
                }
            }

            // Called last, so the upper-casing in IsWellFormed happens only after the combination
            // checks pass.
            return this.IsWellFormed();
        }

        /// <summary>
        /// Builds a one-line text of the non-null members for the debug logs in Policy; AAIDs and
        /// algorithms are separated by spaces and the other lists by commas.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder("MatchCriteria: ");
            if (this.aaid != null)
            {
                sb.Append("AAID [ ");
                foreach (var a in this.aaid)
                {
                    sb.Append($"{a} ");
                }
                sb.Append("]");
            }

            if (this.vendorID != null)
            {
                sb.Append("vendorID [ ");
                foreach (var a in this.vendorID)
                {
                    sb.Append($"{a}, ");
                }
                sb.Append("]");
            }

            if (this.keyIDs != null)
            {
                sb.Append("keyIDs [ ");
                foreach (var a in this.keyIDs)
                {
                    sb.Append($"{a}, ");
                }
                sb.Append("]");
            }
            if (this.authenticationAlgorithms != null)
            {
                sb.Append(" Authentication Algorithm [ ");
                foreach (var aa in this.authenticationAlgorithms)
                {
                    sb.Append($"{aa} ");
                }
                sb.Append("]");
            }

            if (this.assertionSchemes != null)
            {
                sb.Append(" AssertionScheme [ ");
                foreach (var aa in this.assertionSchemes)
                {
                    sb.Append($"{aa}, ");
                }
                sb.Append("]");
            }

            if (this.attestationTypes != null)
            {
                sb.Append(" attestationTypes [ ");
                foreach (var aa in this.attestationTypes)
                {
                    sb.Append($"{aa}, ");
                }
                sb.Append("]");
            }

            if (this.userVerification != null)
            {
                sb.Append($" userVerification {this.userVerification}");
            }

            if (this.keyProtection != null)
            {
                sb.Append($" keyProtection {this.keyProtection}");
            }

            if (this.matcherProtection != null)
            {
                sb.Append($" matcherProtection {this.matcherProtection}");
            }

            if (this.tcDisplay != null)
            {
                sb.Append($" tcDisplay {this.tcDisplay}");
            }

            if (this.attachmentHint != null)
            {
                sb.Append($" attachmentHint {this.attachmentHint}");
            }
            if (this.exts != null)
            {
                sb.Append(" exts [ ");
                foreach (var ex in this.exts)
                {
                    sb.Append($"{ex.id}, ");
                }
                sb.Append("]");
            }
            return sb.ToString();
        }
    }
}
