// Stand-in for the Windows CNG key store, compiled into the library off Windows only: each named
// P-256 key is kept in a file of its own, as an ECC private key blob.
using System.IO;
using System.Linq;

namespace System.Security.Cryptography
{
    internal sealed class CngKey
    {
        private static readonly string m_Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "cng-keys");
        private readonly byte[] m_Blob;

        private CngKey(string name, byte[] blob)
        {
            UniqueName = name;
            m_Blob = blob;
        }

        public string UniqueName { get; }

        public static bool Exists(string name)
        {
            return File.Exists(PathOf(name));
        }

        public static CngKey Open(string name)
        {
            return new CngKey(name, File.ReadAllBytes(PathOf(name)));
        }

        public static CngKey Create(CngAlgorithm algorithm, string name, CngKeyCreationParameters parameters)
        {
            if (algorithm != CngAlgorithm.ECDsaP256)
            {
                throw new PlatformNotSupportedException(algorithm.Algorithm);
            }
            ECParameters key;
            using (var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                key = ecdsa.ExportParameters(true);
            }
            // BCRYPT_ECCPRIVATE_BLOB: magic "ECS2", key length, then X, Y and D.
            byte[] blob = "ECS2"u8.ToArray().Concat(BitConverter.GetBytes(32)).Concat(key.Q.X).Concat(key.Q.Y).Concat(key.D).ToArray();
            Directory.CreateDirectory(m_Folder);
            File.WriteAllBytes(PathOf(name), blob);
            return new CngKey(name, blob);
        }

        public byte[] Export(CngKeyBlobFormat format)
        {
            if (format != CngKeyBlobFormat.EccPrivateBlob)
            {
                throw new PlatformNotSupportedException(format.Format);
            }
            return (byte[])m_Blob.Clone();
        }

        private static string PathOf(string name)
        {
            return Path.Combine(m_Folder, string.Concat(name.Split(Path.GetInvalidFileNameChars())) + ".key");
        }
    }
}
