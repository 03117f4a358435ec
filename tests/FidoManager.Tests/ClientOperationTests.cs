/*
 * Runs UAF client operations as a page at FeatureFixture.Origin would, posting the bodies that
 * UafMessages builds to the FidoUafServicer endpoints and reading errorCode and uafProtocolMessage
 * from each answer. Each consent question reads one console line, so Register swaps Console.In
 * first: the fingerprint AAID reads one line and the silent AAID two. A registration's key ID
 * feeds Authenticate, and Notify sends an answer's protocol message back with a result code. All
 * tests share one running feature and data folder, and some of them restart the feature or delete
 * its key files.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FidoManager.CS;
using FidoManager.Uaf;
using FidoManager.Uaf.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FidoManager.Tests
{
    /// <summary>
    /// The client's operations through the agent's endpoints, as a page would call them.
    /// </summary>
    [Collection("Feature")]
    public class ClientOperationTests
    {
        private const string SILENT = "8086#5002";
        private const string FINGERPRINT = "8086#5016";
        private readonly FeatureFixture m_Feature;

        public ClientOperationTests(FeatureFixture feature)
        {
            m_Feature = feature;
        }

        /// <summary>
        /// The fingerprint AAID runs at protocol version 1.0 and the silent one at 1.3, and each
        /// answers yes to every question.
        /// </summary>
        [Theory]
        [InlineData(FINGERPRINT, "y\n", "1.0")]
        [InlineData(SILENT, "y\ny\n", "1.3")]
        public void RegisterThenNotifyOkThenAuthenticateWithTheKeyId(string aaid, string consent, string upv)
        {
            var answer = Register(aaid, consent, upv);
            var registration = Registration(answer);
            var assertion = registration.assertions[0];
            Assert.Equal(aaid, assertion.Aaid);
            // fcParams is base64url JSON; its facetID must equal the Origin header that Post sent
            // and the agent passes to the endpoint.
            var finalChallenge = JObject.Parse(Encoding.UTF8.GetString(Utility.FromBase64UrlString(registration.fcParams)));
            Assert.Equal(FeatureFixture.Origin, (string)finalChallenge["facetID"]);
            Assert.Equal(32, Utility.FromBase64UrlString(assertion.KeyID).Length);

            // The OK notify named in the test, code 1200, must be accepted before the key is used.
            Assert.Equal(0, Notify(answer, 1200));

            var signed = Authenticate(aaid, assertion.KeyID);
            Assert.Equal(0, (int)signed["errorCode"]);
            // uafProtocolMessage is itself a JSON string holding an array of responses, so it is
            // parsed a second time.
            var signAssertion = JsonConvert.DeserializeObject<AuthenticationResponse[]>((string)signed["uafMessage"]["uafProtocolMessage"])[0].assertions[0];
            Assert.Equal(assertion.KeyID, signAssertion.KeyID);
            Assert.Equal(aaid, signAssertion.Aaid);
        }

        [Fact]
        public void DeregisterRemovesTheKey()
        {
            var assertion = Registration(Register(FINGERPRINT, "y\n")).assertions[0];

            var answer = FeatureFixture.PostJson(FidoUafServicer.PROCESSUAFOPERATION_EP, UafMessages.Dereg(FINGERPRINT, assertion.KeyID));

            Assert.Equal(0, (int)answer["errorCode"]);
            Assert.Equal((int)ErrorCode.KEY_DISAPPEARED_PERMANENTLY, (int)Authenticate(FINGERPRINT, assertion.KeyID)["errorCode"]);

            // A Dereg body with a 40-byte key ID, longer than the 32-byte IDs that registration
            // produces, must still pass the policy check.
            var longerKeyId = UafMessages.Dereg(FINGERPRINT, Utility.ToBase64UrlString(new byte[40]));
            Assert.Equal(0, (int)FeatureFixture.PostJson(FidoUafServicer.CHECKPOLICY_EP, longerKeyId)["errorCode"]);
        }

        [Fact]
        public void CancelAnswersFromTheAuthenticator()
        {
            var answer = FeatureFixture.PostJson(FidoUafServicer.PROCESSUAFOPERATION_EP, UafMessages.Body(new { header = UafMessages.Header("Cancel") }));

            Assert.Equal(0, (int)answer["errorCode"]);
        }

        [Fact]
        public void ThreeUnknownKeyNotifiesDeregisterTheKey()
        {
            var assertion = Registration(Register(FINGERPRINT, "y\n")).assertions[0];
            var signed = Authenticate(FINGERPRINT, assertion.KeyID);

            // The same sign answer is notified three times with 1481, the unknown-key code named
            // in the test. After two notifies the key still signs, and the third drops it, so the
            // successful sign between them does not reset the count.
            Assert.Equal(0, Notify(signed, 1481));
            Assert.Equal(0, Notify(signed, 1481));
            Assert.Equal(0, (int)Authenticate(FINGERPRINT, assertion.KeyID)["errorCode"]);
            Assert.Equal(0, Notify(signed, 1481));

            Assert.Equal((int)ErrorCode.KEY_DISAPPEARED_PERMANENTLY, (int)Authenticate(FINGERPRINT, assertion.KeyID)["errorCode"]);
        }

        [Fact]
        public void AnAuthenticatorRestartDropsTheStaleRegistration()
        {
            var assertion = Registration(Register(FINGERPRINT, "y\n")).assertions[0];
            // A stop and start stands for an authenticator restart; WaitForDiscovery polls until
            // discovery succeeds again before the old key is tried.
            m_Feature.Feature.Stop();
            Assert.True(m_Feature.Feature.Start());
            m_Feature.WaitForDiscovery();

            Assert.Equal((int)ErrorCode.KEY_DISAPPEARED_PERMANENTLY, (int)Authenticate(FINGERPRINT, assertion.KeyID)["errorCode"]);
            Assert.Equal((int)ErrorCode.KEY_DISAPPEARED_PERMANENTLY, (int)Authenticate(FINGERPRINT, assertion.KeyID)["errorCode"]);
        }

        [Fact]
        public void AnotherAccessTokenIsDenied()
        {
            var assertion = Registration(Register(FINGERPRINT, "y\n")).assertions[0];
            // Deleting the stored token key file must make signing with the earlier registration
            // answer AUTHENTICATOR_ACCESS_DENIED.
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "cng-keys", "Intel FIDO AsmToken.key"));

            Assert.Equal((int)ErrorCode.AUTHENTICATOR_ACCESS_DENIED, (int)Authenticate(FINGERPRINT, assertion.KeyID)["errorCode"]);
        }

        [Fact]
        public void ARefusedBlobIsReprovisionedAndTheSignRetried()
        {
            var assertion = Registration(Register(FINGERPRINT, "y\n")).assertions[0];
            // The device's new sealing secret makes the stored enclave blob invalid.
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fido-provider", "sealing.key"));

            // The sign must still succeed, and afterwards the provisioner's sealed blob must pass
            // the provider's check, so a new blob was provisioned during the sign.
            Assert.Equal(0, (int)Authenticate(FINGERPRINT, assertion.KeyID)["errorCode"]);
            Assert.True(new BCAXInterface.FidoProvider().IsTokenValid(Provisioning.FidoBcaProvisioner.BlobData.SealedData));
        }

        [Fact]
        public void AnUnacceptableAttestationNotifyDropsTheKeyAndProvisionsTheAppletAgain()
        {
            string blobPath = Path.Combine(m_Feature.DataFolder, Constants.UafBlobFileName);
            // The blob file appears some time after start, so the test waits up to 10 s for it;
            // SpinUntil returns false on timeout and the assertion fails.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(blobPath), 10000));
            string blob = File.ReadAllText(blobPath);
            var answer = Register(FINGERPRINT, "y\n");
            var assertion = Registration(answer).assertions[0];

            // An UnacceptableAttestation notify must drop the key and change the stored blob, and
            // the second SpinUntil waits for that change.
            Assert.Equal(0, Notify(answer, (int)UafStatusCode.UnacceptableAttestation));

            Assert.Equal((int)ErrorCode.KEY_DISAPPEARED_PERMANENTLY, (int)Authenticate(FINGERPRINT, assertion.KeyID)["errorCode"]);
            Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(blobPath) != blob, 10000));
        }

        [Fact]
        public async Task SessionChangeCancelsARegistrationAtItsConsentQuestion()
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // A pipe blocks on a missing line, while a StringReader returns null, which the
            // console consent takes as a timeout; so the second question stays open until
            // SessionChange.
            using (var lines = new AnonymousPipeServerStream(PipeDirection.Out))
            using (var input = new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, lines.ClientSafePipeHandle)))
            {
                Console.SetOut(output);
                Console.SetIn(input);
                // Only the first question gets an answer; the test then waits until the silent
                // authenticator question appears in the captured output.
                lines.Write(Encoding.ASCII.GetBytes("y\n"));
                var registration = Task.Run(() => FeatureFixture.PostJson(FidoUafServicer.PROCESSUAFOPERATION_EP, UafMessages.Reg(SILENT)));
                try
                {
                    Assert.True(SpinWait.SpinUntil(() => output.ToString().Contains("silent authenticator"), 10000));
                    m_Feature.Feature.SessionChange();

                    Assert.Equal((int)ErrorCode.USER_CANCELLED, (int)(await registration)["errorCode"]);
                }
                finally
                {
                    // The closed question's read is still pending: give it a line and let one more question take it.
                    lines.Write(Encoding.ASCII.GetBytes("n\n"));
                    // This question takes the n line and clears the pending read, so the next
                    // test's Console.In is read instead of this pipe.
                    new CommonLib.UserConsent().FidoEula();
                    Console.SetOut(console);
                }
            }
        }

        /// <summary>
        /// Traced through the console consent: n declines, y then n declines the second question,
        /// empty input reads null and counts as a timeout, and maybe is neither y nor n, which
        /// gives ERROR and so UNKNOWN.
        /// </summary>
        [Theory]
        [InlineData(FINGERPRINT, "n\n", ErrorCode.USER_CANCELLED)]
        [InlineData(SILENT, "y\nn\n", ErrorCode.USER_CANCELLED)]
        [InlineData(FINGERPRINT, "", ErrorCode.USER_NOT_RESPONSIVE)]
        [InlineData(FINGERPRINT, "maybe\n", ErrorCode.UNKNOWN)]
        public void ConsentAnswersDecideTheRegistration(string aaid, string consent, ErrorCode expected)
        {
            Assert.Equal((int)expected, (int)Register(aaid, consent)["errorCode"]);
        }

        private static JObject Register(string aaid, string consent, string upv = "1.0")
        {
            // Console.In must be replaced before the post, because each question reads from it
            // only when it is asked.
            Console.SetIn(new StringReader(consent));
            return FeatureFixture.PostJson(FidoUafServicer.PROCESSUAFOPERATION_EP, UafMessages.Reg(aaid, upv));
        }

        private static RegistrationResponse Registration(JObject answer)
        {
            Assert.Equal(0, (int)answer["errorCode"]);
            return JsonConvert.DeserializeObject<RegistrationResponse[]>((string)answer["uafMessage"]["uafProtocolMessage"])[0];
        }

        private static JObject Authenticate(string aaid, string keyId)
        {
            return FeatureFixture.PostJson(FidoUafServicer.PROCESSUAFOPERATION_EP, UafMessages.Auth(aaid, keyId));
        }

        private static int Notify(JObject answer, int code)
        {
            // Sends the server message of an earlier answer back with a result code and returns
            // the notify's errorCode.
            return (int)FeatureFixture.PostJson(FidoUafServicer.PROCESSUAFNOTIFYRESULT_EP, UafMessages.Notify((string)answer["uafMessage"]["uafProtocolMessage"], code))["errorCode"];
        }
    }
}
