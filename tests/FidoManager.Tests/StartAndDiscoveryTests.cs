/*
 * Feature tests of the running service's HTTP endpoints: stop and restart, discovery, ASM GetInfo
 * and the client's checkPolicy verdicts. All go through the shared fixture, so any test that stops
 * the feature must start it again for the others.
 */
using System.Linq;
using System.Net;
using FidoManager.CS;
using FidoManager.Resources;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FidoManager.Tests
{
    [Collection("Feature")]
    public class StartAndDiscoveryTests
    {
        private readonly FeatureFixture m_Feature;

        public StartAndDiscoveryTests(FeatureFixture feature)
        {
            m_Feature = feature;
        }

        [Fact]
        public void StopRemovesTheEndpointsAndStartRegistersThemAgain()
        {
            // Once stopped, the discover endpoint answers 404. Start must register it again, and
            // WaitForDiscovery blocks until it answers before later tests run.
            m_Feature.Feature.Stop();
            Assert.Equal(HttpStatusCode.NotFound, FeatureFixture.Post(FidoUafServicer.DISCOVER_EP, "").Status);

            Assert.True(m_Feature.Feature.Start());
            m_Feature.WaitForDiscovery();
        }

        [Fact]
        public void DiscoverAnswersBothAuthenticators()
        {
            var answer = FeatureFixture.PostJson(FidoUafServicer.DISCOVER_EP, "");

            Assert.Equal(0, (int)answer["errorCode"]);
            var authenticators = (JArray)answer["discoveryData"]["availableAuthenticators"];
            // Single fails if either AAID is missing or appears twice.
            var silent = authenticators.Single(a => (string)a["aaid"] == "8086#5002");
            var fingerprint = authenticators.Single(a => (string)a["aaid"] == "8086#5016");
            Assert.Equal(Resource.SilentAuthTitleText, (string)silent["title"]);
            Assert.True((bool)silent["isSecondFactorOnly"]);
            Assert.Equal(Resource.FingerprintAuthDescriptionText, (string)fingerprint["description"]);
            Assert.Equal(2, (int)fingerprint["userVerification"]);
        }

        [Fact]
        public void AsmGetInfoListsBothAuthenticators()
        {
            var response = FeatureFixture.Asm("GetInfo");

            Assert.Equal(0, (int)response["statusCode"]);
            var authenticators = (JArray)response["responseData"]["Authenticators"];
            Assert.Equal(new[] { "8086#5002", "8086#5016" }, authenticators.Select(a => (string)a["aaid"]).OrderBy(a => a));
            // Only the authenticator at index 1 is expected to report settings.
            Assert.True((bool)authenticators.Single(a => (int)a["authenticatorIndex"] == 1)["hasSettings"]);
        }

        [Theory]
        [InlineData("1.0", "8086#5016", FeatureFixture.Origin, 0)]
        [InlineData("2.0", "8086#5016", FeatureFixture.Origin, 4)]   // UNSUPPORTED_VERSION
        [InlineData("1.0", "8086#5016", "https://other.example", 7)] // UNTRUSTED_FACET_ID
        [InlineData("1.0", "8086#5016", null, 7)]
        [InlineData("1.0", "8086-5016", FeatureFixture.Origin, 6)]   // PROTOCOL_ERROR
        public void CheckPolicyAnswersTheClientsVerdict(string upv, string aaid, string origin, int errorCode)
        {
            var answer = FeatureFixture.PostJson(FidoUafServicer.CHECKPOLICY_EP, UafMessages.Reg(aaid, upv), origin);

            Assert.Equal(errorCode, (int)answer["errorCode"]);
        }

        [Fact]
        public void CheckPolicyRefusesAShortChallengeAndAMalformedBody()
        {
            // Both a challenge of four base64url characters and a body that is not JSON give error
            // code 6.
            var shortChallenge = UafMessages.Reg("8086#5016", challenge: "AAAA");
            Assert.Equal(6, (int)FeatureFixture.PostJson(FidoUafServicer.CHECKPOLICY_EP, shortChallenge)["errorCode"]);
            Assert.Equal(6, (int)FeatureFixture.PostJson(FidoUafServicer.CHECKPOLICY_EP, "{not json")["errorCode"]);
        }
    }
}
