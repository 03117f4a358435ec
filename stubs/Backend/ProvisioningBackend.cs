// Stand-in for the provisioning backend. Routes, under /SPECloudService/v2:
//   GET  biorka/providers        {"publicKey": base64 SubjectPublicKeyInfo of the backend's P-256 key}
//   POST provisioning/enclave    SigmaInfo state 1: S1 = Na | device key (SPKI); answers S2 = Nb | HMAC(K, "S2" | Na | Nb)
//                                state 3: S3 = HMAC(K, "S3" | Na | Nb); answers S4 = secret | HMAC(K, "S4" | secret)
//                                K is SHA-256 of the ECDH secret of the two keys.
//   POST provisioning/applet     state 1: S1 as in stubs/native/fido_applet.c; answers S2
//                                state 3: M3; answers M4, carrying the applet's blob with an
//                                attestation certificate this backend issues, valid for a year.
// Each answer is computed from the message before it within one session; a message from no
// session or with a wrong proof is answered 400.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Backend
{
    public class ProvisioningBackend
    {
        private const string ROOT = "/SPECloudService/v2/";

        private class SigmaInfo
        {
            public string sessionid { get; set; }
            public int sessionstate { get; set; }
            public string data { get; set; }
        }

        private class Session
        {
            public byte[] Key;
            public byte[] DeviceNonce;
            public byte[] ServerNonce;
            public byte[] AppletId;
        }

        private readonly HttpListener m_Listener = new HttpListener();
        private readonly ECDiffieHellman m_ExchangeKey = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        private readonly ECDsa m_CaKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        private readonly X509Certificate2 m_Ca;
        private readonly ConcurrentDictionary<string, Session> m_Sessions = new ConcurrentDictionary<string, Session>();

        public ProvisioningBackend(string url)
        {
            m_Listener.Prefixes.Add(url.TrimEnd('/') + "/");
            var request = new CertificateRequest("CN=Provisioning backend stand-in CA", m_CaKey, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            m_Ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(10));
        }

        public void Start()
        {
            m_Listener.Start();
            Task.Run(Serve);
        }

        public void Stop()
        {
            m_Listener.Close();
        }

        private async Task Serve()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await m_Listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                object answer = null;
                if (path == ROOT + "biorka/providers")
                {
                    answer = new { publicKey = Convert.ToBase64String(m_ExchangeKey.PublicKey.ExportSubjectPublicKeyInfo()), providers = new[] { new { name = "FIDO" } } };
                }
                else if (path == ROOT + "provisioning/enclave" || path == ROOT + "provisioning/applet")
                {
                    var message = JsonConvert.DeserializeObject<SigmaInfo>(body);
                    bool applet = path.EndsWith("applet");
                    answer = message.sessionstate == 1 ? (applet ? AppletS2(message) : EnclaveS2(message)) : NextMessage(message, applet);
                }
                response.StatusCode = answer == null ? 400 : 200;
                if (answer != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                    response.ContentType = "application/json";
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is CryptographicException || e is ArgumentException || e is NullReferenceException)
            {
                response.StatusCode = 400;
            }
            response.Close();
        }

        private SigmaInfo NextMessage(SigmaInfo message, bool applet)
        {
            if (message.sessionstate != 3 || message.sessionid == null || !m_Sessions.TryRemove(message.sessionid, out Session session))
            {
                return null;
            }
            byte[] data = Convert.FromBase64String(message.data);
            if (applet)
            {
                if (!data.Take(8).SequenceEqual(Encoding.ASCII.GetBytes("FIDOAPM3")) || !data.Skip(8).SequenceEqual(AppletProof(session, "M3")))
                {
                    return null;
                }
                return Reply(session, 4, Cat(AppletProof(session, "M4"), AppletBlob(session.AppletId)));
            }
            if (!data.SequenceEqual(EnclaveProof(session.Key, "S3", session.DeviceNonce, session.ServerNonce)))
            {
                return null;
            }
            byte[] secret = RandomNumberGenerator.GetBytes(32);
            return Reply(session, 4, Cat(secret, EnclaveProof(session.Key, "S4", secret)));
        }

        private SigmaInfo EnclaveS2(SigmaInfo message)
        {
            byte[] s1 = Convert.FromBase64String(message.data);
            using (var device = ECDiffieHellman.Create())
            {
                device.ImportSubjectPublicKeyInfo(s1.Skip(32).ToArray(), out _);
                var session = new Session
                {
                    Key = m_ExchangeKey.DeriveKeyFromHash(device.PublicKey, HashAlgorithmName.SHA256),
                    DeviceNonce = s1.Take(32).ToArray(),
                    ServerNonce = RandomNumberGenerator.GetBytes(32)
                };
                return Reply(session, 2, Cat(session.ServerNonce, EnclaveProof(session.Key, "S2", session.DeviceNonce, session.ServerNonce)));
            }
        }

        private SigmaInfo AppletS2(SigmaInfo message)
        {
            byte[] s1 = Convert.FromBase64String(message.data);
            if (s1.Length != 104 || !s1.Take(8).SequenceEqual(Encoding.ASCII.GetBytes("FIDOAPS1")))
            {
                return null;
            }
            var session = new Session
            {
                DeviceNonce = s1.Skip(8).Take(32).ToArray(),
                AppletId = s1.Skip(40).Take(32).ToArray(),
                ServerNonce = RandomNumberGenerator.GetBytes(32)
            };
            return Reply(session, 2, Cat(session.ServerNonce, AppletProof(session, "S2")));
        }

        /// <summary>
        /// Answers the message of the given state, keeping the session for the next one.
        /// </summary>
        private SigmaInfo Reply(Session session, int state, byte[] data)
        {
            string id = Guid.NewGuid().ToString();
            if (state == 2)
            {
                m_Sessions[id] = session;
            }
            return new SigmaInfo { sessionid = id, sessionstate = state, data = Convert.ToBase64String(data) };
        }

        /// <summary>
        /// The applet's blob: an 80-byte header with the sizes of the applet certificate (offset 12),
        /// the chain (48), the attestation certificate (52), the CMAC certificate (56) and the
        /// signature (60), then those fields; the applet seals it.
        /// </summary>
        private byte[] AppletBlob(byte[] appletId)
        {
            using (var attestationKey = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                var request = new CertificateRequest("CN=FIDO UAF applet attestation", attestationKey, HashAlgorithmName.SHA256);
                byte[] attestation = request.Create(m_Ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(8)).RawData;
                byte[] header = new byte[80];
                Encoding.ASCII.GetBytes("FIDOBLOB").CopyTo(header, 0);
                BitConverter.GetBytes(1).CopyTo(header, 8);
                BitConverter.GetBytes(appletId.Length).CopyTo(header, 12);
                BitConverter.GetBytes(m_Ca.RawData.Length).CopyTo(header, 48);
                BitConverter.GetBytes(attestation.Length).CopyTo(header, 52);
                return Cat(header, appletId, m_Ca.RawData, attestation);
            }
        }

        private static byte[] AppletProof(Session session, string label)
        {
            return SHA256.HashData(Cat(session.DeviceNonce, session.ServerNonce, Encoding.ASCII.GetBytes(label)));
        }

        private static byte[] EnclaveProof(byte[] key, string label, params byte[][] parts)
        {
            return HMACSHA256.HashData(key, Cat(Encoding.ASCII.GetBytes(label), Cat(parts)));
        }

        private static byte[] Cat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }
    }
}
