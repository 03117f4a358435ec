// Stand-in for the platform authenticators (a device): two UAF authenticators behind one TLV
// command interface, index 0 "8086#5002" (silent, applet-based) and index 1 "8086#5016"
// (fingerprint, enclave-based), and the device's side of the enclave provisioning exchange.
// Every answer is wrapped in the command's response tag. Registration keys live in this object,
// as an authenticator's live until it restarts; the sealing secret is kept in
// ~/.local/share/fido-provider/sealing.key, so stored sealed data stays valid across starts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BCAXInterface
{
    public class FidoProvider : IDisposable
    {
        private const ushort GETINFO_CMD = 0x3401, REGISTER_CMD = 0x3402, SIGN_CMD = 0x3403, DEREGISTER_CMD = 0x3404,
            OPEN_SETTINGS_CMD = 0x3406, CANCEL_CMD = 0x3408, RESPONSE = 0x0200;
        private const ushort KEYHANDLE = 0x2801, APPID = 0x2804, ACCESS_TOKEN = 0x2805, ATTESTATION_TYPE = 0x2807,
            STATUS_CODE = 0x2808, METADATA = 0x2809, ASSERTION_SCHEME = 0x280A, AUTH_INDEX = 0x280D, API_VERSION = 0x280E,
            ASSERTION = 0x280F, TRANSACTION_CONTENT = 0x2810, AUTHENTICATOR_INFO = 0x3811, REG_ASSERTION = 0x3E01,
            AUTH_ASSERTION = 0x3E02, KRD = 0x3E03, SIGNED_DATA = 0x3E04, SIGNATURE = 0x2E06, BASIC_SURROGATE = 0x3E08,
            KEYID = 0x2E09, FINAL_CHALLENGE = 0x2E0A, AAID = 0x2E0B, PUB_KEY = 0x2E0C, COUNTERS = 0x2E0D,
            ASSERTION_INFO = 0x2E0E, NONCE = 0x2E0F, TRANSACTION_HASH = 0x2E10, SEALED_DATA = 0x8086;
        private const ushort OK = 0, ACCESS_DENIED = 2, CMD_NOT_SUPPORTED = 6, PARAMS_INVALID = 8, BAD_KEY_BLOB = 1403, BAD_KEY_HANDLE = 1406;
        private const ushort HAS_SETTINGS = 0x10;

        private class Authenticator
        {
            public byte Index;
            public string Aaid;
            public bool Enclave;
            public ushort Options;
            public uint UserVerification;
            public ushort KeyProtection;
            public ushort MatcherProtection;
        }

        private class Key
        {
            public byte Index;
            public byte[] AccessToken;
            public string AppId;
            public ECDsa Signer;
            public byte[] KeyId;
            public uint SignCounter;
        }

        private static readonly Authenticator[] m_Authenticators =
        {
            new Authenticator { Index = 0, Aaid = "8086#5002", Options = 0x01, UserVerification = 0x0200, KeyProtection = 0x0008, MatcherProtection = 0x0004 },
            new Authenticator { Index = 1, Aaid = "8086#5016", Enclave = true, Options = HAS_SETTINGS | 0x40, UserVerification = 0x0002, KeyProtection = 0x0004, MatcherProtection = 0x0002 },
        };

        private static readonly string m_SecretFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fido-provider", "sealing.key");
        private readonly Dictionary<string, Key> m_Keys = new Dictionary<string, Key>();
        private ECDiffieHellman m_Exchange;
        private byte[] m_ExchangeKey;
        private byte[] m_Nonce;

        /// <summary>
        /// Answers one command TLV with the response TLV of the addressed authenticator.
        /// </summary>
        public byte[] ProcessCommand(byte[] command)
        {
            ushort tag = BitConverter.ToUInt16(command, 0);
            var args = Parse(command.Skip(4).ToArray());
            lock (m_Keys)
            {
                return Tlv((ushort)(tag | RESPONSE), Answer(tag, args));
            }
        }

        private byte[] Answer(ushort command, Dictionary<ushort, List<byte[]>> args)
        {
            if (command == GETINFO_CMD)
            {
                return Cat(Status(OK), Tlv(API_VERSION, new byte[] { 1 }), Cat(m_Authenticators.Select(Info).ToArray()));
            }
            if (command == CANCEL_CMD)
            {
                return Status(OK);
            }
            if (command != REGISTER_CMD && command != SIGN_CMD && command != DEREGISTER_CMD && command != OPEN_SETTINGS_CMD)
            {
                return Status(CMD_NOT_SUPPORTED);
            }
            var authenticator = m_Authenticators.FirstOrDefault(a => a.Index == Get(args, AUTH_INDEX)?.FirstOrDefault());
            if (authenticator == null)
            {
                return Status(PARAMS_INVALID);
            }
            switch (command)
            {
                case REGISTER_CMD:
                    return Register(authenticator, args);
                case SIGN_CMD:
                    return Sign(authenticator, args);
                case DEREGISTER_CMD:
                    foreach (var handle in m_Keys.Where(k => k.Value.Index == authenticator.Index).Select(k => k.Key).ToList())
                    {
                        m_Keys.Remove(handle);
                    }
                    return Status(OK);
                default:
                    return Status((authenticator.Options & HAS_SETTINGS) != 0 ? OK : CMD_NOT_SUPPORTED);
            }
        }

        private static byte[] Info(Authenticator a)
        {
            byte[] metadata = Cat(BitConverter.GetBytes(a.Options), new byte[] { 1 }, BitConverter.GetBytes(a.UserVerification),
                BitConverter.GetBytes(a.KeyProtection), BitConverter.GetBytes(a.MatcherProtection),
                BitConverter.GetBytes((ushort)0), BitConverter.GetBytes((ushort)1));
            return Tlv(AUTHENTICATOR_INFO, Cat(Tlv(AUTH_INDEX, new[] { a.Index }), Tlv(AAID, Encoding.ASCII.GetBytes(a.Aaid)),
                Tlv(METADATA, metadata), Tlv(ASSERTION_SCHEME, Encoding.ASCII.GetBytes("UAFV1TLV")),
                Tlv(ATTESTATION_TYPE, BitConverter.GetBytes(BASIC_SURROGATE))));
        }

        private byte[] Register(Authenticator authenticator, Dictionary<ushort, List<byte[]>> args)
        {
            byte[] finalChallenge = Get(args, FINAL_CHALLENGE);
            byte[] token = Get(args, ACCESS_TOKEN);
            if (finalChallenge == null || token == null)
            {
                return Status(PARAMS_INVALID);
            }
            if (!IsSealedDataValid(authenticator, Get(args, SEALED_DATA)))
            {
                return Status(BAD_KEY_BLOB);
            }
            var key = new Key
            {
                Index = authenticator.Index,
                AccessToken = token,
                AppId = Encoding.ASCII.GetString(Get(args, APPID) ?? new byte[0]),
                Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256),
                KeyId = RandomNumberGenerator.GetBytes(32)
            };
            byte[] handle = RandomNumberGenerator.GetBytes(32);
            m_Keys[Convert.ToBase64String(handle)] = key;

            ECParameters publicKey = key.Signer.ExportParameters(false);
            // Assertion info: authenticator version, authentication mode, signature algorithm,
            // public key encoding (ALG_KEY_ECC_X962_RAW).
            byte[] krd = Tlv(KRD, Cat(Tlv(AAID, Encoding.ASCII.GetBytes(authenticator.Aaid)),
                Tlv(ASSERTION_INFO, new byte[] { 1, 0, 1, 1, 0, 0, 1 }), Tlv(FINAL_CHALLENGE, finalChallenge),
                Tlv(KEYID, key.KeyId), Tlv(COUNTERS, new byte[8]),
                Tlv(PUB_KEY, Cat(new byte[] { 4 }, publicKey.Q.X, publicKey.Q.Y))));
            byte[] assertion = Tlv(REG_ASSERTION, Cat(krd, Tlv(BASIC_SURROGATE, Tlv(SIGNATURE, key.Signer.SignData(krd, HashAlgorithmName.SHA256)))));
            return Cat(Status(OK), Tlv(ASSERTION, assertion), Tlv(KEYHANDLE, handle));
        }

        private byte[] Sign(Authenticator authenticator, Dictionary<ushort, List<byte[]>> args)
        {
            byte[] handle = Get(args, KEYHANDLE);
            if (handle == null || !m_Keys.TryGetValue(Convert.ToBase64String(handle), out Key key) || key.Index != authenticator.Index)
            {
                return Status(BAD_KEY_HANDLE);
            }
            byte[] appId = Get(args, APPID) ?? new byte[0];
            if (!(Get(args, ACCESS_TOKEN) ?? new byte[0]).SequenceEqual(key.AccessToken) || Encoding.ASCII.GetString(appId) != key.AppId)
            {
                return Status(ACCESS_DENIED);
            }
            if (authenticator.Enclave && !IsSealedDataValid(authenticator, Get(args, SEALED_DATA)))
            {
                return Status(BAD_KEY_BLOB);
            }
            byte[] content = Get(args, TRANSACTION_CONTENT);
            key.SignCounter++;
            byte[] signedData = Tlv(SIGNED_DATA, Cat(Tlv(AAID, Encoding.ASCII.GetBytes(authenticator.Aaid)),
                Tlv(ASSERTION_INFO, new byte[] { 1, 0, 1, 1, 0 }), Tlv(NONCE, RandomNumberGenerator.GetBytes(8)),
                Tlv(FINAL_CHALLENGE, Get(args, FINAL_CHALLENGE) ?? new byte[0]),
                Tlv(TRANSACTION_HASH, content == null ? new byte[0] : SHA256.HashData(content)),
                Tlv(KEYID, key.KeyId), Tlv(COUNTERS, BitConverter.GetBytes(key.SignCounter))));
            byte[] assertion = Tlv(AUTH_ASSERTION, Cat(signedData, Tlv(SIGNATURE, key.Signer.SignData(signedData, HashAlgorithmName.SHA256))));
            return Cat(Status(OK), Tlv(ASSERTION, assertion), Tlv(KEYHANDLE, handle));
        }

        /// <summary>
        /// Enclave sealed data must carry this device's seal; an applet blob must hold its layout:
        /// an 80-byte header whose five sizes (offsets 12, 48, 52, 56, 60) fit in the blob.
        /// </summary>
        private static bool IsSealedDataValid(Authenticator authenticator, byte[] sealedData)
        {
            if (sealedData == null)
            {
                return false;
            }
            if (authenticator.Enclave)
            {
                return IsSealed(sealedData);
            }
            if (sealedData.Length <= 80)
            {
                return false;
            }
            var sizes = new[] { 12, 48, 52, 56, 60 }.Select(offset => (long)BitConverter.ToInt32(sealedData, offset)).ToArray();
            return sizes.All(size => size >= 0) && sizes[0] > 0 && sizes[1] > 0 && sizes[2] > 0 && 80 + sizes.Sum() <= sealedData.Length;
        }

        #region Enclave provisioning

        /// <summary>
        /// S1: a nonce and this device's exchange key (SubjectPublicKeyInfo), both bound to the
        /// server's key given as base64 SubjectPublicKeyInfo.
        /// </summary>
        public string GetS1(string serverPublicKey)
        {
            using (var server = ECDiffieHellman.Create())
            {
                server.ImportSubjectPublicKeyInfo(Convert.FromBase64String(serverPublicKey), out _);
                m_Exchange?.Dispose();
                m_Exchange = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
                m_ExchangeKey = m_Exchange.DeriveKeyFromHash(server.PublicKey, HashAlgorithmName.SHA256);
            }
            m_Nonce = RandomNumberGenerator.GetBytes(32);
            return Convert.ToBase64String(Cat(m_Nonce, m_Exchange.PublicKey.ExportSubjectPublicKeyInfo()));
        }

        /// <summary>
        /// S2 is the server's nonce and its proof; S3 is this device's proof. Null for a wrong proof.
        /// </summary>
        public string GetS3(string s2)
        {
            byte[] message = Convert.FromBase64String(s2);
            byte[] serverNonce = message.Take(32).ToArray();
            if (m_ExchangeKey == null || !Proof("S2", m_Nonce, serverNonce).SequenceEqual(message.Skip(32)))
            {
                return null;
            }
            return Convert.ToBase64String(Proof("S3", m_Nonce, serverNonce));
        }

        /// <summary>
        /// S4 is the provisioned secret and its proof; the answer is that secret sealed to this device.
        /// </summary>
        public string GetSealedData(string s4)
        {
            byte[] message = Convert.FromBase64String(s4);
            byte[] secret = message.Take(message.Length - 32).ToArray();
            if (m_ExchangeKey == null || !Proof("S4", secret).SequenceEqual(message.Skip(secret.Length)))
            {
                return null;
            }
            return Convert.ToBase64String(Cat(secret, HMACSHA256.HashData(SealingSecret(), Cat(Encoding.ASCII.GetBytes("SEAL"), secret))));
        }

        /// <summary>
        /// Accepts only sealed data this device produced.
        /// </summary>
        public bool IsTokenValid(string sealedData)
        {
            return IsSealed(Convert.FromBase64String(sealedData));
        }

        private static bool IsSealed(byte[] sealedData)
        {
            if (sealedData.Length <= 32)
            {
                return false;
            }
            byte[] secret = sealedData.Take(sealedData.Length - 32).ToArray();
            return HMACSHA256.HashData(SealingSecret(), Cat(Encoding.ASCII.GetBytes("SEAL"), secret)).SequenceEqual(sealedData.Skip(secret.Length));
        }

        private byte[] Proof(string label, params byte[][] parts)
        {
            return HMACSHA256.HashData(m_ExchangeKey, Cat(Encoding.ASCII.GetBytes(label), Cat(parts)));
        }

        private static byte[] SealingSecret()
        {
            lock (m_SecretFile)
            {
                if (!File.Exists(m_SecretFile))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(m_SecretFile));
                    File.WriteAllBytes(m_SecretFile, RandomNumberGenerator.GetBytes(32));
                }
                return File.ReadAllBytes(m_SecretFile);
            }
        }

        #endregion

        #region TLV

        private static byte[] Status(ushort code)
        {
            return Tlv(STATUS_CODE, BitConverter.GetBytes(code));
        }

        private static byte[] Tlv(ushort tag, byte[] value)
        {
            return Cat(BitConverter.GetBytes(tag), BitConverter.GetBytes((ushort)value.Length), value);
        }

        private static byte[] Cat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        private static byte[] Get(Dictionary<ushort, List<byte[]>> args, ushort tag)
        {
            return args.TryGetValue(tag, out var values) ? values[0] : null;
        }

        private static Dictionary<ushort, List<byte[]>> Parse(byte[] data)
        {
            var result = new Dictionary<ushort, List<byte[]>>();
            for (int i = 0; i + 4 <= data.Length;)
            {
                ushort tag = BitConverter.ToUInt16(data, i);
                int length = Math.Min(BitConverter.ToUInt16(data, i + 2), data.Length - i - 4);
                if (!result.TryGetValue(tag, out var values))
                {
                    result[tag] = values = new List<byte[]>();
                }
                values.Add(data.Skip(i + 4).Take(length).ToArray());
                i += 4 + length;
            }
            return result;
        }

        #endregion

        public void Dispose()
        {
            lock (m_Keys)
            {
                m_Keys.Clear();
            }
            m_Exchange?.Dispose();
        }
    }
}
