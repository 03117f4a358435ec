/*
 * Feature tests for provisioning the sealed blobs of both authenticators, run against the shared
 * FeatureFixture and its backend. Every provisioner is built through InFolder, so its stored blob
 * lands in a folder the test picked. The tests cover blobs written at start, reloading from disk,
 * retrying once the backend is up, replacing a refused blob, and the certificate check on crafted
 * blob layouts.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Backend;
using BCAXInterface;
using FidoManager.Provisioning;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FidoManager.Tests
{
    [Collection("Feature")]
    public class ProvisioningTests
    {
        private const string APPLET_ENDPOINT = "/SPECloudService/v2/provisioning/applet";
        private const string ENCLAVE_ENDPOINT = "/SPECloudService/v2/provisioning/enclave";
        private readonly FeatureFixture m_Feature;

        public ProvisioningTests(FeatureFixture feature)
        {
            m_Feature = feature;
        }

        [Fact]
        public void StartProvisionsSealedDataForBothAuthenticators()
        {
            // The blob may not exist yet when the test begins, so WaitForBlob polls for it. The
            // stored token must pass FidoProvider's check and equal the provisioner's in-memory
            // data.
            string enclave = WaitForBlob(m_Feature.DataFolder, "FidoEnclave.blob");
            Assert.True(new FidoProvider().IsTokenValid(enclave));
            Assert.Equal(enclave, FidoBcaProvisioner.BlobData.SealedData);

            string applet = WaitForBlob(m_Feature.DataFolder, Constants.UafBlobFileName);
            // A second start loads the stored blob without asking the backend.
            var reloaded = InFolder(m_Feature.DataFolder, () => new FidoAppletProvisioner("http://127.0.0.1:1" + APPLET_ENDPOINT, FidoAppletWrapper.FIDO_PROTOCOL.UAF));
            reloaded.Initialize();
            Assert.Equal(applet, reloaded.BlobData.SealedData);
            Assert.True(reloaded.isCertificateValid(0));
        }

        [Fact]
        public void ProvisionOnDemandSucceedsOnceTheBackendIsBack()
        {
            // The current backend address is saved so the finally block can restore the variable
            // for later tests.
            string backendUrl = Provisioner.Provisioner.BackendServer;
            string url = "http://127.0.0.1:" + FeatureFixture.FreePort();
            Environment.SetEnvironmentVariable("PROVISIONING_BACKEND_URL", url);
            var backend = new ProvisioningBackend(url);
            try
            {
                var provisioner = InFolder(FeatureFixture.NewFolder(), () => new FidoAppletProvisioner(url + APPLET_ENDPOINT, FidoAppletWrapper.FIDO_PROTOCOL.UAF));
                // With no backend listening, Provision fails within the timeout and leaves
                // BlobData null. After Start, the same instance succeeds.
                Assert.False(provisioner.Provision(10000));
                Assert.Null(provisioner.BlobData);

                backend.Start();
                Assert.True(provisioner.Provision(10000));
                Assert.True(provisioner.isCertificateValid(0));
            }
            finally
            {
                backend.Stop();
                Environment.SetEnvironmentVariable("PROVISIONING_BACKEND_URL", backendUrl);
            }
        }

        [Fact]
        public void AStoredBlobTheDeviceRefusesStartsANewProvisioning()
        {
            string folder = FeatureFixture.NewFolder();
            // The folder starts with a stored blob that the device is expected to refuse.
            // Initialize should then provision again and overwrite the file, which the last assert
            // reads back.
            File.WriteAllText(Path.Combine(folder, "FidoEnclave.blob"), "{\"SealedData\":\"" + Convert.ToBase64String(new byte[48]) + "\"}");
            var provisioner = InFolder(folder, () => new FidoBcaProvisioner(m_Feature.BackendUrl + ENCLAVE_ENDPOINT));
            var done = new ManualResetEventSlim();
            provisioner.OnProvisioningComplete += success => done.Set();

            provisioner.Initialize();

            Assert.True(done.Wait(10000));
            Assert.True(provisioner.IsProvisioningComplete());
            Assert.True(new FidoProvider().IsTokenValid((string)JObject.Parse(File.ReadAllText(Path.Combine(folder, "FidoEnclave.blob")))["SealedData"]));
        }

        [Fact]
        public void CertificateCheckReadsTheBlobLayout()
        {
            var provisioner = InFolder(FeatureFixture.NewFolder(), () => new FidoAppletProvisioner(m_Feature.BackendUrl + APPLET_ENDPOINT, FidoAppletWrapper.FIDO_PROTOCOL.UAF));
            Assert.True(provisioner.Provision(10000));
            // The decoded blob holds a 32-bit certificate size at offset 52, and the certificate
            // itself sits at the end of the blob.
            byte[] blob = Convert.FromBase64String(provisioner.BlobData.SealedData);

            Assert.True(IsValid(provisioner, blob, 0));
            Assert.False(IsValid(provisioner, blob, 400));
            Assert.False(IsValid(provisioner, blob.Take(80).ToArray(), 0));
            Assert.False(IsValid(provisioner, WithSize(blob, 52, blob.Length), 0));

            byte[] expired = ExpiredCertificate();
            // For a blob of length L with size s, the first L - s bytes are kept, the expired
            // certificate is appended and offset 52 gets its length. The layout stays intact, so
            // only the dates make the check fail.
            byte[] withExpired = WithSize(blob.Take(blob.Length - BitConverter.ToInt32(blob, 52)).Concat(expired).ToArray(), 52, expired.Length);
            Assert.False(IsValid(provisioner, withExpired, 0));
        }

        private static bool IsValid(FidoAppletProvisioner provisioner, byte[] blob, int days)
        {
            typeof(FidoAppletProvisioner).GetProperty(nameof(FidoAppletProvisioner.BlobData))
                .SetValue(provisioner, new FidoAppletProvisioner.AuthenticatorBlobData { SealedData = Convert.ToBase64String(blob) });
            return provisioner.isCertificateValid(days);
        }

        private static byte[] WithSize(byte[] blob, int offset, int size)
        {
            byte[] copy = (byte[])blob.Clone();
            BitConverter.GetBytes(size).CopyTo(copy, offset);
            return copy;
        }

        private static byte[] ExpiredCertificate()
        {
            using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                var request = new CertificateRequest("CN=expired", key, HashAlgorithmName.SHA256);
                return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddYears(-2), DateTimeOffset.UtcNow.AddDays(-1)).RawData;
            }
        }

        private static string WaitForBlob(string folder, string name)
        {
            string path = Path.Combine(folder, name);
            // This polls up to 100 times at 100 ms each, about ten seconds. If the file never
            // appears, ReadAllText throws.
            for (int i = 0; i < 100 && !File.Exists(path); i++)
            {
                Thread.Sleep(100);
            }
            return (string)JObject.Parse(File.ReadAllText(path))["SealedData"];
        }

        /// <summary>
        /// Creates a provisioner whose blobs live in the given folder.
        /// </summary>
        private static T InFolder<T>(string folder, Func<T> create)
        {
            // Only construction runs under the swapped directory, and finally restores it even if
            // create throws. Later calls such as Initialize still find the chosen folder, so paths
            // are taken in the constructor.
            string previous = Constants.ProgramDataDirectory;
            Constants.ProgramDataDirectory = folder;
            try
            {
                return create();
            }
            finally
            {
                Constants.ProgramDataDirectory = previous;
            }
        }
    }
}
