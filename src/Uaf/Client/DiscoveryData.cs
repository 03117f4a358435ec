/*
 * Data shapes for UAF discovery. DiscoveryData lists the client's supported UAF versions, vendor,
 * version and available authenticators, and Json.NET requires each of these to be present and
 * non-null when reading. Each Authenticator record holds its identity, supported versions,
 * algorithm and characteristic masks.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FidoManager.Uaf.Client
{
    public class DiscoveryData
    {
        [JsonProperty(Required = Required.Always)]
        public Version[] supportedUAFVersions { get; set; }
        [JsonProperty(Required = Required.Always)]
        public string clientVendor { get; set; }
        [JsonProperty(Required = Required.Always)]
        public Version clientVersion { get; set; }
        [JsonProperty(Required = Required.Always)]
        public Authenticator[] availableAuthenticators { get; set; }
    }

    /// <summary>
    /// Authenticator fields are not marked required, so missing ones keep their defaults: null for
    /// references, zero for numbers and false for isSecondFactorOnly.
    /// </summary>
    public class Authenticator
    {
        public string title { get; set; }
        public string aaid { get; set; }
        public string description { get; set; }
        public Version[] supportedUAFVersions { get; set; }
        public string assertionScheme { get; set; }
        public UInt16 authenticationAlgorithm { get; set; }
        public List<UInt16> attestationTypes { get; set; }
        public UInt32 userVerification { get; set; }
        public UInt16 keyProtection { get; set; }
        public UInt16 matcherProtection { get; set; }
        public UInt32 attachmentHint { get; set; }
        public bool isSecondFactorOnly { get; set; }
        public UInt16 tcDisplay { get; set; }
        public string tcDisplayContentType { get; set; }
        public DisplayPNGCharacteristicsDescriptor[] tcDisplayPNGCharacteristics { get; set; }
        public string icon { get; set; }
        public string[] supportedExtensionIDs { get; set; }
        /// <summary>
        /// Example: title "T", description "D" and aaid "8086#5002" give "T : D : 8086#5002".
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0} : {1} : {2}", title, description, aaid);
        }
    }
}
