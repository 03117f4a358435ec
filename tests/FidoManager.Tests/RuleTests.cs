/*
 * Unit-level rule tests for the UAF client and ASM helpers: TLV encoding, base64url, message
 * well-formedness, version negotiation and policy matching. Messages are built as JSON by
 * UafMessages and deserialized into UAFMessage through Message. Policies are matched against a
 * fixed Reg header at version 1.0, and Match returns the chosen AAID or null.
 */
using System;
using System.Collections.Generic;
using FidoManager.Asm;
using FidoManager.Uaf.Client;
using Newtonsoft.Json;
using Xunit;

namespace FidoManager.Tests
{
    [Collection("Feature")]
    public class RuleTests
    {
        public RuleTests(FeatureFixture feature)
        {
        }

        [Fact]
        public void TlvHelperParsesNestedAndRepeatedTagsAndRefusesShortBuffers()
        {
            // The inner TLV holds one 16-bit tag and two entries under the same tag. It is then
            // wrapped in a container tag, so the parse below must look into nested values.
            var inner = new TlvHelper();
            inner.Add(0x2808, (ushort)7);
            inner.Add(0x2801, new byte[] { 1 });
            inner.Add(0x2801, new byte[] { 2, 3 });
            var outer = new TlvHelper();
            outer.Add(0x3602, inner.ToBytes());

            var parsed = new TlvHelper(outer.ToBytes(), true);
            Assert.Equal(7, parsed.GetUint16(0x2808));
            Assert.Equal(2, parsed.GetTagCount(0x2801));
            Assert.Equal(new byte[] { 2, 3 }, parsed.GetBytes(0x2801, 1));
            // Repeated tags are indexed from zero. Index 1 is the second entry, and index 2 is
            // past the two present, which gives null rather than an exception.
            Assert.Null(parsed.GetBytes(0x2801, 2));

            Assert.Throws<FormatException>(() => new TlvHelper(new byte[] { 1, 2, 3 }));
            // The length field promises more bytes than follow, which is refused. A zero-length
            // value, as on the next line, round-trips unchanged.
            Assert.Throws<FormatException>(() => new TlvHelper(new byte[] { 1, 2, 9, 0, 5 }));
            Assert.Equal(new byte[] { 1, 2, 0, 0 }, new TlvHelper(new byte[] { 1, 2, 0, 0 }).ToBytes());
        }

        [Fact]
        public void Base64UrlHelpersUseTheUrlAlphabetWithoutPadding()
        {
            Assert.Equal("-_8", Utility.ToBase64UrlString(new byte[] { 0xfb, 0xff }));
            Assert.Equal(new byte[] { 0xfb, 0xff }, Utility.FromBase64UrlString("-_8"));
            Assert.True(Utility.IsValidBase64UrlString("-_8"));
            // The standard-alphabet form with padding is refused. Five characters cannot be valid
            // either, since a remainder of one character after groups of four encodes no whole
            // byte.
            Assert.False(Utility.IsValidBase64UrlString("+/8="));
            Assert.False(Utility.IsValidBase64UrlString("abcde"));
        }

        [Fact]
        public void UafMessageWellFormednessRules()
        {
            Assert.Equal(Operation.Reg, Message(UafMessages.Reg("8086#5016")).GetOperation());
            // Two entries with the same header are invalid, and so are entries that mix
            // operations.
            Assert.Equal(Operation.Invalid, Message(UafMessages.Body(new { header = UafMessages.Header("Reg") }, new { header = UafMessages.Header("Reg") })).GetOperation());
            Assert.Equal(Operation.Invalid, Message(UafMessages.Body(new { header = UafMessages.Header("Reg") }, new { header = UafMessages.Header("Auth", "1.3") })).GetOperation());
            // An unknown extra field makes the message invalid. Calling twice checks that the
            // verdict does not change between calls.
            var disguised = Message(UafMessages.Body(new { header = UafMessages.Header("Auth"), username = "alice" }));
            Assert.Equal(Operation.Invalid, disguised.GetOperation());
            Assert.Equal(Operation.Invalid, disguised.GetOperation());
            Assert.Equal(Operation.Invalid, Message(UafMessages.Body(new { header = UafMessages.Header("Delete") })).GetOperation());
        }

        [Fact]
        public void VersionNegotiationPicksTheHighestCommonVersion()
        {
            // The highest common version is 1.3, the second entry, so index is 1. A lone 1.1 is
            // unsupported, and an empty body is a protocol error.
            var both = Message(UafMessages.Body(new { header = UafMessages.Header("Reg", "1.0") }, new { header = UafMessages.Header("Reg", "1.3") }));
            Assert.Equal(ErrorCode.NO_ERROR, both.VersionNegotiatedMessage(out int index));
            Assert.Equal(1, index);

            var newer = Message(UafMessages.Body(new { header = UafMessages.Header("Reg", "1.1") }));
            Assert.Equal(ErrorCode.UNSUPPORTED_VERSION, newer.VersionNegotiatedMessage(out _));
            Assert.Equal(ErrorCode.PROTOCOL_ERROR, Message(UafMessages.Body()).VersionNegotiatedMessage(out _));

            var withoutAsmVersion = new Client.VersionPair { Upv = Uaf.Version.VERSION_1_0 };
            // A pair with no ASM version still compares equal to itself.
            Assert.Equal(0, withoutAsmVersion.CompareTo(withoutAsmVersion));
        }

        [Fact]
        public void PolicyMatchesByAaidAndUserVerificationAndHonoursDisallowed()
        {
            Assert.Equal("8086#5002", Match(new Policy { accepted = Accepted(new MatchCriteria { aaid = new List<string> { "8086#5002" } }) }));

            // This matches by user verification, algorithm and assertion scheme instead of by
            // AAID, and it picks the fingerprint authenticator.
            var fingerprint = new MatchCriteria { userVerification = 0x0006, authenticationAlgorithms = new List<ushort> { 1 }, assertionSchemes = new List<string> { "UAFV1TLV" } };
            Assert.Equal("8086#5016", Match(new Policy { accepted = Accepted(fingerprint) }));

            fingerprint.userVerification = 0x0402;
            Assert.Null(Match(new Policy { accepted = Accepted(fingerprint) }));

            // A disallowed entry wins over an accepted one for the same AAID.
            var disallowed = new Policy
            {
                accepted = Accepted(new MatchCriteria { aaid = new List<string> { "8086#5016" } }),
                disallowed = new List<MatchCriteria> { new MatchCriteria { aaid = new List<string> { "8086#5016" } } }
            };
            Assert.Null(Match(disallowed));

            // Newtonsoft reads the single-quoted JSON. A disallowed vendor ID removes every
            // accepted alternative here, because both AAIDs share it.
            var byVendor = JsonConvert.DeserializeObject<Policy>("{'accepted':[[{'aaid':['8086#5002']}],[{'aaid':['8086#5016']}]],'disallowed':[{'vendorID':'8086'}]}");
            Assert.Null(Match(byVendor));
        }

        private static MatchCriteria[][] Accepted(MatchCriteria criteria)
        {
            return new[] { new[] { criteria } };
        }

        private static string Match(Policy policy)
        {
            var header = new OperationHeader { op = "Reg", upv = Uaf.Version.VERSION_1_0 };
            return policy.Filter(header, out AuthenticatorMetaData match) == ErrorCode.NO_ERROR ? match.AuthInfo.aaid : null;
        }

        private static UAFMessage Message(string body)
        {
            return JsonConvert.DeserializeObject<UAFMessage>(body);
        }
    }
}
