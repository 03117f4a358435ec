/*
 * Acts as the UAF client layer: it takes discovery, policy-check, register, authenticate,
 * deregister, notify and cancel requests, checks them, and forwards them to the communicator
 * returned by Asm.AsmOrchestrator.GetAsmCommunicator(). It then maps ASM status codes back to
 * client error codes. Most operations first resolve a facet ID by comparing the caller's web
 * origin with the request's appID; for an HTTPS appID whose host differs, they fetch a
 * trusted-facets list over HTTP. Register and Authenticate then let the request policy's Filter
 * pick one authenticator. They build a base64url final challenge from appID, challenge, facet ID
 * and a new channel binding, and hand it to the ASM. One shared instance, created lazily, holds
 * the open consent dialog during Register and a per-key counter used by NotifyResult.
 */
using System;
using log4net;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace FidoManager.Client
{
   using Client = FidoManager.Uaf.Client;

    /// <summary>
    /// Single shared object serving both IOrchestrator and IClient; GetOrchestrator creates it and
    /// GetUafClient only reads it.
    /// </summary>
    class ClientOrchestrator : IOrchestrator, IClient
   {
      /// <summary>
      /// Stays null until GetOrchestrator is first called; GetUafClient returns it as is.
      /// </summary>
      static ClientOrchestrator m_Instance = null;
      private static readonly ILog m_Log = LogManager.GetLogger(typeof(ClientOrchestrator));
      /// <summary>
      /// Private, so instances come only from GetOrchestrator; seeds FC_Version_Set with two pairs,
      /// protocol 1.3 first and then 1.0, both paired with ASM version 1.2.
      /// </summary>
      private ClientOrchestrator()
      {
         FC_Version_Set = new List<VersionPair>()
            {
                new VersionPair()
                {
                   Upv = Uaf.Version.VERSION_1_3,
                   AsmVersion = Uaf.Version.VERSION_1_2
                },
                new VersionPair()
                {
                   Upv = Uaf.Version.VERSION_1_0,
                   AsmVersion = Uaf.Version.VERSION_1_2
                }
            };
      }

      /// <summary>
      /// Creates the shared instance on the first call and returns that same instance on every
      /// later call.
      /// </summary>
      internal static IOrchestrator GetOrchestrator()
      {
         if (m_Instance == null)
         {
            m_Instance = new ClientOrchestrator();
         }
         return m_Instance;
      }

      /// <summary>
      /// Never creates the instance, so it yields null until GetOrchestrator has run at least once.
      /// </summary>
      internal static IClient GetUafClient()
      {
         return m_Instance;
      }
      /// <summary>
      /// Does nothing, like Uninitialize below; each request fetches the ASM communicator when it
      /// needs it.
      /// </summary>
      public void InitializeAsync()
      {
      }
      public void Uninitialize()
      {

      }
      /// <summary>
      /// Throws NotImplementedException, as Resume does, so callers cannot use suspend or resume.
      /// </summary>
      public void Suspend()
      {
         throw new NotImplementedException();
      }
      public void Resume()
      {
         throw new NotImplementedException();
      }

      /// <summary>
      /// Set only while Register shows the EULA and consent prompts; Register's finally block sets
      /// it back to null on every exit.
      /// </summary>
      CommonLib.UserConsent m_UserConsent = null;
      /// <summary>
      /// Maps a key ID to how many key-orphaning authentication results NotifyResult has seen for
      /// it. The third hit removes the entry and deregisters the key. The whole map is cleared when
      /// NotifyResult gets an invalid or user-cancel code.
      /// </summary>
      Dictionary<string, uint> m_NotifyResults = new Dictionary<string, uint>();
      /// <summary>
      /// Pairs of supported protocol version and ASM version, newest protocol first.
      /// </summary>
      public List<VersionPair> FC_Version_Set { get; set; }
      /// <summary>
      /// Advertises UAF 1.3 and 1.0 and fills availableAuthenticators from the ASM GetInfo result.
      /// The out parameter receives the DiscoveryData before the ASM is contacted. On failure paths
      /// availableAuthenticators is left null.
      /// </summary>
      public Client.ErrorCode Discover(out Client.DiscoveryData discoveryData)
      {
         Client.DiscoveryData myDiscoveryData = new Client.DiscoveryData()
         {
            supportedUAFVersions = new Uaf.Version[]{ Uaf.Version.VERSION_1_3, Uaf.Version.VERSION_1_0},
            clientVendor = "Intel",
            clientVersion = Uaf.Version.VERSION_1_0,
            availableAuthenticators = null
         };
         // Assigned before any early return, so the out parameter is set on every path, including
         // the exception path.
         discoveryData = myDiscoveryData;
         // Replaced on the success branch and the ASM-failure branch, and set again to UNKNOWN if
         // an exception is caught.
         Client.ErrorCode symRet = Client.ErrorCode.UNKNOWN;
         try
         {
            Asm.IAsmCommunicator asmCommunicator = Asm.AsmOrchestrator.GetAsmCommunicator();

            // Without a communicator nothing can be listed, so discovery reports
            // NO_SUITABLE_AUTHENTICATOR.
            if (asmCommunicator == null)
            {
               m_Log.Error("Unable to connect to Fido Authenticator");
               return Client.ErrorCode.NO_SUITABLE_AUTHENTICATOR;
            }
            Uaf.Asm.GetInfoOut asmGetInfoOut;


            Uaf.Asm.StatusCode asmRet = asmCommunicator.GetInfo(out asmGetInfoOut);
            if (asmRet == Uaf.Asm.StatusCode.UAF_ASM_STATUS_OK)
            {
               // A GetInfo status of OK with a null or empty list still leaves nothing to offer,
               // so it is treated like a missing ASM.
               if (asmGetInfoOut.Authenticators == null || asmGetInfoOut.Authenticators.Count == 0)
               {
                  //no authenticator found
                  m_Log.Debug("No Authenticators found");
                  return Client.ErrorCode.NO_SUITABLE_AUTHENTICATOR;
               }

               m_Log.Debug(string.Format("GetInfoOut has {0} Authenticators ", asmGetInfoOut.Authenticators.Count));

               // Sized to the ASM list so each ASM entry maps to the array slot at the same
               // position.
               myDiscoveryData.availableAuthenticators = new Client.Authenticator[asmGetInfoOut.Authenticators.Count];

               uint index = 0;
               foreach (Uaf.Asm.AuthenticatorInfo authenticatorInfo in asmGetInfoOut.Authenticators)
               {
                  //support version 1.0 for auths to be discoverd as we do support 1.3
                  m_Log.Debug(string.Format("Adding Authenticator AAID {0} to DiscoveryData ", authenticatorInfo.aaid));

                  // Every field is copied unchanged except supportedUAFVersions, which is set to
                  // the same fixed pair the client advertises, whatever the ASM reported.
                  myDiscoveryData.availableAuthenticators[index] = new Client.Authenticator
                  {
                     title = authenticatorInfo.title,
                     aaid = authenticatorInfo.aaid,
                     description = authenticatorInfo.description,
                     assertionScheme = authenticatorInfo.assertionScheme,
                     authenticationAlgorithm = authenticatorInfo.authenticationAlgorithm,
                     attestationTypes = authenticatorInfo.attestationTypes,
                     userVerification = authenticatorInfo.userVerification,
                     keyProtection = authenticatorInfo.keyProtection,
                     matcherProtection = authenticatorInfo.matcherProtection,
                     attachmentHint = authenticatorInfo.attachmentHint,
                     isSecondFactorOnly = authenticatorInfo.isSecondFactorOnly,
                     tcDisplay = authenticatorInfo.tcDisplay,
                     tcDisplayContentType = authenticatorInfo.tcDisplayContentType,
                     tcDisplayPNGCharacteristics = authenticatorInfo.tcDisplayPNGCharacteristics,
                     icon = authenticatorInfo.icon,
                     supportedExtensionIDs = authenticatorInfo.supportedExtensionIDs,
                     supportedUAFVersions = new Uaf.Version[]{ Uaf.Version.VERSION_1_3, Uaf.Version.VERSION_1_0},
                  };
                  index++;
               }

               symRet = Client.ErrorCode.NO_ERROR;
            }
            else
            {
               m_Log.ErrorFormat("Discover: ASM GetInfo failure: {0}", asmRet);
               // Non-OK statuses are translated; for example UAF_ASM_STATUS_ACCESS_DENIED becomes
               // AUTHENTICATOR_ACCESS_DENIED, and UAF_ASM_STATUS_ERROR becomes UNKNOWN.
               symRet = ToClientErrorCode(asmRet);
            }
         }
         catch (Exception exception)
         {
            // Any exception, including one thrown by GetInfo, is logged and turned into UNKNOWN.
            m_Log.Debug("Exception Procesing Discover Request", exception);
            symRet = Client.ErrorCode.UNKNOWN;
         }

         return symRet;
      }

      /// <summary>
      /// Runs the checks of a real operation without contacting the ASM or the user. It detects the
      /// operation and picks the request element at the index VersionNegotiatedMessage returns. It
      /// then tests well-formedness, the facet ID, the policy filter and the extensions. Any
      /// exception becomes PROTOCOL_ERROR.
      /// </summary>
      public Client.ErrorCode CheckPolicy(Client.UAFMessage uafMessage, string webOrigin)
      {
         // Receives the metadata of the authenticator the policy filter selects; it is used here
         // only for the extension check.
         Asm.AuthenticatorMetaData meta = null;
         try
         {
            Client.Operation operation = uafMessage.GetOperation();
            switch (operation)
            {
               case Client.Operation.Reg:
                  // The message holds a JSON array of requests; a shape that does not match throws
                  // JsonSerializationException, which is caught below as PROTOCOL_ERROR.
                  Client.RegistrationRequest[] regRequests = JsonConvert.DeserializeObject<Client.RegistrationRequest[]>(uafMessage.uafProtocolMessage);
                  if (regRequests != null)
                  {
                     //get the version which the client support.
                     int result = 0;
                     // On success, result holds the index of the array element whose version this
                     // client supports; a failure code is passed straight back to the caller.
                     Client.ErrorCode regVersionErrCode = uafMessage.VersionNegotiatedMessage(out result);
                     if (regVersionErrCode != Client.ErrorCode.NO_ERROR)
                     {
                        return regVersionErrCode;
                     }
                     // An index past the end of the array throws, and the general catch turns that
                     // into PROTOCOL_ERROR.
                     var regRequest = regRequests[result];
                     if (regRequest != null)
                     {
                        if (regRequest.IsWellFormed() == false)
                        {
                           return Client.ErrorCode.PROTOCOL_ERROR;
                        }
                        string facetId = null;
                        // The facet ID only proves the web origin may act for the appID and is not
                        // used further. If the appID is empty, ObtainFacetId writes the trimmed
                        // origin into this parsed header, which is then discarded.
                        Client.ErrorCode symRet = ObtainFacetId(regRequest.header, webOrigin, out facetId);
                        if (symRet != Client.ErrorCode.NO_ERROR)
                        {
                           return symRet;
                        }

                        // Filter chooses an authenticator that satisfies the policy; its error
                        // code, for example when nothing matches, is returned unchanged.
                        symRet = regRequest.policy.Filter(regRequest.header, out meta);

                        if (symRet != Client.ErrorCode.NO_ERROR)
                        {
                           return symRet;
                        }

                        if (regRequest.header.exts != null && regRequest.header.exts.Length > 0)
                        {
                           // With a null meta the null-conditional yields null rather than false,
                           // so the request passes this check; access is denied only when a
                           // selected authenticator reports an unknown extension.
                           if (meta?.AreExtensionsKnown(regRequest.header.exts) == false)
                           {
                              return Client.ErrorCode.AUTHENTICATOR_ACCESS_DENIED;
                           }
                        }
                     }
                     else
                     {
                        // A null element at the negotiated index is reported as
                        // UNSUPPORTED_VERSION.
                        return Client.ErrorCode.UNSUPPORTED_VERSION;
                     }
                  }
                  else
                  {
                     return Client.ErrorCode.PROTOCOL_ERROR;
                  }
                  // Leaving the switch reaches the final NO_ERROR.
                  break;


               case Client.Operation.Auth:
                  Client.AuthenticationRequest[] authRequests = JsonConvert.DeserializeObject<Client.AuthenticationRequest[]>(uafMessage.uafProtocolMessage);
                  if (authRequests != null)
                  {
                     int result = 0;
                     Client.ErrorCode authVersionErrCode = uafMessage.VersionNegotiatedMessage(out result);
                     if (authVersionErrCode != Client.ErrorCode.NO_ERROR)
                     {
                        return authVersionErrCode;
                     }
                     var authRequest = authRequests[result];
                     if (authRequest != null)
                     {
                        if (authRequest.IsWellFormed() == false)
                        {
                           m_Log.Error("Invalid Authenticate Request: PROTOCOL_ERROR");
                           return Client.ErrorCode.PROTOCOL_ERROR;
                        }

                        // Any transaction content is rejected here, while Authenticate rejects it
                        // only when the chosen authenticator has no transaction display.
                        if (authRequest.transaction != null)
                        {
                           return Client.ErrorCode.INVALID_TRANSACTION_CONTENT;
                        }

                        string facetId = null;
                        Client.ErrorCode symRet = ObtainFacetId(authRequest.header, webOrigin, out facetId);
                        if (symRet != Client.ErrorCode.NO_ERROR)
                        {
                           return symRet;
                        }

                        symRet = authRequest.policy.Filter(authRequest.header, out meta);

                        if (symRet != Client.ErrorCode.NO_ERROR)
                        {
                           return symRet;
                        }
                        if (authRequest.header.exts != null && authRequest.header.exts.Length > 0)
                        {
                           if (meta?.AreExtensionsKnown(authRequest.header.exts) == false)
                           {
                              return Client.ErrorCode.AUTHENTICATOR_ACCESS_DENIED;
                           }
                        }
                     }
                     else
                     {
                        return Client.ErrorCode.UNSUPPORTED_VERSION;
                     }
                  }
                  else
                  {
                     return Client.ErrorCode.PROTOCOL_ERROR;
                  }
                  break;

               case Client.Operation.Dereg:
                  // Deregistration is only parsed and tested for well-formedness; no facet ID or
                  // policy check runs for it here.
                  Client.DeregistrationRequest[] deregRequests = JsonConvert.DeserializeObject<Client.DeregistrationRequest[]>(uafMessage.uafProtocolMessage);
                  if (deregRequests != null)
                  {
                     //get the version which the client support.
                     int deregReqIndex = 0;
                     Client.ErrorCode deregVersionErrCode = uafMessage.VersionNegotiatedMessage(out deregReqIndex);
                     if (deregVersionErrCode != Client.ErrorCode.NO_ERROR)
                     {
                        return deregVersionErrCode;
                     }
                     var deregReqElement = deregRequests[deregReqIndex];
                     if (deregReqElement != null)
                     {
                        if (deregReqElement.IsWellFormed())
                        {
                           // Exits the switch and so reaches the final NO_ERROR.
                           break;
                        }
                        else
                        {
                           m_Log.Debug("Request has an Invalid field!");
                           return Uaf.Client.ErrorCode.PROTOCOL_ERROR;
                        }
                     }
                     else
                     {
                        m_Log.Debug("Invalid operation");
                        return Client.ErrorCode.PROTOCOL_ERROR;
                     }
                  }
                  else
                  {
                     m_Log.Debug("Invalid operation version");
                     // A null parse result is reported as UNSUPPORTED_VERSION here, while the Reg
                     // and Auth cases report PROTOCOL_ERROR for it.
                     return Client.ErrorCode.UNSUPPORTED_VERSION;
                  }
               default:
                  m_Log.Debug(" ProcessUAFOperation Invalid operation code");
                  // Any other operation value is a protocol error.
                  return Client.ErrorCode.PROTOCOL_ERROR;
            }
         }
         catch (JsonSerializationException e)
         {
            // JSON that does not fit the detected operation yields PROTOCOL_ERROR; other
            // exceptions are caught next and give the same code.
            m_Log.Debug("JSON serialization error : ", e);
            return Client.ErrorCode.PROTOCOL_ERROR;
         }

         catch (Exception exception)
         {
            m_Log.Debug("Exception Processing CheckPolicy Request", exception);
            return Client.ErrorCode.PROTOCOL_ERROR;
         }


         return Uaf.Client.ErrorCode.NO_ERROR;
      }

      /// <summary>
      /// Steps in order: the policy filter picks the authenticator and the facet ID is resolved.
      /// Then the final challenge is built and the user accepts the EULA, plus a domain consent for
      /// authenticators without user verification. Only then does the ASM register a key. On
      /// success the response carries the request header, the final challenge as fcParams and
      /// exactly one assertion; response stays null on every failure path.
      /// </summary>
      public Client.ErrorCode Register(Client.RegistrationRequest regData, string webOrigin, out Client.RegistrationResponse response)
      {
         m_Log.Debug("Received Register Request");

         response = null;
         Asm.AuthenticatorMetaData meta = null;
         try
         {
            Client.RegistrationResponse myResponse = new Client.RegistrationResponse()
            {
               header = regData.header.Copy()
            };

            if (myResponse == null)
            {
               m_Log.Error("Allocation of RegistrationResponse failed");
               return Client.ErrorCode.UNKNOWN;
            }

            Asm.IAsmCommunicator asmCommunicator = Asm.AsmOrchestrator.GetAsmCommunicator();
            Client.ErrorCode symRet = regData.policy.Filter(regData.header, out meta);

            if (symRet != Client.ErrorCode.NO_ERROR)
            {
               return symRet;
            }

            // Filter can succeed and still leave meta null, so that case becomes
            // NO_SUITABLE_AUTHENTICATOR before meta.AuthInfo is read.
            if (meta == null)
            {
               return Client.ErrorCode.NO_SUITABLE_AUTHENTICATOR;
            }

            string facetId = null;
            // Runs before the appID is read below. With an empty appID it stores the web origin in
            // regData.header.appID, so the final challenge and asmRegData use that value.
            symRet = ObtainFacetId(regData.header, webOrigin, out facetId);
            if (symRet != Client.ErrorCode.NO_ERROR)
            {
               return symRet;
            }
            // Computed once and used both in the ASM request and as fcParams in the response, so
            // the two strings always match.
            string finalChallenge = CreateFinalChallenge(regData.header.appID, regData.challenge, facetId, new Client.ChannelBinding());

            // attestationType takes the first type the selected authenticator lists; an empty list
            // throws and ends as UNKNOWN.
            Uaf.Asm.RegisterIn asmRegData = new Uaf.Asm.RegisterIn()
            {
               appID = regData.header.appID,
               username = regData.username,
               finalChallenge = finalChallenge,
               attestationType = meta.AuthInfo.attestationTypes[0]
            };

            Uaf.Asm.RegisterOut asmRegResponse;

            Uaf.Asm.StatusCode asmRet;
            var inputExtensions = regData.header.exts;

            // Kept in the field while the prompts are shown; the finally block below clears it.
            m_UserConsent = new CommonLib.UserConsent();
            CommonLib.UserConsent.ConsentCode code;
            try
            {
               // The EULA is always asked first. TIMED_OUT maps to USER_NOT_RESPONSIVE,
               // NOT_ACCEPTED to USER_CANCELLED and ERROR to UNKNOWN.
               code = m_UserConsent.FidoEula();
               if (code == CommonLib.UserConsent.ConsentCode.TIMED_OUT)
               {
                  return Client.ErrorCode.USER_NOT_RESPONSIVE;
               }

               if (code == CommonLib.UserConsent.ConsentCode.NOT_ACCEPTED)
               {
                  m_Log.Debug("User Canceled EULA");
                  return Client.ErrorCode.USER_CANCELLED;
               }

               if (code == CommonLib.UserConsent.ConsentCode.ERROR)
               {
                  m_Log.Error("Error with EULA User Consent");
                  return Client.ErrorCode.UNKNOWN;
               }

               // The domain consent is asked only when the authenticator's userVerification bits
               // include USER_VERIFY_NONE; other authenticators go straight to the ASM once the
               // EULA is accepted.
               if (code == CommonLib.UserConsent.ConsentCode.ACCEPTED && (meta.AuthInfo.userVerification & Asm.AuthnrCharactistics.USER_VERIFY_NONE) == Asm.AuthnrCharactistics.USER_VERIFY_NONE)
               {
                  // Stays empty when the appID is not an absolute URI, and the consent prompt is
                  // still shown.
                  string domain = string.Empty;
                  try
                  {
                     Uri appIDUri = new Uri(regData.header.appID);
                     domain = appIDUri.GetComponents(UriComponents.Host, UriFormat.Unescaped);
                  }
                  catch (Exception e)
                  {
                     m_Log.Debug(string.Format("Exception constructing Uri from AppID: {0}", regData.header.appID), e);
                  }
                  code = m_UserConsent.GetUserConsent(domain);
                  if (code == CommonLib.UserConsent.ConsentCode.TIMED_OUT)
                  {
                     m_Log.Debug("No User Response");
                     return Client.ErrorCode.USER_NOT_RESPONSIVE;
                  }

                  if (code == CommonLib.UserConsent.ConsentCode.NOT_ACCEPTED)
                  {
                     m_Log.Debug("User Canceled");
                     return Client.ErrorCode.USER_CANCELLED;
                  }

                  if (code == CommonLib.UserConsent.ConsentCode.ERROR)
                  {
                     m_Log.Error("Error with User Consent");
                     return Client.ErrorCode.UNKNOWN;
                  }
               }
            }
            finally
            {
               // Runs on every exit from the try, including the returns for timeout, cancel and
               // error.
               m_UserConsent = null;
            }

            // The raw challenge and the header extensions are passed along with the packed
            // RegisterIn.
            asmRet = asmCommunicator.Register(meta.AuthInfo.authenticatorIndex, asmRegData, out asmRegResponse, inputExtensions, regData.challenge);
            if (asmRet == Uaf.Asm.StatusCode.UAF_ASM_STATUS_OK)
            {
               myResponse.fcParams = finalChallenge;
               // Exactly one assertion, from the single authenticator the policy chose.
               myResponse.assertions = new Client.AuthenticatorRegistrationAssertion[1];
               myResponse.assertions[0] = new Client.AuthenticatorRegistrationAssertion();
               myResponse.assertions[0].assertionScheme = asmRegResponse.assertionScheme;
               myResponse.assertions[0].assertion = asmRegResponse.assertion;


               response = myResponse;
               return Uaf.Client.ErrorCode.NO_ERROR;
            }
            m_Log.DebugFormat("ASM failure: {0} ", asmRet);
            // Any non-OK status is translated; response is still null here.
            return ToClientErrorCode(asmRet);
         }
         catch (Exception exception)
         {
            m_Log.Debug("Exception Processing Register Request", exception);
            return Client.ErrorCode.UNKNOWN;
         }
      }

      /// <summary>
      /// Resolves the facet ID before contacting the ASM. It then filters the policy to one
      /// authenticator and refuses transaction content that authenticator cannot display. Finally
      /// it has the ASM sign the final challenge with the key IDs from the metadata. No user
      /// consent is asked here.
      /// </summary>
      public Client.ErrorCode Authenticate(Client.AuthenticationRequest request, string webOrigin, out Client.AuthenticationResponse response)
      {
         m_Log.Debug("Received Authenticate Request");
         Asm.AuthenticatorMetaData meta = null;
         response = null;
         try
         {
            // Assigned before any check, so on the error returns below the caller gets a response
            // with only the header set, not null.
            response = new Client.AuthenticationResponse()
            {
               header = request.header.Copy()
            };

            if (response == null)
            {
               m_Log.Error("Allocation of Authentication Response failed");
               return Client.ErrorCode.UNKNOWN;
            }

            string facetId = null;
            Client.ErrorCode symRet = ObtainFacetId(request.header, webOrigin, out facetId);
            if (symRet != Client.ErrorCode.NO_ERROR)
            {
               return symRet;
            }

            Asm.IAsmCommunicator asmCommunicator = Asm.AsmOrchestrator.GetAsmCommunicator();
            if (asmCommunicator != null)
            {
               symRet = request.policy.Filter(request.header, out meta);

               if (symRet != Client.ErrorCode.NO_ERROR)
               {
                  return symRet;
               }
               if (meta == null)
               {
                  return Client.ErrorCode.NO_SUITABLE_AUTHENTICATOR;
               }

               // An equality test: a transaction is refused only when tcDisplay is exactly
               // TRANSACTION_CONFIRMATION_DISPLAY_NOT_SUPPORTED and the request carries one.
               if (meta.AuthInfo.tcDisplay == Asm.AuthnrCharactistics.TRANSACTION_CONFIRMATION_DISPLAY_NOT_SUPPORTED && request.transaction != null)
               {
                  return Client.ErrorCode.INVALID_TRANSACTION_CONTENT;
               }

               string finalChallenge = CreateFinalChallenge(request.header.appID, request.challenge, facetId, new Client.ChannelBinding());
               // keyIDs come from the metadata returned by Filter, so the ASM is told which
               // registered keys may sign.
               Uaf.Asm.AuthenticateIn asmAuthData = new Uaf.Asm.AuthenticateIn()
               {
                  appID = request.header.appID,
                  finalChallenge = finalChallenge,
                  transaction = request.transaction,
                  keyIDs = meta.KeyIDs
               };

               Uaf.Asm.AuthenticateOut asmAuthResponse;
               var inputExtensions = request.header.exts;

               Uaf.Asm.StatusCode asmRet = asmCommunicator.Authenticate(meta.AuthInfo.authenticatorIndex, asmAuthData,
                                                                    out asmAuthResponse, inputExtensions, request.challenge);

               if (asmRet == Uaf.Asm.StatusCode.UAF_ASM_STATUS_OK)
               {
                  response.fcParams = finalChallenge;
                  // A one-element list holding the assertion and scheme returned by the ASM.
                  response.assertions = new List<Client.AuthenticatorSignAssertion>() { new Client.AuthenticatorSignAssertion() { assertion = asmAuthResponse.assertion, assertionScheme = asmAuthResponse.assertionScheme } };
                  return Client.ErrorCode.NO_ERROR;
               }

               m_Log.ErrorFormat("Error: ASM Authenticate: status = {0}", asmRet);
               return ToClientErrorCode(asmRet);
            }
            else
            {
               return Client.ErrorCode.NO_SUITABLE_AUTHENTICATOR;
            }
         }
         catch (Exception exception)
         {
            m_Log.Debug("Exception Processing Authenticate Request", exception);
            return Client.ErrorCode.UNKNOWN;
         }
      }

      /// <summary>
      /// Checks the facet ID and then sends one ASM Deregister for each listed authenticator. It
      /// returns the mapped status of the last call made. Entries with both aaid and keyID blank go
      /// to authenticator index 0 with a true flag; the others are matched by AAID and skipped if
      /// no authenticator has it.
      /// </summary>
      public Client.ErrorCode Deregister(Client.DeregistrationRequest request, string webOrigin)
      {
         m_Log.Debug("Received Deregister Request");
         try
         {
            string facetId = null;
            Client.ErrorCode symRet = ObtainFacetId(request.header, webOrigin, out facetId);
            if (symRet != Client.ErrorCode.NO_ERROR)
            {
               return symRet;
            }

            Asm.IAsmCommunicator asmCommunicator = Asm.AsmOrchestrator.GetAsmCommunicator();
            if (asmCommunicator != null && asmCommunicator.Authenticators.Count > 0)
            {
               // Starts as ERROR, so an empty authenticators list, or one where every entry is
               // skipped, returns UNKNOWN.
               Uaf.Asm.StatusCode asmRet = Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR;
               foreach (var auth in request.authenticators)
               {
                  Uaf.Asm.DeregisterIn asmDeregData = new Uaf.Asm.DeregisterIn()
                  {
                     appID = request.header.appID,
                     keyID = auth.keyID
                  };

                  if (string.IsNullOrWhiteSpace(auth.aaid) && string.IsNullOrWhiteSpace(auth.keyID))
                  {
                     // No identifier to look up, so the call uses index 0 and a true flag instead
                     // of a matched authenticator.
                     asmRet = asmCommunicator.Deregister(0, asmDeregData, true);
                  }
                  else
                  {
                     // Plain string equality on AAID; if several authenticators share an AAID, the
                     // first one wins.
                     Asm.AuthenticatorMetaData meta = asmCommunicator.Authenticators.FirstOrDefault(a => a.AuthInfo.aaid == auth.aaid);
                    
                     if (meta == null)
                     {
                        m_Log.DebugFormat("There are NO suitable Authenticator: {0}", auth);
                        continue;
                     }

                     // If a  key ID was provided, use that to deregister
                     asmRet = asmCommunicator.Deregister(meta.AuthInfo.authenticatorIndex, asmDeregData, false);
                  }

                  m_Log.DebugFormat("ASM Deregister status = {0}", asmRet);
               }
               // Only the last status counts: OK, OK, ACCESS_DENIED gives
               // AUTHENTICATOR_ACCESS_DENIED, while a failure followed by OK gives NO_ERROR.
               return ToClientErrorCode(asmRet);
            }
            else
            {
               return Client.ErrorCode.NO_SUITABLE_AUTHENTICATOR;
            }
         }
         catch (Exception exception)
         {
            m_Log.Debug("Exception Processing Deregister Request", exception);
            return Client.ErrorCode.UNKNOWN;
         }
      }
      /// <summary>
      /// Handles the server's result code for an earlier response; the code is read from
      /// additionalData. After a failed registration it deletes the keys that were created. For
      /// some authentication failures it counts per key until a key is deleted. Errors are only
      /// logged, and nothing is returned to the caller.
      /// </summary>
      public void NotifyResult(Client.UAFMessage uafMessage)
      {
         try
         {
            Asm.IAsmCommunicator asmCommunicator = Asm.AsmOrchestrator.GetAsmCommunicator();

            int result = 0;
            // The negotiated index also selects the response element parsed in the switch below.
            Client.ErrorCode notifyVersionErrCode = uafMessage.VersionNegotiatedMessage(out result);
            if (notifyVersionErrCode != Client.ErrorCode.NO_ERROR)
            {
               return;
            }

            UInt16 nResponseCode = 0;

            // A null additionalData, a parse failure or an explicit 0 all leave nResponseCode at
            // 0, and processing stops.
            UInt16.TryParse(uafMessage.additionalData?.ToString(), out nResponseCode);
            if (nResponseCode == 0)
            {
               return;
            }

            // Codes the message rejects, and user-cancel codes for either operation, reset every
            // pending counter, not only the counters for this message's keys.
            if (!uafMessage.IsValidNotifyResponseCode(nResponseCode) ||
                 (nResponseCode == (ushort)Uaf.Client.RegistrationNotifyCode.USER_CANCELLED_REGISTER) || // user cancelled reg - no point in sending a notify
                 (nResponseCode == (ushort)Uaf.Client.AuthenticationNotifyCode.USER_CANCELLED_AUTH))       // use cancelled auth reseting notify code of 0
            {

               m_NotifyResults.Clear();
               return;
            }

            switch (uafMessage.GetOperation())
            {
               case Client.Operation.Reg:
                  // A successful registration (OK) keeps its keys; the other results drop them.
                  if (nResponseCode == (ushort)Uaf.UafStatusCode.OK)
                  {
                     break;
                  }
                  // Takes the negotiated element of the response array; an index out of range
                  // throws and is only logged.
                  Client.RegistrationResponse regResponse = JsonConvert.DeserializeObject<Client.RegistrationResponse[]>(uafMessage.uafProtocolMessage)[result];
                  foreach (Client.AuthenticatorRegistrationAssertion assertion in regResponse.assertions)
                  {
                     Uaf.Asm.DeregisterIn asmDeregData = new Uaf.Asm.DeregisterIn()
                     {
                        appID = regResponse.header.appID,
                        keyID = assertion.KeyID
                     };

                     // The AAID in each assertion selects the authenticator; assertions without a
                     // match are logged and skipped.
                     var meta = asmCommunicator.Authenticators.FirstOrDefault(a => a.AuthInfo.aaid == assertion.Aaid);
                     if (meta == null)
                     {
                        m_Log.DebugFormat(string.Format("There are NO suitable Authenticator: {0}", assertion.Aaid));
                        continue;
                     }

                     // A failed delete is only logged, and the loop goes on with the next
                     // assertion.
                     if ((asmCommunicator.Deregister(meta.AuthInfo.authenticatorIndex, asmDeregData, false) != Uaf.Asm.StatusCode.UAF_ASM_STATUS_OK))
                     {
                        m_Log.Warn("Unable to delete the registration");
                     }
                  }
                  // Once the keys are deleted, this code also makes the ASM reprovision.
                  if (nResponseCode == (ushort)Uaf.Client.RegistrationNotifyCode.REGISTER_RESULT_UNACCEPTABLE_AUTHENTICATOR_VERSION)
                  {
                     m_Log.Debug("RP Server has notified with UnacceptableAttestation. Need to trigger reprovisioning");
                     asmCommunicator.TriggerReprovisioning();
                  }
                  break;
               case Client.Operation.Auth:
                  Client.AuthenticationResponse authResponse = JsonConvert.DeserializeObject<Client.AuthenticationResponse[]>(uafMessage.uafProtocolMessage)[result];
                  switch (nResponseCode)
                  {
                     case (ushort)Client.AuthenticationNotifyCode.AUTH_RESULT_UNTRUSTED_FACET_ID:
                     case (ushort)Client.AuthenticationNotifyCode.AUTH_RESULT_INSUFFICIENT_AUTHENTICATOR_SECURITY_LEVEL:
                     case (ushort)Client.AuthenticationNotifyCode.REGISTER_RESULT_UNACCEPTABLE_AUTHENTICATOR_VERSION:
                     case (ushort)Client.AuthenticationNotifyCode.AUTH_RESULT_UNKNOWN_KEY:    // keys are orphaned - delete them once notify has come back 3 times.
                        // Counter trace for one key ID: the first notify adds it with 1 and the
                        // second stores 2. The third computes 3, removes the entry and deregisters
                        // the key. Codes outside these four cases leave the counters unchanged.
                        foreach (Client.AuthenticatorSignAssertion assertion in authResponse.assertions)
                        {
                           var keyid = assertion.KeyID;

                           if (m_NotifyResults.ContainsKey(keyid))
                           {
                              uint count = m_NotifyResults[keyid];
                              count = count + 1;
                              if (count >= 3)
                              {
                                 // Removed before the AAID lookup, so if no authenticator matches,
                                 // the count starts again at 1 on the next notify.
                                 m_NotifyResults.Remove(keyid);
                                 Uaf.Asm.DeregisterIn asmDeregData = new Uaf.Asm.DeregisterIn()
                                 {
                                    appID = authResponse.header.appID,
                                    keyID = keyid
                                 };

                                 var meta = asmCommunicator.Authenticators.FirstOrDefault(a => a.AuthInfo.aaid == assertion.Aaid);
                                 if (meta == null)
                                 {
                                    m_Log.DebugFormat(string.Format("There are NO suitable Authenticator: {0}", assertion.Aaid));
                                    continue;
                                 }

                                 if ((asmCommunicator.Deregister(meta.AuthInfo.authenticatorIndex, asmDeregData, false) != Uaf.Asm.StatusCode.UAF_ASM_STATUS_OK))
                                 {
                                    m_Log.Warn("Unable to delete the registration");
                                 }
                              }
                              else
                              {
                                 m_NotifyResults[keyid] = count;
                              }
                           }
                           else
                           {
                              m_NotifyResults.Add(keyid, 1);
                           }
                        }
                        break;
                     default: break;
                  }
                  break;
               case Client.Operation.Dereg:
                  // Deregistration has no notify handling; the message is only logged.
                  m_Log.DebugFormat(string.Format("Invalid ({0}) operation code", Client.Operation.Dereg.ToString()));
                  break;
               default:
                  m_Log.Debug(string.Format("Invalid ({0}) operation code", uafMessage.GetOperation().ToString()));
                  break;
            }
         }
         catch (JsonSerializationException e)
         {
            // Malformed JSON is only logged, and any deletions already made stay done.
            m_Log.Debug("JSON serialization error while parsing :", e);
         }
         catch (Exception e)
         {
            m_Log.Debug("Failure Processing Request :", e);
         }
      }

      /// <summary>
      /// Checks the facet ID first, then closes any open consent dialog through the static
      /// ForceClose. After that it asks the ASM to cancel, but only if at least one authenticator
      /// is known.
      /// </summary>
      public Client.ErrorCode Cancel(Client.CancelRequest request, string webOrigin)
      {
         string facetId = null;
         Client.ErrorCode symRet = ObtainFacetId(request.header, webOrigin, out facetId);
         if (symRet != Client.ErrorCode.NO_ERROR)
         {
            return symRet;
         }
         CommonLib.UserConsent.ForceClose();
         Asm.IAsmCommunicator asmCommunicator = Asm.AsmOrchestrator.GetAsmCommunicator();
         if (asmCommunicator != null && asmCommunicator.Authenticators.Count > 0)
         {
            return ToClientErrorCode(asmCommunicator.Cancel());
         }

         return Uaf.Client.ErrorCode.NO_SUITABLE_AUTHENTICATOR;
      }

      /// <summary>
      /// Decides whether webOrigin may act for header.appID and returns a facet ID built from the
      /// origin. An empty appID is replaced by the trimmed origin, which changes the caller's
      /// header. An appID with the same host and port as the origin is accepted directly. For any
      /// other HTTPS appID, the trusted-facets list is fetched from it and must hold an HTTPS entry
      /// with the origin's scheme, host and port. Every other outcome, exceptions included, gives
      /// UNTRUSTED_FACET_ID.
      /// </summary>
      private static Uaf.Client.ErrorCode ObtainFacetId(Uaf.Client.OperationHeader header, String webOrigin, out String facetId)
      {
         facetId = null;
         if (String.IsNullOrWhiteSpace(webOrigin))
         {
            m_Log.Debug("Web Origin is null!");
            return Uaf.Client.ErrorCode.UNTRUSTED_FACET_ID;
         }

         try
         {
            // An origin that is not an absolute URI throws here and ends as UNTRUSTED_FACET_ID
            // through the catch.
            Uri rpOrigin = new Uri(webOrigin.Trim());
            if (String.IsNullOrWhiteSpace(header.appID))
            {
               facetId = FacetIdFromUri(rpOrigin);
               m_Log.DebugFormat("Setting appID to WebOrigin: {0}", webOrigin);
               header.appID = webOrigin.Trim();

               return Uaf.Client.ErrorCode.NO_ERROR;
            }

            Uri appId = new Uri(header.appID.Trim());

            if ((appId.Scheme != Uri.UriSchemeHttps) && Uri.Compare(appId, rpOrigin, UriComponents.HostAndPort, UriFormat.Unescaped, StringComparison.InvariantCultureIgnoreCase) == 0)
            {
               facetId = FacetIdFromUri(rpOrigin);
               return Uaf.Client.ErrorCode.NO_ERROR;
            }

            if ((appId.Scheme == Uri.UriSchemeHttps) && Uri.Compare(appId, rpOrigin, UriComponents.HostAndPort, UriFormat.Unescaped, StringComparison.InvariantCultureIgnoreCase) == 0)
            {
               facetId = FacetIdFromUri(rpOrigin);
               return Uaf.Client.ErrorCode.NO_ERROR;
            }

            //Client code responsible for retrieving the TrustedFacets object from the app-id federated namespace if it is
            //from the source of the request is HTTPS
            if (appId.Scheme == Uri.UriSchemeHttps)
            {
               //Initiate async call to RP getting trust facet list
               var getTrustedFacets = GetTrustedFacetsFromRP(appId);


               // Reading Result blocks until the fetch ends; a null body, from a wrong content
               // type or a refused redirect, falls through to UNTRUSTED_FACET_ID.
               if ((getTrustedFacets != null) && (getTrustedFacets.Result != null))
               {
                  var facetsObj = JsonConvert.DeserializeObject<Facets>(getTrustedFacets.Result);
                  // Takes the first facet group whose version the header's upv accepts through
                  // Compare.
                  var facetObj = facetsObj.TrustedFacets.FirstOrDefault(x => header.upv.Compare(x.version));
                  if ((facetObj != null) && (facetObj?.ids != null) && (facetObj?.ids.Count > 0))
                  {
                     foreach (var id in facetObj.ids)
                     {
                        // Only HTTPS facet IDs are considered, and lowering the case first lets a
                        // prefix such as HTTPS: match too.
                        if (id.ToLower().StartsWith("https:"))
                        {
                           Uri item = new Uri(id);
                           if (Uri.Compare(item, rpOrigin, UriComponents.Scheme | UriComponents.Host | UriComponents.StrongPort, UriFormat.Unescaped, StringComparison.InvariantCultureIgnoreCase) == 0)
                           {
                              // Only scheme, host and port go into the facet ID, so this equals
                              // the value the origin itself would give.
                              facetId = FacetIdFromUri(item);
                              return Uaf.Client.ErrorCode.NO_ERROR;
                           }
                           else
                           {
                              m_Log.DebugFormat("Skipping Trusted Facet ID: {0} - not matching Origin", id);
                           }
                        }
                        else
                        {
                           m_Log.DebugFormat("Skipping Trusted Facet ID: {0} - it does not begin with HTTPS", id);
                        }
                     }
                  }
                  else
                  {
                     m_Log.Debug("NO Trusted Facets for version");
                  }
               }
            }
         }
         catch (JsonSerializationException e)
         {
            m_Log.Error("Error retrieving Trusted Facets from the RP: Invalid JSON format", e);
         }
         catch (Exception e)
         {
            m_Log.Error("Error retrieving Trusted Facets from the RP", e);
         }

         return Uaf.Client.ErrorCode.UNTRUSTED_FACET_ID;
      }

      static private String FacetIdFromUri(Uri uri, Boolean includePath = false)
      {
         m_Log.DebugFormat("Incoming weborigin: {0} Host: {1} Port: {2}", uri, uri.Host, uri.Port);
         String facetId;
         UriComponents components = UriComponents.Scheme;
         if ((uri.Scheme == Uri.UriSchemeHttps && uri.Port == 443) || (uri.Scheme == Uri.UriSchemeHttp && uri.Port == 80))
         {
            components |= UriComponents.Host;
         }
         else
         {
            components |= UriComponents.HostAndPort;
         }
         if (includePath)
         {
            components |= UriComponents.Path;
         }

         facetId = uri.GetComponents(components, UriFormat.Unescaped);

         m_Log.DebugFormat("Outgoing facetID: {0}", facetId);
         return facetId;
      }

      /// <summary>
      /// Fetches the trusted-facets document with automatic redirects turned off, so every 3xx is
      /// inspected here. The body is returned only for a success status whose content type contains
      /// application/fido.trusted-apps+json; any other response yields null.
      /// </summary>
      static async private System.Threading.Tasks.Task<string> GetTrustedFacetsFromRP(Uri endpoint)
      {
         var taskHandler = new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false };
         var httpRequest = new System.Net.Http.HttpClient(taskHandler);

         string responseData = null;

         //HTTP GET
         httpRequest.DefaultRequestHeaders.Clear();
         httpRequest.DefaultRequestHeaders.Accept.Clear();

         // The current culture's name is sent as the only Accept-Language value.
         httpRequest.DefaultRequestHeaders.AcceptLanguage.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue(System.Globalization.CultureInfo.CurrentCulture.Name));
         bool redirectAuthorized = false;
         uint redirectCount = 0;

         // redirectCount is pre-incremented in the loop test, so at most three requests run: the
         // first one and two followed redirects.
         do
         {
            var response = await httpRequest.GetAsync(endpoint);
            // The content type is matched as a substring, so parameters after the media type, such
            // as a charset, still match.
            if (response != null && response.IsSuccessStatusCode && response.Content.Headers.ContentType.ToString().Contains("application/fido.trusted-apps+json"))
            {
               responseData = await response.Content.ReadAsStringAsync();
               break;
            }
            else if (response != null && (int)response.StatusCode >= 300 && (int)response.StatusCode < 400)
            {
               // Check if the redirect is authorized
               IEnumerable<string> redirectAuthorizedValues;
               response.Headers.TryGetValues("FIDO-AppID-Redirect-Authorized", out redirectAuthorizedValues);

               // A redirect is followed only if the first value of FIDO-AppID-Redirect-Authorized
               // is true in any letter case; without the header the values stay null and the test
               // is false.
               redirectAuthorized = (redirectAuthorizedValues?.ElementAt(0)?.ToLower() == "true");
               if ((redirectAuthorized == true) && (response.Headers.Location != null))
               {
                  // Get the location to /redirect
                  if (response.Headers.Location.IsAbsoluteUri)
                  {
                     endpoint = response.Headers.Location;
                  }
                  else
                  {
                     // A relative Location is resolved against the endpoint that returned it.
                     endpoint = new Uri(endpoint, response.Headers.Location);
                  }
                  m_Log.DebugFormat("FacetID redirecting to: {0}", endpoint);
               }
            }

         } while (redirectAuthorized && ++redirectCount < 3);  // Redirect limit of 3 -- exit loop if redirect is not authorized or repeated 3 times

         httpRequest.Dispose();

         return responseData;
      }



      /// <summary>
      /// Serializes appID, challenge, facetID and channel binding to JSON, encodes it as UTF-8 and
      /// converts it with Utility.ToBase64UrlString; Register and Authenticate pass the same string
      /// to the ASM and return it as fcParams.
      /// </summary>
      private static string CreateFinalChallenge(string appID, string challenge, string facetID, Client.ChannelBinding channelBinding)
      {
         string serializeFinalChallengeParams = JsonConvert.SerializeObject(new Client.FinalChallengeParams()
         {
            appID = appID,
            challenge = challenge,
            facetID = facetID,
            channelBinding = channelBinding
         });
         return Utility.ToBase64UrlString(System.Text.Encoding.UTF8.GetBytes(serializeFinalChallengeParams));
      }

      /// <summary>
      /// Shape of the trusted-facets JSON: a TrustedFacets list of groups; Json.NET matches
      /// property names without regard to case when it reads them.
      /// </summary>
      internal class Facets
      {
         public List<TrustedFacets> TrustedFacets { get; set; }
      }

      /// <summary>
      /// One group pairs a protocol version with its facet ID strings; ObtainFacetId considers only
      /// the HTTPS entries.
      /// </summary>
      internal class TrustedFacets
      {
         public Uaf.Version version { get; set; }
         public List<String> ids { get; set; }
      }

      /// <summary>
      /// Maps each ASM status to its client code. UAF_ASM_STATUS_ERROR and any status not listed
      /// become UNKNOWN, and AUTHENTICATOR_DISCONNECTED becomes NO_SUITABLE_AUTHENTICATOR.
      /// </summary>
      private static Client.ErrorCode ToClientErrorCode(Uaf.Asm.StatusCode status)
      {
         switch (status)
         {
            case Uaf.Asm.StatusCode.UAF_ASM_STATUS_OK:
               return Client.ErrorCode.NO_ERROR;
            case Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR:
               return Client.ErrorCode.UNKNOWN;
            case Uaf.Asm.StatusCode.UAF_ASM_STATUS_ACCESS_DENIED:
               return Client.ErrorCode.AUTHENTICATOR_ACCESS_DENIED;
            case Uaf.Asm.StatusCode.UAF_ASM_STATUS_USER_CANCELLED:
               return Client.ErrorCode.USER_CANCELLED;
            case Uaf.Asm.StatusCode.UAF_ASM_STATUS_CANNOT_RENDER_TRANSACTION_CONTENT:
               return Client.ErrorCode.INVALID_TRANSACTION_CONTENT;
            case Uaf.Asm.StatusCode.UAF_ASM_STATUS_KEY_DISAPPEARED_PERMANENTLY:
               return Client.ErrorCode.KEY_DISAPPEARED_PERMANENTLY;
            case Uaf.Asm.StatusCode.UAF_ASM_STATUS_AUTHENTICATOR_DISCONNECTED:
               return Client.ErrorCode.NO_SUITABLE_AUTHENTICATOR;
            case Uaf.Asm.StatusCode.UAF_ASM_STATUS_USER_NOT_RESPONSIVE:
               return Client.ErrorCode.USER_NOT_RESPONSIVE;
            case Uaf.Asm.StatusCode.UAF_ASM_STATUS_INSUFFICIENT_AUTHENTICATOR_RESOURCES:
               return Client.ErrorCode.INSUFFICIENT_AUTHENTICATOR_RESOURCES;
            case Uaf.Asm.StatusCode.UAF_ASM_STATUS_USER_NOT_ENROLLED:
               return Client.ErrorCode.USER_NOT_ENROLLED;
            default:
               return Client.ErrorCode.UNKNOWN;
         }
      }
   }
}
