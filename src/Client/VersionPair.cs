/*
 * Orders and matches pairs of versions: the Upv version always decides first, and the AsmVersion
 * only breaks a tie. VersionPair.CompareTo gives a total order for sorting. VersionPairComparer
 * lets a pair with no AsmVersion match any pair with the same Upv. Its hash is built only from
 * Upv, so pairs that match this way always share a hash bucket.
 */
using FidoManager.Uaf;

namespace FidoManager.Client
{
    internal class VersionPair : System.IComparable<VersionPair>
    {
        public Version Upv { get; set; }
        public Version AsmVersion { get; set; }

        public int CompareTo(VersionPair other)
        {
            if (other == null)
            {
                return 1;
            }

            int nRet = this.Upv.CompareTo(other.Upv);
            if (nRet == 0)
            {
                // A pair with no AsmVersion ranks below a pair of the same Upv that has one, as
                // Version ranks null, and equal to another with none.
                if (this.AsmVersion == null)
                {
                    return other.AsmVersion == null ? 0 : -1;
                }
                // A null other.AsmVersion reaches Version.CompareTo, which returns 1, so here the
                // pair that has an AsmVersion ranks higher.
                return this.AsmVersion.CompareTo(other.AsmVersion);
            }
            return nRet;
        }
    }

    internal class VersionPairComparer : System.Collections.Generic.IEqualityComparer<VersionPair>
    {
        public bool Equals(VersionPair vp1, VersionPair vp2)
        {
            if (vp1 == null && vp2 == null)
            {
                return true;
            }

            if (vp1 == null || vp2 == null)
            {
                return false;
            }

            if (vp1.Upv.Compare(vp2.Upv) == true)
            {
                // A missing AsmVersion on either side acts as a wildcard: with equal Upv, 1.0 with
                // no AsmVersion matches 1.0 with AsmVersion 1.2.
                if (vp1.AsmVersion == null || vp2.AsmVersion == null)
                {
                    return true;
                }

                if (vp1.AsmVersion.Compare(vp2.AsmVersion) == true)
                {
                    return true;
                }
            }
            return false;
        }

        public int GetHashCode(VersionPair obj)
        {
            // Upv major goes in the high 16 bits and minor in the low bits, so Upv 1.2 hashes to
            // 0x10002. AsmVersion is left out so that wildcard matches in Equals hash alike.
            return ((obj.Upv.major << 16) | obj.Upv.minor);
        }
    }
}
