/*
 * Shared UAF data types that are serialized with Newtonsoft.Json. Extension and Transaction
 * validate their own fields in IsWellFormed. Version is a major.minor pair that offers value
 * equality through Compare and ordering through CompareTo. VersionComparer wraps that equality
 * with a matching hash so that versions can be used as keys in hashed collections.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using FidoManager.Asm;
using log4net;

namespace FidoManager.Uaf
{
    public class Extension
    {
        [JsonProperty(Required = Required.Always)]
        public string id { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string data { get; set; }

        [JsonProperty(Required = Required.Always)]
        public bool fail_if_unknown { get; set; }

        internal bool IsWellFormed()
        {
            if (string.IsNullOrWhiteSpace(this.id))
            {
                return false;
            }

            // IsNullOrWhiteSpace has already ruled out length 0, so in effect the id must be 1 to
            // 32 characters and not blank: a 33-character id fails.
            if (this.id.Length < 1 || this.id.Length > 32)
            {
                return false;
            }
            // Blank data skips the base64url check and is accepted, even though the property is
            // marked Required.Always for JSON.
            if (string.IsNullOrWhiteSpace(this.data) == false)
            {
                if (Utility.IsValidBase64UrlString(this.data) == false)
                {
                    return false;
                }
            }
            return true;
        }
    }

    public class DisplayPNGCharacteristicsDescriptor
    {
        public uint width { get; set; }
        public uint height { get; set; }
        public byte bitDepth { get; set; }
        public byte colorType { get; set; }
        public byte compression { get; set; }
        public byte filter { get; set; }
        public byte interlace { get; set; }
        public rgbPalletteEntry[] plte { get; set; }
    }

    public class rgbPalletteEntry
    {
        public ushort r { get; set; }
        public ushort g { get; set; }
        public ushort b { get; set; }
    }

    public class Transaction
    {
        [JsonProperty(Required = Required.Always)]
        public string contentType { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string content { get; set; }

        public DisplayPNGCharacteristicsDescriptor tcDisplayPNGCharacteristics { get; set; }
        public bool IsWellFormed()
        {
            // Plain text must be valid base64url that decodes to at most 200 bytes. A text/plain
            // entry with blank content does not enter this branch and ends at the final return
            // false.
            if (this.contentType == "text/plain" && string.IsNullOrWhiteSpace(this.content) == false)
            {
                if (Utility.IsValidBase64UrlString(this.content) == false)
                {
                    return false;
                }
                if (Utility.FromBase64UrlString(this.content).Length > 200)
                {
                    return false;
                }
                return true;
            }
            else if (this.contentType == "image/png")
            {
                if (this.tcDisplayPNGCharacteristics == null)
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(this.content)
                    || Utility.IsValidBase64UrlString(this.content) == false)
                {
                    return false;
                }

                return true;
            }

            // Any content type other than text/plain or image/png is rejected.
            return false;
        }
    }

    public class Version: IComparable<Version>
    {
        static public readonly Version VERSION_1_0 = new Version { major = 1, minor = 0 };
        static public readonly Version VERSION_1_2 = new Version { major = 1, minor = 2 };
        static public readonly Version VERSION_1_3 = new Version { major = 1, minor = 3 };

        [JsonProperty(Required = Required.Always)]
        public ushort major { get; set; }

        [JsonProperty(Required = Required.Always)]
        public ushort minor { get; set; }

        /// <summary>
        /// Checks value equality on major and minor only. A null argument gives false, and the same
        /// instance gives true without comparing fields.
        /// </summary>
        public bool Compare(Version v)
        {
            if (v == null)
            {
                return false;
            }
            if(object.ReferenceEquals(v, this))
            {
                return true;
            }
            return v.major == this.major && v.minor == this.minor;
        }

        /// <summary>
        /// Compares the current object with another object of the same type.
        /// </summary>
        /// <returns>
        /// A 32-bit signed integer that indicates the relative order of the objects being compared.
        /// </returns>
        /// <param name="other">An object to compare with this object.</param>
        public int CompareTo(Version other)
        {
            // Null ranks below every version. Major decides first, so 1.3 against 2.0 gives -1
            // whatever the minors are, and minor matters only when the majors are equal.
            if (other == null)
            {
                return 1;
            }
            if (other.major == this.major)
            {
                if (other.minor == this.minor)
                {
                    return 0;
                }
                else if (other.minor < this.minor)
                {
                    return 1;
                }
                else
                {
                    return -1;
                }
            }
            else if (other.major < this.major)
            {
                return 1;
            }
            else
            {
                return -1;
            }
        }
    }

    internal class VersionComparer : System.Collections.Generic.IEqualityComparer<Version>
    {
        public bool Equals(Version ver1, Version ver2)
        {
            if (ver1 == null && ver2 == null)
            {
                return true;
            }

            if (ver1 == null || ver2 == null)
            {
                return false;
            }

            if (ver1.Compare(ver2))
            {
                return true;
            }
            return false;
        }

        public int GetHashCode(Version obj)
        {
            // Major fills the upper 16 bits and minor the lower 16. Because both are ushort, each
            // distinct version gets a distinct hash: 1.2 gives 0x00010002.
            return (obj.major << 16) | obj.minor;
        }
    }
}
