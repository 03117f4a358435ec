/*
 * Holds the accepted and disallowed authenticator criteria of a request and picks one
 * authenticator from those the ASM reports. IsWellFormed validates every criterion, which also
 * upper-cases their AAIDs and vendor IDs. Filter goes through the accepted criteria in order and,
 * for each one, finds the first reported authenticator that fits. It collects these hits, removes
 * any that a disallowed criterion matches, and returns the first one left. The private Matches
 * helpers each treat a null criterion member as no constraint. For Auth operations, Filter writes
 * key IDs onto the matched authenticator objects, which come from the ASM's own list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using FidoManager.Asm;
using System;
using System.Linq;

namespace FidoManager.Uaf.Client
{
    public class Policy
    {

        /// <summary>
        /// The outer array holds policy sets; Filter tries every criterion of every set on its own
        /// and does not require a whole inner set to match.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public MatchCriteria[][] accepted { get; set; }

        public List<MatchCriteria> disallowed { get; set; }

        static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger( typeof( Policy ) );

        /// <summary>
        /// Rejects a null or empty accepted array, then requires each inner criterion to pass
        /// IsAcceptedWellFormed and each disallowed criterion to pass IsWellFormed.
        /// </summary>
        public bool IsWellFormed()
        {
            if (accepted == null || accepted.Length == 0)
            {
                return false;
            }

            foreach (var match in accepted)
            {
                foreach( var m in match)
                { 
                    if (m.IsAcceptedWellFormed() == false)
                    {
                        return false;
                    }
                }
            }

            if (disallowed?.Count > 0)
            {
                foreach (var criteria in disallowed)
                {
                    if (criteria.IsWellFormed() == false)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private bool MatchesAaid(AuthenticatorMetaData auth, MatchCriteria m)
        {
            if (m.aaid == null)
            {
                return true;
            }
            else
            {
                // Exact, case-sensitive comparison against the authenticator's AAID.
                return m.aaid.Any(id => id == auth.AuthInfo.aaid);
            }
        }

        private bool MatchesAuthenticationAlgorithms(AuthenticatorMetaData auth, MatchCriteria m)
        {
            if (m.authenticationAlgorithms == null)
            {
                return true;
            }
            else
            {
                return m.authenticationAlgorithms.Any(z => z == auth.AuthInfo.authenticationAlgorithm);
            }
        }

        private bool MatchesAssertionSchemes(AuthenticatorMetaData auth, MatchCriteria m)
        {
            if (m.assertionSchemes == null)
            {
                return true;
            }
            else
            {
                return m.assertionSchemes.Any(a => a == auth.AuthInfo.assertionScheme);
            }
        }

        private bool MatchesVendorID(AuthenticatorMetaData auth, MatchCriteria m)
        {
            if (m.vendorID == null)
            {
                return true;
            }
            else
            {
                // A vendor ID matches when the authenticator's AAID begins with it; for example,
                // "ABCD" matches "ABCD#0001" but not "abcd#0001".
                return m.vendorID.Any(y => auth.AuthInfo.aaid.StartsWith(y));
            }
        }

        /// <summary>
        /// Exact equality matches outright. Otherwise, when neither value has any USER_VERIFY_ALL
        /// bit set, sharing at least one bit is enough, so a criterion naming two methods accepts
        /// an authenticator that offers either one.
        /// </summary>
        private bool MatchesUserVerification(AuthenticatorMetaData auth, MatchCriteria m)
        {
            if (m.userVerification == null)
            {
                return true;
            }
            else
            {
                if (m.userVerification == auth.AuthInfo.userVerification)
                {
                    return true;
                }
                else
                {
                    if( (m.userVerification & AuthnrCharactistics.USER_VERIFY_ALL) == 0 &&
                        (auth.AuthInfo.userVerification & AuthnrCharactistics.USER_VERIFY_ALL) == 0 )
                    {
                        if((m.userVerification & auth.AuthInfo.userVerification) != 0)
                        {
                            return true;
                        }
                    }

                    return false;
                }
            }
        }

        private bool MatchesKeyProtection(AuthenticatorMetaData auth, MatchCriteria m)
        {
            if (m.keyProtection == null)
            {
                return true;
            }
            else
            {
                // The null case has already returned, so match is the criterion's value, and any
                // shared bit is a match; for example, 0x0006 & 0x0002 = 2 passes, while 0x0001 &
                // 0x0002 = 0 fails.
                int match = m.keyProtection.HasValue ? (int)m.keyProtection : 0;

                if ((match & auth.AuthInfo.keyProtection) != 0)
                {
                    return true;
                }

                else
                    return false;
            }
        }

        private bool MatchesMatcherProtection(AuthenticatorMetaData auth, MatchCriteria m)
        {
            if (m.matcherProtection == null)
            {
                return true;
            }
            else
            {
                // Uses the same any-shared-bit rule as key protection.
                int match = m.matcherProtection.HasValue ? (int)m.matcherProtection : 0;

                if ((match & auth.AuthInfo.matcherProtection) != 0)
                {
                    return true;
                }

                else
                    return false;
            }
        }

        private bool MatchesAttachmentHint(AuthenticatorMetaData auth, MatchCriteria m)
        {
            if (m.attachmentHint == null)
            {
                return true;
            }
            else
            {
                // Exact equality, so a criterion holding several hint bits matches only an
                // authenticator that reports exactly those bits.
                return m.attachmentHint == auth.AuthInfo.attachmentHint;
            }
        }

        private bool MatchesTcDisplay(AuthenticatorMetaData auth, MatchCriteria m)
        {
            if (m.tcDisplay == null)
            {
                return true;
            }
            else
            {
                return m.tcDisplay == auth.AuthInfo.tcDisplay;
            }
        }

        private bool MatchesAttestationTypes(AuthenticatorMetaData auth, MatchCriteria m)
        {
            if (m.attestationTypes == null)
            {
                return true;
            }
            else
            {
                // Passes when at least one attestation type appears in both lists.
                return m.attestationTypes.Intersect(auth.AuthInfo.attestationTypes).ToList().Count > 0;
            }
        }

        private bool MatchesExtensions(AuthenticatorMetaData auth, MatchCriteria m)
        {
            if (m.exts == null)
            {
                return true;
            }
            else
            {
                // Passes when any requested extension id is among the authenticator's supported
                // IDs; only the disallowed check uses this helper.
                return m.exts.Any(ext => { return auth.AuthInfo.supportedExtensionIDs.Any(id => id == ext.id); } );
            }
        }

        /// <summary>
        /// Unlike MatchesExtensions, this defers to the authenticator's own check of the whole
        /// extension array.
        /// </summary>
        private bool MatchesKnownExtensions(AuthenticatorMetaData auth, MatchCriteria m)
        {
            if (m.exts == null)
            {
                return true;
            }
            else
            {
                return auth.AreExtensionsKnown(m.exts);
            }
        }

        /// <summary>
        /// Never passes once authenticatorVersion is set, so a criterion carrying it matches no
        /// authenticator wherever this helper is applied.
        /// </summary>
        private bool MatchesAuthenticatorVersion(AuthenticatorMetaData auth, MatchCriteria m)
        {
            if (m.authenticatorVersion == null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns NO_ERROR with the first remaining match in authenticatorMatch. It returns
        /// NO_SUITABLE_AUTHENTICATOR when there is no ASM or no match, and PROTOCOL_ERROR for an
        /// accepted criterion that has neither an aaid nor both schemes and algorithms. It returns
        /// KEY_DISAPPEARED_PERMANENTLY when an Auth criterion's key IDs fail HasKeyIds on its
        /// match.
        /// </summary>
        internal ErrorCode Filter(OperationHeader header, out AuthenticatorMetaData authenticatorMatch)
        {
            authenticatorMatch = null;
            List<AuthenticatorMetaData> matchingAuthenticatorList = new List<AuthenticatorMetaData>();
            AuthenticatorMetaData matchFound = null;

            IAsmCommunicator asmCom = AsmOrchestrator.GetAsmCommunicator();
            if(asmCom == null)
            {
                m_Log.Debug("Could not get instance of the ASM!");
                return ErrorCode.NO_SUITABLE_AUTHENTICATOR;
            }

            List<AuthenticatorMetaData> allAuthenticators = asmCom?.Authenticators;

            if (accepted != null)
            {
                // With an Auth header and no accepted criteria, a fingerprint authenticator
                // holding registrations for the appID is taken first and a silent one second.
                if (header.IsAuthOperation() && accepted.Length == 0)
                {
                    //return the first Fingerprint match, if we don't find one
                    //we will return back silent.
                    matchFound = allAuthenticators.FirstOrDefault(auth => auth.IsFingerPrintAuthenticator() && auth.HasRegistrations(header.appID));
                    if (matchFound == null)
                    {
                        matchFound = allAuthenticators.FirstOrDefault(auth => auth.IsSilentAuthenticator() && auth.HasRegistrations(header.appID));
                        if (matchFound == null)
                        {
                            m_Log.Debug("Any Authenticator requested: No Fingerprint or Silent authenticator Found : NO_SUITABLE_AUTHENTICATOR");
                            return ErrorCode.NO_SUITABLE_AUTHENTICATOR;
                        }
                    }

                    // Clears any KeyIDs that an earlier Auth filtering wrote onto this shared
                    // object.
                    matchFound.KeyIDs = null;
                    matchingAuthenticatorList.Add(matchFound);
                }

                //NOTE: accepted[n][m]n: if m > 1 then these are alternative policy
                //the FIDO UAF client MUST accept an authenticator if all policies in any of those policy sets is satisfied.
                //And n: represents lists of AcceptedList and MUST return back to the server the ones that will succesfully
                //match.
                foreach (var policy in accepted) // accepted is D2
                {
                    for(int i = 0; i < policy.Length; i++)
                    {
                        var criteria = policy[i];
                        m_Log.Debug(string.Format("Checking accepted {0}",criteria));

                        // AAID criteria are checked only on AAID, attachment hint and known
                        // extensions. IsAcceptedWellFormed keeps the other attribute members empty
                        // beside an aaid, except keyIDs, which are used below, and
                        // authenticatorVersion, which this branch ignores.
                        if (criteria.aaid != null && criteria.aaid.Count > 0)
                        {
                            matchFound = allAuthenticators.FirstOrDefault(auth => MatchesAaid(auth, criteria) &&
                                    MatchesAttachmentHint(auth, criteria) &&
                                    MatchesKnownExtensions(auth, criteria));
                            if (matchFound != null)
                            {
                                m_Log.Debug(String.Format("Match Found: {0}", matchFound.ToString()));
                            }
                        }
                        else if (criteria.assertionSchemes != null && criteria.assertionSchemes.Count > 0 &&
                                 criteria.authenticationAlgorithms != null && criteria.authenticationAlgorithms.Count > 0)
                        {
                            // Without an aaid, both assertionSchemes and authenticationAlgorithms
                            // must be non-empty to reach this branch, and every attribute helper
                            // must then pass.
                            matchFound = allAuthenticators.FirstOrDefault(auth =>
                                    MatchesAuthenticationAlgorithms(auth, criteria) &&
                                    MatchesAssertionSchemes(auth, criteria) &&
                                    MatchesVendorID(auth, criteria) &&
                                    MatchesUserVerification(auth, criteria) &&
                                    MatchesKeyProtection(auth, criteria) &&
                                    MatchesMatcherProtection(auth, criteria) &&
                                    MatchesAttachmentHint(auth, criteria) &&
                                    MatchesTcDisplay(auth, criteria) &&
                                    MatchesAttestationTypes(auth, criteria) &&
                                    MatchesKnownExtensions(auth, criteria) &&
                                    MatchesAuthenticatorVersion(auth, criteria)
                            );

                            if (matchFound != null)
                            {
                                m_Log.Debug(String.Format("Match Found: {0} based on AssertionScheme {1} and Authentication Algorithm {2}", matchFound.ToString(), matchFound.AuthInfo.assertionScheme, matchFound.AuthInfo.authenticationAlgorithm));
                            }
                        }
                        else
                        {
                            // Returns at once and drops the matches already collected from earlier
                            // criteria.
                            m_Log.Error("Accepted Match Criteria: Invalid");
                            return ErrorCode.PROTOCOL_ERROR;
                        }

                        // Under Auth, a hit must satisfy HasKeyIds for the criterion's key IDs, or
                        // the whole filter stops with KEY_DISAPPEARED_PERMANENTLY.
                        if (matchFound != null)
                        {
                            //check if the keyId is available to use, this is called internally as a part of Auth.
                            if (header.IsAuthOperation() && criteria.keyIDs != null && matchFound.HasKeyIds(criteria.keyIDs) == false)
                            {
                                m_Log.Debug("KeyId not found : KEY_DISAPPEARED_PERMANENTLY ");
                                return ErrorCode.KEY_DISAPPEARED_PERMANENTLY;
                            }

                            // Overwrites the authenticator's KeyIDs, null included; if several
                            // criteria hit the same authenticator, the key IDs of the last one
                            // remain.
                            if(header.IsAuthOperation())
                            {
                                //When sending an Auth request to an authenticator the Client should also send any keyID that were specified in the AcceptedPolicy
                                matchFound.KeyIDs = criteria.keyIDs;
                            }

                            //NOTE: it is fine to match more than one if we can, this is called internally from Auth
                            matchingAuthenticatorList.Add(matchFound);
                        }
                    }
                }

                // Runs only when accepted is non-null; at this point the list may hold the same
                // authenticator more than once.
                ApplyDisallowedPolicy( ref matchingAuthenticatorList );
            }
            else
            {
                m_Log.Debug("Policies or accepted policies are null");
            }

            // The list order follows the accepted criteria, so the earliest surviving hit wins;
            // for example, hits [A, B] with A disallowed yield B.
            if (matchingAuthenticatorList.Count == 0)
            {
                return ErrorCode.NO_SUITABLE_AUTHENTICATOR;
            }
            else
            {
                authenticatorMatch = matchingAuthenticatorList[0];
                m_Log.Debug(String.Format("Policy Match found {0}", authenticatorMatch));
                return ErrorCode.NO_ERROR;
            }
        }

        /// <summary>
        /// Each disallowed criterion removes every list entry it matches, duplicates of the same
        /// authenticator included.
        /// </summary>
        private void ApplyDisallowedPolicy( ref List<AuthenticatorMetaData > matchingAuthenticatorList )
        {
            // Does nothing when there are no disallowed criteria or no candidates.
            if (this.disallowed?.Count > 0 && matchingAuthenticatorList.Count > 0)
            {
                foreach (var criteria in this.disallowed)
                {
                    // A disallowed criterion applies only when both AAID and vendor ID fit. Key
                    // IDs, when given, must then pass HasKeyIds, and every other helper must pass
                    // too. The Where result is copied with ToList first, because removing entries
                    // while the query is still enumerating the list would throw
                    // InvalidOperationException.
                    m_Log.Debug(String.Format("Checking disallowed Criteria {0}", criteria.ToString()));
                    //same as above, but this is saying literally to disallow.

                    foreach (AuthenticatorMetaData removeAuth in matchingAuthenticatorList.Where(
                    auth => (MatchesAaid(auth, criteria) && MatchesVendorID(auth, criteria)) ?
                        ((criteria.keyIDs != null) ? auth.HasKeyIds(criteria.keyIDs) : true) &&
                        MatchesUserVerification(auth, criteria) &&
                        MatchesKeyProtection(auth, criteria) &&
                        MatchesMatcherProtection(auth, criteria) &&
                        MatchesAttachmentHint(auth, criteria) &&
                        MatchesTcDisplay(auth, criteria) &&
                        MatchesAuthenticationAlgorithms(auth, criteria) &&
                        MatchesAssertionSchemes(auth, criteria) &&
                        MatchesAttestationTypes(auth, criteria) &&
                        MatchesExtensions(auth, criteria) &&
                        MatchesAuthenticatorVersion(auth, criteria)
                        : false
                    ).ToList())
                    {
                        m_Log.Debug(String.Format("Disallowed : Removing {0}", removeAuth.ToString()));
                        // Remove drops the first equal entry; the snapshot lists each duplicate,
                        // so every copy is removed.
                        matchingAuthenticatorList.Remove(removeAuth);
                    }

                }
            }
        }

    }
}
