/*
 * Models a UAF deregistration message and checks its shape. Each entry's check validates its keyID
 * and aaid format. The request's check runs the header check, requires a non-empty list and checks
 * every entry. It then applies rules chosen by comparing the header's upv with 1.0 and 1.3.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FidoManager.Uaf.Client
{
    public class DeregisterAuthenticator
    {
        [JsonProperty(Required = Required.Always)]
        public string aaid { get; set; }
        [JsonProperty(Required = Required.Always)]
        public string keyID { get; set; }

        /// <summary>
        /// Blank fields skip their format test. A keyID must be valid base64url that decodes to 32
        /// to 2048 bytes. An aaid must be 9 characters of hex digits with a single '#' at index 4,
        /// like "8086#5002".
        /// </summary>
        public bool IsWellFormed()
        {
            try
            {
                if (String.IsNullOrWhiteSpace(keyID) == false)
                {
                    if (!Utility.IsValidBase64UrlString(keyID)) return false;
                    byte[] keyIDBytes = Utility.FromBase64UrlString(keyID);
                    if (keyIDBytes.Length < 32 || keyIDBytes.Length > 2048) return false;
                }
                if (String.IsNullOrWhiteSpace(aaid) == false)
                {
                    if (aaid.Length != 9 || !aaid.All(c => "0123456789abcdefABCDEF#".Contains(c)) ||
                        aaid.IndexOf("#") != 4 || aaid.Count(c => c == '#') != 1) return false;
                }
                // Upper-cases the stored aaid as a side effect, so "8086#500a" becomes
                // "8086#500A". A null aaid throws here, and the catch then returns false.
                aaid = aaid.ToUpper();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public override string ToString()
        {
            return String.Format(" DeregisterAuthenticator: aaid = {0} keyID = {1}", aaid, keyID);
        }
    }

    public class DeregistrationRequest
    {
        [JsonProperty(Required = Required.Always)]
        public OperationHeader header { get; set; }
        [JsonProperty(Required = Required.Always)]
        public List<DeregisterAuthenticator> authenticators { get; set; }

        public bool IsWellFormed()
        {
            if (header.IsWellFormed() == false) return false;

            if (authenticators?.Count == 0) return false;

            foreach (var ds in authenticators)
            {
                if (ds.IsWellFormed() == false) return false;
            }

            if (Version.VERSION_1_0.Compare(header.upv))
            {
                // V1.0 : Both keyID and aaid are expected
                foreach (var ds in authenticators)
                {
                    // Under 1.0 every entry needs both a non-blank aaid and a non-blank keyID.
                    if (String.IsNullOrWhiteSpace(ds.aaid) || ds.aaid.Length != 9) return false;
                    if (String.IsNullOrWhiteSpace(ds.keyID)) return false;
                }
            }
            else if (Version.VERSION_1_3.Compare(header.upv))
            {
                // Under 1.3 a single entry may leave both fields blank, but with two or more
                // entries no entry may.
                if (authenticators.Count > 1)
                {
                    if (authenticators.Any(x => String.IsNullOrWhiteSpace(x.aaid) && String.IsNullOrWhiteSpace(x.keyID)))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }

}
