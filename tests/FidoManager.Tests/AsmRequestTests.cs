/*
 * Sends ASM requests to the feature through the fixture's Asm helper and checks each response's
 * statusCode and responseData. Register returns a new key ID read back from its assertion, and
 * KeyIds lists the key IDs stored for this test's app ID. All classes in the Feature collection
 * share one running feature and data folder, so each test works under its own app ID and restores
 * any static setting it changes.
 */
using System;
using System.IO;
using System.Linq;
using FidoManager.Asm;
using System.Net;
using FidoManager.CS;
using FidoManager.Uaf.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FidoManager.Tests
{
    /// <summary>
    /// The ASM's JSON API through security/asmprocess.
    /// </summary>
    [Collection("Feature")]
    public class AsmRequestTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh app ID and never
        /// sees keys that other tests left in the shared data folder.
        /// </summary>
        private readonly string m_AppId = "https://asm.example/" + Guid.NewGuid();

        public AsmRequestTests(FeatureFixture feature)
        {
        }

        [Fact]
        public void InitAndUninitAnswer()
        {
            // Init and Uninit are plain call handlers, not ASM requests: their argument array
            // holds one JSON string, and both answer 200 with an empty result array.
            Assert.Equal((HttpStatusCode.OK, "[]"), FeatureFixture.Post(AsmWampCallHandlers.ASM_INIT, "[\"{}\"]"));
            Assert.Equal((HttpStatusCode.OK, "[]"), FeatureFixture.Post(AsmWampCallHandlers.ASM_UNINIT, "[\"{}\"]"));
        }

        /// <summary>
        /// For indices 0 and 1, the registered key must be the one that signs and the only one
        /// listed for this app ID, and the list must be empty once Deregister succeeds.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void RegisterAuthenticateListAndDeregister(ushort index)
        {
            string keyId = Register(index);

            var signed = FeatureFixture.Asm("Authenticate", index, new { appID = m_AppId, finalChallenge = "challenge" });
            Assert.Equal(0, (int)signed["statusCode"]);
            Assert.Equal(keyId, new AuthenticatorSignAssertion { assertion = (string)signed["responseData"]["assertion"] }.KeyID);

            Assert.Equal(new[] { keyId }, KeyIds(index));

            var removed = FeatureFixture.Asm("Deregister", index, new { appID = m_AppId, keyID = keyId });
            Assert.Equal(0, (int)removed["statusCode"]);
            Assert.Empty(KeyIds(index));
        }

        [Fact]
        public void OpenSettingsAnswersOnlyWhereTheAuthenticatorHasSettings()
        {
            // Index 1 answers 0, index 0 answers 1, and index 7 answers 11, the same code
            // GetRegistrations gets at that index in the next test.
            Assert.Equal(0, (int)FeatureFixture.Asm("OpenSettings", 1)["statusCode"]);
            Assert.Equal(1, (int)FeatureFixture.Asm("OpenSettings", 0)["statusCode"]);
            Assert.Equal(11, (int)FeatureFixture.Asm("OpenSettings", 7)["statusCode"]);
        }

        [Fact]
        public void RequestsOfAnotherVersionOrTypeAnswerAnError()
        {
            // Version 1.1 and the unknown request type Reboot both answer 1.
            Assert.Equal(1, (int)FeatureFixture.Asm("GetInfo", minor: 1)["statusCode"]);
            Assert.Equal(1, (int)FeatureFixture.Asm("Reboot")["statusCode"]);
            Assert.Equal(11, (int)FeatureFixture.Asm("GetRegistrations", 7)["statusCode"]);
        }

        [Fact]
        public void EachRequestStartsFromAnErrorResponse()
        {
            string keyId = Register(1);
            Assert.Equal(0, (int)FeatureFixture.Asm("Deregister", 1, new { appID = m_AppId, keyID = keyId })["statusCode"]);

            // After a successful Deregister, a Deregister without keyID and a Register without
            // username must both fail, and the failed Register must carry null responseData, so
            // nothing from the earlier success carries over.
            Assert.Equal(1, (int)FeatureFixture.Asm("Deregister", 1, new { appID = m_AppId })["statusCode"]);
            var malformed = FeatureFixture.Asm("Register", 1, new { appID = m_AppId, finalChallenge = "challenge" });
            Assert.Equal(1, (int)malformed["statusCode"]);
            Assert.Equal(JTokenType.Null, malformed["responseData"].Type);
        }

        [Fact]
        public void InputChecksRefuseIncompleteRequests()
        {
            // Each request lacks one needed field: Register has no finalChallenge, Authenticate's
            // transaction has empty content, and Deregister has no appID.
            Assert.Equal(1, (int)FeatureFixture.Asm("Register", 1, new { appID = m_AppId, username = "alice" })["statusCode"]);
            var withoutContent = new { appID = m_AppId, finalChallenge = "challenge", transaction = new[] { new { contentType = "text/plain", content = "" } } };
            Assert.Equal(1, (int)FeatureFixture.Asm("Authenticate", 1, withoutContent)["statusCode"]);
            Assert.Equal(1, (int)FeatureFixture.Asm("Deregister", 1, new { keyID = "AAAA" })["statusCode"]);
        }

        [Fact]
        public void TheRegistrationStoreWritesAgainAfterAFailedSave()
        {
            // The data folder is a static setting the whole collection shares, so it is saved here
            // and restored in finally.
            string dataFolder = Constants.ProgramDataDirectory;
            // The store's folder does not exist yet, so the first save fails.
            Constants.ProgramDataDirectory = FeatureFixture.NewFolder() + "later" + Path.DirectorySeparatorChar;
            try
            {
                var store = new PersistentData();
                store.Add(m_AppId, new byte[] { 1 }, "first", "8086#5016");
                Directory.CreateDirectory(Constants.ProgramDataDirectory);
                // This save runs once the folder exists, and both records must be found after
                // Unload, so the record whose save failed was kept.
                store.Add(m_AppId, new byte[] { 2 }, "second", "8086#5016");
                store.Unload();

                Assert.Equal(new[] { "first", "second" }, store.GetByAaid("8086#5016").Select(r => r.KeyId));
            }
            finally
            {
                Constants.ProgramDataDirectory = dataFolder;
            }
        }

        /// <summary>
        /// Registers alice for this test's app ID at the given index, requires status 0, and
        /// returns the key ID taken from the registration assertion.
        /// </summary>
        private string Register(ushort index)
        {
            var registered = FeatureFixture.Asm("Register", index, new { appID = m_AppId, username = "alice", finalChallenge = "challenge" });
            Assert.Equal(0, (int)registered["statusCode"]);
            return new AuthenticatorRegistrationAssertion { assertion = (string)registered["responseData"]["assertion"] }.KeyID;
        }

        private string[] KeyIds(ushort index)
        {
            var listed = FeatureFixture.Asm("GetRegistrations", index);
            Assert.Equal(0, (int)listed["statusCode"]);
            // SingleOrDefault throws if this app ID appears twice in appRegs; a missing entry
            // gives an empty array, which is how a removed last key shows.
            var app = ((JArray)listed["responseData"]["appRegs"]).SingleOrDefault(a => (string)a["appID"] == m_AppId);
            return app == null ? new string[0] : app["keyIDs"].Select(k => (string)k).ToArray();
        }
    }
}
