/*
 * Serves as the ASM layer between UAF client calls and a FIDO provider. The operations encode a
 * TLV command, send it through m_FidoManager.SendUAFCommand, and turn the status tag in the reply
 * into an ASM status code. GetOrchestrator creates the one instance, and InitializeAsync has to
 * run before the other calls. It creates the provider, then on a background task starts the
 * provisioners and fills Authenticators through GetInfo. Register, Authenticate, Deregister and
 * GetRegistrations find authenticators by index in that list, read or change the shared
 * m_RegistrationData store, and unload it in a finally block. Register and Authenticate send
 * sealed data taken from the applet or BCA provisioner, reprovision at most once when the key blob
 * is rejected, and Authenticate also retries with another key handle after BAD_KEY_HANDLE.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using FidoManager.Provisioning;
using FidoManager.Uaf;
using FidoManager.Uaf.Asm;
using FidoManager.Uaf.Authnr;
using FidoManager.Resources;
using BCAXInterface;
using Win32Bridge;
using PlatformCaps;

namespace FidoManager.Asm
{
	/// <summary>
	/// ASM Communicator
	/// </summary>
	internal class AsmOrchestrator : IAsmCommunicator, IOrchestrator
	{
		#region Private Members
		/// <summary>
		/// The single instance. GetOrchestrator creates it lazily, and GetAsmCommunicator returns
		/// it as it stands, so GetAsmCommunicator yields null until GetOrchestrator has run once.
		/// </summary>
		private static AsmOrchestrator m_Instance;
		/// <summary>
		/// The provider that carries every UAF command. Until InitializeAsync assigns it, the
		/// methods that send commands hit a null reference; only Cancel guards it with a
		/// null-conditional call.
		/// </summary>
		private IFidoProviderManager m_FidoManager;
		/// <summary>
		/// Supplies sealed data for applet-based authenticators in GetSealedData and
		/// ReprovisionSealedData, and is the only provisioner that TriggerReprovisioning restarts.
		/// </summary>
		private FidoAppletProvisioner m_FidoUafAppletProvisioner;
		/// <summary>
		/// Only initialized in InitializeAsync (when U2F is enabled) and cleaned up in
		/// Uninitialize; no UAF operation here reads it.
		/// </summary>
		private FidoAppletProvisioner m_FidoU2fAppletProvisioner;
		/// <summary>
		/// Provisions sealed data for IsSgxBased authenticators; its result is read back through
		/// the static FidoBcaProvisioner.BlobData.
		/// </summary>
		private FidoBcaProvisioner m_FidoBcaProvisioner;
		/// <summary>
		/// Relative paths appended to Provisioner.BackendServer in the constructor. Both applet
		/// provisioners use the applet path and differ only in the protocol value they receive.
		/// </summary>
		private static String APPLET_REST_ENDPOINT = "/SPECloudService/v2/provisioning/applet";
		private static String ENCLAVE_REST_ENDPOINT = "/SPECloudService/v2/provisioning/enclave";

		/// <summary>
		/// Register adds it to each command. Authenticate adds it only for IsSgxBased
		/// authenticators. Before a retry, Register removes it so that the next pass adds the
		/// reprovisioned data in its place.
		/// </summary>
		private const ushort TAG_PROVISION_SEALED_DATA = 0x8086;               //** Private     Sealed bytes from provisioning
		/// <summary>
		/// Carries the base64url-decoded serverChallenge, added once for each RP binding request or
		/// auth extension found in the extension list.
		/// </summary>
		private const ushort TAG_SERVER_CHALLENGE = 0x8087;                    //** Server Challenge

		/// <summary>
		/// Reported as asmVersions for every discovered authenticator, with the newer version
		/// listed first.
		/// </summary>
		private static readonly Uaf.Version[] m_AsmVersion = { Uaf.Version.VERSION_1_2, Uaf.Version.VERSION_1_0 };
		private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(AsmOrchestrator));

		/// <summary>
		/// Compared against Extension.id in Register and Authenticate; the request and auth IDs
		/// make them append the server challenge tag.
		/// </summary>
		private const string RP_BINDING_REQ_EXT = "IOC_RP_BINDING_REQ_EXTN";
		private const string RP_BINDING_RESP_EXT = "IOC_RP_BINDING_RESP_EXTN";
		private const string RP_BINDING_AUTH_EXT = "IOC_RP_BINDING_AUTH_EXTN";

		private const string SILENTAUTHENTICATORTITLE = "Intel UAF Silent Authenticator";
		private const string SILENTAUTHENTICATORDESC = "Bound 2nd Factor authenticator for trusted device identification";
		private const string FINGERPRINTAUTHENTICATORTITLE = "Intel UAF Fingerprint Authenticator";
		private const string FINGERPRINTAUTHENTICATORDESC = "Bound 1st Factor TEE secured fingerprint authenticator";

		/// <summary>
		/// Cached GetInfo result, cleared by Uninitialize. GetInfo returns it without querying only
		/// while Authenticators is also non-empty.
		/// </summary>
		private GetInfoOut m_GetInfoOut;
		/// <summary>
		/// Registration store shared by reference with every AuthenticatorMetaData that GetInfo
		/// adds. Each public operation that reads it calls Unload in a finally block.
		/// </summary>
		public PersistentData m_RegistrationData = new PersistentData();
		/// <summary>
		/// Queried on each feature check: once per provisioner in InitializeAsync and once per
		/// authenticator in GetInfo.
		/// </summary>
		private ConfigDetector m_Config = new ConfigDetector();
		#endregion

		/// <summary>
		/// Private, so instances come only from GetOrchestrator. The constructor builds the three
		/// provisioners against the backend URL but initializes none of them; InitializeAsync does
		/// that.
		/// </summary>
		private AsmOrchestrator()
		{
			Authenticators = new List<AuthenticatorMetaData>();

			m_Log.InfoFormat("IOC Backend Server URL {0}", Provisioner.Provisioner.BackendServer);
			m_FidoUafAppletProvisioner = new FidoAppletProvisioner(Provisioner.Provisioner.BackendServer + APPLET_REST_ENDPOINT, FidoAppletWrapper.FIDO_PROTOCOL.UAF);
			m_FidoU2fAppletProvisioner = new FidoAppletProvisioner(Provisioner.Provisioner.BackendServer + APPLET_REST_ENDPOINT, FidoAppletWrapper.FIDO_PROTOCOL.U2F);
			m_FidoBcaProvisioner = new FidoBcaProvisioner(Provisioner.Provisioner.BackendServer + ENCLAVE_REST_ENDPOINT);
		}

		/// <summary>
		/// Get the communicator
		/// </summary>
		/// <returns></returns>
		public static IAsmCommunicator GetAsmCommunicator()
		{
			// Null if GetOrchestrator has not been called yet.
			return m_Instance;
		}

		/// <inheritdoc />
		public static IOrchestrator GetOrchestrator()
		{
			// Lazy creation: the first call builds the instance and later calls return the same
			// one.
			if (m_Instance == null)
			{
				m_Instance = new AsmOrchestrator();
			}
			return m_Instance;
		}

		/// <summary>
		/// Trigger provisioning of sealed data.
		/// </summary>
		void IAsmCommunicator.TriggerReprovisioning()
		{
			// Only the UAF applet provisioner is restarted; the null-conditional call does nothing
			// if it has not been created.
			m_FidoUafAppletProvisioner?.RestartProvisioningAsync();
		}

		#region IOrchestrator
		/// <inheritdoc />
		public void InitializeAsync()
		{
			// The try covers only creating the provider and queuing the task. An exception thrown
			// inside the Task.Run body is held by the task object, which is not kept, so it does
			// not reach this catch.
			try
			{
				m_FidoManager = new FidoBCA();
				// Start listening
				Task.Run(() =>
				{
					// Order inside the task: the BCA provisioner first, then each applet
					// provisioner whose feature switch is on, then authenticator discovery through
					// GetInfo.
					m_FidoBcaProvisioner.Initialize();
					if (m_Config.IsFidoSilentEnabled())
					{
						m_FidoUafAppletProvisioner.Initialize();
					}
					if (m_Config.IsFidoU2fEnabled())
					{
						m_FidoU2fAppletProvisioner.Initialize();
					}

					//** Do Authenticator Discovery Here
					Uaf.Asm.StatusCode status = GetInfo(out m_GetInfoOut);
					// The field itself is passed as the out argument, so GetInfo writes
					// m_GetInfoOut on each return path, including null on some failures. A non-OK
					// status is only logged as a warning.
					if (status != Uaf.Asm.StatusCode.UAF_ASM_STATUS_OK)
					{
						m_Log.WarnFormat("Authenticator Discovery failed : {0}", status);
					}
				});
			}
			catch (Exception ex)
			{
				m_Log.Error("ASM Initialization failed:", ex);
				throw;
			}
		}

		/// <inheritdoc />
		public void Uninitialize()
		{
			// The authenticators are cleared with the cached GetInfo output, so that the next
			// start discovers them again.
			m_GetInfoOut = null;
			Authenticators.Clear();

			// Cancel must run before Dispose because it sends through m_FidoManager. A non-OK
			// status is logged at debug level and does not stop teardown.
			Uaf.Asm.StatusCode status = Cancel();
			if (status != Uaf.Asm.StatusCode.UAF_ASM_STATUS_OK)
			{
				m_Log.DebugFormat("Cancel failed with status = {0}", status);
			}

			m_FidoManager?.Dispose();

			// Stop listening
			m_FidoUafAppletProvisioner?.CleanUp();
			m_FidoU2fAppletProvisioner?.CleanUp();
		}

		/// <summary>
		/// Suspend and Resume do nothing; discovered authenticators and cached data stay as they
		/// are.
		/// </summary>
		public void Suspend()
		{
		}

		public void Resume()
		{
		}
		#endregion

		#region IAsmCommunicator
		/// <summary>
		/// Filled by GetInfo with at most one entry per authenticatorIndex and emptied by
		/// Uninitialize. The per-index operations search it with FirstOrDefault or Any.
		/// </summary>
		public List<AuthenticatorMetaData> Authenticators { get; private set; }

		/// <summary>
		/// Get ast of Authenticators
		/// </summary>
		/// <param name="getInfoOut"></param>
		/// <returns></returns>
		public Uaf.Asm.StatusCode GetInfo(out GetInfoOut getInfoOut)
		{
			// Once discovery has completed with any authenticator, later calls return the cached
			// result without querying the hardware again.
			if (m_GetInfoOut != null && Authenticators != null && Authenticators.Count != 0)
			{
				m_Log.DebugFormat("using cached GetInfoOut");
				getInfoOut = m_GetInfoOut;
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_OK;
			}
			// Assigned before the try so that the no-provider catch can clear its Authenticators.
			// When InitializeAsync is the caller, this assignment already replaces the cached
			// field.
			getInfoOut = new GetInfoOut();

			try
			{
				// Send GET_INFO command to the Authenticator
				TlvHelper getInfoCmd = new TlvHelper(TLV.TAG_GETINFO_CMD);
				// The GET_INFO command is built from the command tag alone, with no arguments.
				byte[] inBytes = getInfoCmd.ToBytes();
				byte[] outBytes = m_FidoManager.SendUAFCommand(inBytes);

				// Parse the response
				if (outBytes != null)
				{
					m_Log.DebugFormat("Received GETINFO Response: length = {0}", outBytes.Length);

					TlvHelper getInfoRsp = new TlvHelper(outBytes, true);
					// The status tag in the reply decides between parsing the authenticator list
					// and returning the mapped error from ToAsmStatusCode.
					CmdStatusCode cmdStatusCode = (CmdStatusCode)getInfoRsp.GetUint16(TLV.TAG_STATUS_CODE, 0);

					if (cmdStatusCode == CmdStatusCode.UAF_CMD_STATUS_OK)
					{
						// GET_INFO is success, get the list of Authenticators
						var authApiVersion = getInfoRsp.GetByte(TLV.TAG_UAF_PROTOCOL, 0);
						m_Log.DebugFormat("GET_INFO API Version={0}", authApiVersion);

						// One TAG_AUTHENTICATOR_INFO tag per authenticator. The protocol byte read
						// above is copied into each authenticator's metadata.
						int numAuthenticators = getInfoRsp.GetTagCount(TLV.TAG_AUTHENTICATOR_INFO);
						getInfoOut.Authenticators = new List<AuthenticatorInfo>();
						m_Log.DebugFormat("TLV has {0} Authenticator Info Tags", numAuthenticators);
						// Each pass parses one nested authenticator TLV into a fresh
						// AuthenticatorInfo and AuthenticatorMetaData. A missing nested block ends
						// the whole discovery with ERROR before the caching step at the end.
						for (int i = 0; i < numAuthenticators; i++)
						{
							AuthenticatorInfo authInfo = new AuthenticatorInfo();
							AuthenticatorMetaData metaAuthInfo = new AuthenticatorMetaData();
							
							metaAuthInfo.ApiVersion = authApiVersion;
							authInfo.asmVersions = m_AsmVersion;

							byte[] rspResult = getInfoRsp.GetBytes(TLV.TAG_AUTHENTICATOR_INFO, i);
							if (rspResult == null)
							{
								return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR;
							}

							TlvHelper getInfoRspData = new TlvHelper(rspResult);
							authInfo.authenticatorIndex = getInfoRspData.GetByte(TLV.TAG_AUTH_INDEX, 0);

							authInfo.aaid = getInfoRspData.GetString(TLV.TAG_AAID, 0);
							// AAIDs are kept upper-case, so later AAID lookups in the registration
							// store use one casing; a null AAID stays null.
							authInfo.aaid = authInfo.aaid?.ToUpper();
								
							m_Log.Debug($"Authenticator: Index = {authInfo.authenticatorIndex}"
										+ $" AAID is {authInfo.aaid}");

							//** process UAF Authenticator Options (AuthOptions) - optional!
							byte[] bitSet = getInfoRspData.GetBytes(TLV.TAG_AUTH_OPTIONS, 0);
							// Options block, read with BitConverter in machine byte order: flags
							// (2 bytes at offset 0), max key handles (1 at 2), user verification
							// (4 at 3), key protection (2 at 7), matcher protection (2 at 9),
							// tcDisplay (2 at 11), algorithm (2 at 13), 15 bytes in all. A shorter
							// block makes BitConverter throw, which ends discovery with ERROR.
							if (bitSet != null)
							{
								int outIdx = 0;
								ushort bitSetFlags = BitConverter.ToUInt16(bitSet, outIdx);
								outIdx += 2;
								// Each flag test only sets its boolean when the bit is present; a
								// cleared bit leaves the field at its default.
								if ((bitSetFlags & IOC_AUTHENTICATOR_OPTIONS.SECOND_FACTOR) == IOC_AUTHENTICATOR_OPTIONS.SECOND_FACTOR)
								{
									authInfo.isSecondFactorOnly = true;
								}
								if ((bitSetFlags & IOC_AUTHENTICATOR_OPTIONS.ROAMING) == IOC_AUTHENTICATOR_OPTIONS.ROAMING)
								{
									authInfo.isRoamingAuthenticator = true;
								}
								if ((bitSetFlags & IOC_AUTHENTICATOR_OPTIONS.HAS_SETTINGS) == IOC_AUTHENTICATOR_OPTIONS.HAS_SETTINGS)
								{
									authInfo.hasSettings = true;
								}
								if ((bitSetFlags & IOC_AUTHENTICATOR_OPTIONS.REQUIRES_ENROLLMENT) == IOC_AUTHENTICATOR_OPTIONS.REQUIRES_ENROLLMENT)
								{
									authInfo.isUserEnrolled = true;
								}

								metaAuthInfo.MaxKeyHandles = bitSet[outIdx];
								outIdx += 1;
								authInfo.userVerification = BitConverter.ToUInt32(bitSet, outIdx);
								outIdx += 4;
								authInfo.keyProtection = BitConverter.ToUInt16(bitSet, outIdx);
								outIdx += 2;
								authInfo.matcherProtection = BitConverter.ToUInt16(bitSet, outIdx);
								outIdx += 2;
								authInfo.tcDisplay = BitConverter.ToUInt16(bitSet, outIdx);
								outIdx += 2;
								authInfo.authenticationAlgorithm = BitConverter.ToUInt16(bitSet, outIdx);

							}
							// With the silent feature off, a silent authenticator is skipped
							// entirely. It goes into neither getInfoOut nor Authenticators, so
							// later calls with its index return AUTHENTICATOR_DISCONNECTED.
							if (!m_Config.IsFidoSilentEnabled() && authInfo.IsSilentAuthenticator())
							{
								m_Log.Debug($"Silent Authenticator {authInfo.aaid} is disabled");
							}
							else
							{
								//** TAG_TC_DISPLAY_CONTENT_TYPE  (optional)
								authInfo.tcDisplayContentType = getInfoRspData.GetString(TLV.TAG_TC_DISPLAY_CONTENT_TYPE, 0);

								//** TAG_TC_DISPLAY_PNG_CHARACTERISTICS (optional)
								if (getInfoRspData.GetBytes(TLV.TAG_TC_DISPLAY_PNG_CHARACTERISTICS, 0) != null)
								{
									m_Log.Warn("Processing of TAG_TC_DISPLAY_PNG_CHARACTERISTICS is NOT IMPLEMENTED");
								}

								//** TAG_ASSERTION_SCHEME
								authInfo.assertionScheme = getInfoRspData.GetString(TLV.TAG_ASSERTION_SCHEME, 0);

								//** TAG_ATTESTATION_TYPES -- Optional tag.
								byte[] rspAttestTypesBytes = getInfoRspData.GetBytes(TLV.TAG_ATTESTATION_TYPES, 0);
								// Attestation types are read as consecutive 2-byte values, and a
								// trailing odd byte is ignored. For example, 5 bytes give two
								// values, read at offsets 0 and 2.
								if (rspAttestTypesBytes != null)
								{
									authInfo.attestationTypes = new List<ushort>();
									for (int idx = 0; idx + 1 < rspAttestTypesBytes.Length; idx = idx + 2)
									{
										authInfo.attestationTypes.Add(BitConverter.ToUInt16(rspAttestTypesBytes, idx));
									}
								}

								//** TAG_SUPPORTED_EXTENSION_ID -- Optional tag.
								int numSuppExts = getInfoRspData.GetTagCount(TLV.TAG_SUPPORTED_EXTENSION_ID);
								// When the tag is absent, supportedExtensionIDs stays null rather
								// than becoming an empty array.
								if (numSuppExts > 0)
								{
									authInfo.supportedExtensionIDs = new string[numSuppExts];
									for (int idx = 0; idx < numSuppExts; idx++)
									{
										authInfo.supportedExtensionIDs[idx] = getInfoRspData.GetString(TLV.TAG_SUPPORTED_EXTENSION_ID, idx);
									}
								}

								// Every accepted authenticator goes into this call's output. The
								// shared list takes only indexes it has not seen yet, so a
								// repeated discovery keeps the first metadata object for an index.
								getInfoOut.Authenticators.Add(authInfo);
								if (!Authenticators.Any(x => x.AuthInfo.authenticatorIndex == authInfo.authenticatorIndex))
								{
									metaAuthInfo.AuthInfo = authInfo;
									metaAuthInfo.RegistrationData = m_RegistrationData;
									Authenticators.Add(metaAuthInfo);

									// Title, description and attachment hint are set only for
									// newly listed authenticators. The AuthenticatorInfo object is
									// shared by reference with getInfoOut, so the output shows
									// them too.
									if (metaAuthInfo.IsSilentAuthenticator())
									{
										authInfo.title = Resource.SilentAuthTitleText;
										authInfo.description = Resource.SilentAuthDescriptionText;
										authInfo.attachmentHint = AuthnrCharactistics.ATTACHMENT_HINT_INTERNAL;
									}
									else if (metaAuthInfo.IsFingerPrintAuthenticator())
									{
										authInfo.title = Resource.FingerprintAuthTitleText;
										authInfo.description = Resource.FingerprintAuthDescriptionText;
										authInfo.attachmentHint = AuthnrCharactistics.ATTACHMENT_HINT_INTERNAL;
									}
								}
							}
						}

					}
					else    // Authenticator GET_INFO Not successful
					{
						m_Log.DebugFormat("Authenticator GET_INFO  Failed :  Status code={0}", cmdStatusCode);
						// The authenticator's failure status is translated. getInfoOut is returned
						// as created, and the caching step is skipped.
						return ToAsmStatusCode(cmdStatusCode);
					}
				}
				else    // Authenticator not responding!!
				{
					m_Log.Error("FIDO Authenticator Failed to return data");
					// No reply at all is reported as ACCESS_DENIED with a null output.
					getInfoOut = null;
					return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ACCESS_DENIED;
				}
			}
			catch (BCAXInterface.PabeNoDefaultProviderExecption e)
			{
				// A missing default provider counts as success with no authenticators, so
				// InitializeAsync logs no warning. Authenticators stays empty, so a later call
				// queries the provider again.
				m_Log.Error("No Default Provider Found : ", e);
				getInfoOut.Authenticators = null;
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_OK;
			}
			catch (Exception e)
			{
				m_Log.Error("Exception communicating with Authenticator", e);
				// Any other exception, such as a too-short options block, gives ERROR with a null
				// output.
				getInfoOut = null;
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR;
			}

			// Reached only after a full successful parse. Later calls receive this object for as
			// long as Authenticators is non-empty.
			m_GetInfoOut = getInfoOut;
			return Uaf.Asm.StatusCode.UAF_ASM_STATUS_OK;
		}

		/// <summary>
		/// do UAF registration
		/// </summary>
		///   C_REGISTER_EXT (UAF)
		///		C_REGISTER_FINALCHALLENGE
		///		C_ID_APPID
		///		C_EXTNS_TUPLE
		///		C_SEALED_AUTH;
		///		C_ID_KEYHANDLE_ACCESS_TOKEN
		///
		///   R_REGISTER_EXT (UAF)
		///		R_ASSERTION
		///		R_EXTNRSP_TUPLE
		///		R_ASSERTION_SCHEME
		///		R_TOKEN (SGX)
		/// <param name="authenticatorIndex"></param>
		/// <param name="registerIn"></param>
		/// <param name="registerOut"></param>
		/// <returns></returns>
		public Uaf.Asm.StatusCode Register(ushort authenticatorIndex, RegisterIn registerIn, out RegisterOut registerOut, Extension[] exts, string serverChallenge)
		{
			// registerOut is non-null on every return, but it is filled only on success.
			registerOut = new RegisterOut();

			try
			{
				// The index must have been listed by GetInfo; an unknown index returns
				// AUTHENTICATOR_DISCONNECTED.
				AuthenticatorMetaData authenticator = Authenticators.FirstOrDefault(x => x.AuthInfo.authenticatorIndex == authenticatorIndex);
				if (authenticator == null || authenticator.AuthInfo == null)
				{
					m_Log.DebugFormat($"Authenticator {authenticatorIndex} not found");
					return Uaf.Asm.StatusCode.UAF_ASM_STATUS_AUTHENTICATOR_DISCONNECTED;
				}
				AuthenticatorInfo authInfo = authenticator.AuthInfo;
				byte[] accessToken = ConstructKeyHandleAccessToken(registerIn.appID, null);
				SHA256 sha256 = SHA256.Create();
				// The authenticator receives the 32-byte SHA-256 digest of the UTF-8 final
				// challenge, not the text. The digest and the access token are computed once and
				// reused on a retry.
				byte[] finalChall = sha256.ComputeHash(Encoding.UTF8.GetBytes(registerIn.finalChallenge));

				//** Don't check the args...pass them along to the authenticator and let them fail.

				//** Create the UAF Register Command TLV
				TlvHelper registerCmd = new TlvHelper();
				registerCmd.AddByte(TLV.TAG_AUTH_INDEX, (byte)authenticatorIndex);  //** Mandatory Arg, Authenticator instance to receive command

				// TAG_APPID is left out when appID is blank.
				if (!string.IsNullOrWhiteSpace(registerIn.appID))
				{
					registerCmd.Add(TLV.TAG_APPID, registerIn.appID);                //** Mandatory Arg;
				}
				registerCmd.Add(TLV.TAG_FINALCHALLENGE, finalChall);             //** Mandatory Arg (hashed)
				registerCmd.Add(TLV.TAG_USERNAME, registerIn.username);          //** Optional Arg
				registerCmd.Add(TLV.TAG_ATTESTATION_TYPE, registerIn.attestationType);   //** Optional Arg
				registerCmd.Add(TLV.TAG_KEYHANDLE_ACCESS_TOKEN, accessToken);     //** Mandatory Arg
				// Each extension becomes a nested TLV holding its ID and base64url-decoded data.
				// It goes under the mandatory or the optional extension tag, depending on
				// fail_if_unknown.
				if (exts != null)
				{
					foreach (var ext in exts)
					{
						TlvHelper extTlv = new TlvHelper();
						extTlv.Add(TLV.TAG_EXTENSION_ID, ext.id);
						extTlv.Add(TLV.TAG_EXTENSION_DATA, Utility.FromBase64UrlString(ext.data));
						if (ext.fail_if_unknown)
						{
							registerCmd.Add(TLV.TAG_EXTENSION, extTlv.ToBytes());
						}
						else
						{
							registerCmd.Add(TLV.TAG_EXTENSION_OPTIONAL, extTlv.ToBytes());
						}

						// Each RP binding request or auth extension adds the challenge once more,
						// so two such extensions produce two challenge tags.
						if (ext.id == RP_BINDING_REQ_EXT || ext.id == RP_BINDING_AUTH_EXT)
						{
							//** add server challenge to tlv.
							registerCmd.Add(TAG_SERVER_CHALLENGE, Utility.FromBase64UrlString(serverChallenge));
						}
					}
				}

				//** Reg can be called multiple times if BAD_KEY is encountered
				bool repeat = false;
				// Allows one reprovisioning per call. A second key rejection returns the mapped
				// status instead of looping.
				bool reprovision_attempted = false;
				do
				{
					repeat = false;

					//** do this again in case provisioning occurred.
					byte[] sealedData = GetSealedData(authenticator);
					// Fetched on every pass so that a retry carries the data from reprovisioning.
					// GetSealedData may provision by itself when nothing usable is cached, and a
					// null result ends the call with ERROR.
					if (sealedData == null)
					{
						m_Log.Error("Provisioned Data not available: Bailing out!");
						return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR;
					}
					registerCmd.Add(TAG_PROVISION_SEALED_DATA, sealedData);            //** Mandatory Arg

					TlvHelper cmdTlv = new TlvHelper();
					// The whole argument TLV is wrapped under the REGISTER tag, rebuilt on each
					// pass from the current registerCmd.
					cmdTlv.Add(TLV.TAG_REGISTER_CMD, registerCmd.ToBytes());

					//** Send Command and get Response
					byte[] outBytes = m_FidoManager.SendUAFCommand(cmdTlv.ToBytes());

					if (outBytes != null)
					{
						//** Check the results
						TlvHelper registerRsp = new TlvHelper(outBytes, true);
						// Three key-rejection codes lead to reprovisioning. OK parses the
						// assertion, USER_NOT_ENROLLED is passed through, and the rest go to
						// ToAsmStatusCode.
						CmdStatusCode cmdStatusCode = (CmdStatusCode)registerRsp.GetUint16(TLV.TAG_STATUS_CODE, 0);

						//** Try again.
						if ((cmdStatusCode == CmdStatusCode.RP_PUBLIC_KEY_NOT_IN_WHITELIST)
							|| (cmdStatusCode == CmdStatusCode.BAD_KEY_BLOB)
							|| cmdStatusCode == CmdStatusCode.RP_MR_SIGNER_NOT_IN_WHITELIST)
						{
							//** Trigger reprovisioning.
							m_Log.Debug("RP Public Key not in White-list or Bad Key (token)");

							// First rejection: if reprovisioning succeeds, the old sealed data is
							// removed and the loop runs again. If it fails, ACCESS_DENIED is
							// returned.
							if (!reprovision_attempted)
							{
								if (ReprovisionSealedData(authenticator))
								{
									//** remove token and try again.
									registerCmd.Remove(TAG_PROVISION_SEALED_DATA);
									repeat = true;
									reprovision_attempted = true;
									continue;
								}
								else 
								{
									//This can happen in situations where the CLS endpoint is configured with wrong IP, which is used in attestation cert.
									m_Log.Error("Sealed Data not available: Check provisioning!");
									return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ACCESS_DENIED;
								}
							}
							else
							{
								return ToAsmStatusCode(cmdStatusCode);
							}
						}
						else if (cmdStatusCode == CmdStatusCode.UAF_CMD_STATUS_OK)
						{
							//** Extract and construct response data
							//** Populate the assertion scheme
							registerOut.assertionScheme = authInfo.assertionScheme;

							//** Get the assertion from the authenticator and encode it for XML
							byte[] assert = registerRsp.GetBytes(TLV.TAG_UAF_ASSERTION, 0);
							// The assertion is parsed again here only to reach the key
							// registration block. If that block is missing, ERROR is returned with
							// registerOut.assertion already set.
							registerOut.assertion = Utility.ToBase64UrlString(assert);

							TlvHelper assertTlv = new TlvHelper(assert, true);
							byte[] keyData = assertTlv.GetBytes(TLV.TAG_KEYREGISTRATION_DATA, 0);
							if (keyData == null)
							{
								m_Log.Debug("No Key Registration Data");
								return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR;
							}

							TlvHelper keyDataTlv = new TlvHelper(keyData);
							// The stored entry links appID, key handle, the KeyID from the key
							// registration data and the AAID. Deregister and sign look
							// registrations up by these.
							m_RegistrationData.Add(registerIn.appID,
								registerRsp.GetBytes(TLV.TAG_KEYHANDLE, 0),
								Utility.ToBase64UrlString(keyDataTlv.GetBytes(TLV.TAG_KEYID, 0)),
								authenticator.AuthInfo.aaid);
						}
						else if (cmdStatusCode == CmdStatusCode.UAF_CMD_STATUS_USER_NOT_ENROLLED)
						{
							// Handled before the generic mapping, which would turn
							// USER_NOT_ENROLLED into ACCESS_DENIED.
							return Uaf.Asm.StatusCode.UAF_ASM_STATUS_USER_NOT_ENROLLED;  //** ASM Defined	
						}
						else
						{
							m_Log.Debug($"Authenticator REGISTER_CMD Response : Status code={cmdStatusCode}");
							return ToAsmStatusCode(cmdStatusCode);
						}
					}
					else
					{
						m_Log.Error("No response data for Register command TLV");
						return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR;
					}
				} while (repeat);
			}
			catch (Exception e)
			{
				// Any exception gives ERROR. This includes a null appID, because
				// Encoding.ASCII.GetBytes throws on null while the access token is built.
				m_Log.Debug($"Exception in Reg operation", e);
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR;
			}
			finally
			{
				// Runs on every exit path, including the early returns inside the loop.
				m_RegistrationData?.Unload();
			}

			// Reached when the loop ends with repeat false after an OK reply that stored the
			// registration.
			return Uaf.Asm.StatusCode.UAF_ASM_STATUS_OK;
		}

		/// <summary>
		/// Try provisioning of sealed key again, as the provisioned sealed data is bad or not found.
		/// </summary>
		/// <param name="authenticator"></param>
		/// <returns>True, if did provsioned again and will have to retry the operation.</returns>
		private bool ReprovisionSealedData(AuthenticatorMetaData authenticator)
		{
			// Applet-based authenticators use the UAF applet provisioner and IsSgxBased ones the
			// BCA provisioner, each given 10000 ms. An authenticator of neither kind yields false,
			// which Register and Authenticate turn into ACCESS_DENIED.
			bool provisionSuccess = false;

			if (authenticator.IsAppletBased())
			{
				m_Log.Debug("applet: Start Provisioning");
				provisionSuccess = m_FidoUafAppletProvisioner.Provision(10000); // 10 secs timeout
				m_Log.DebugFormat("applet: Provisioning Complete : success = {0}", provisionSuccess);
			}
			else if (authenticator.IsSgxBased())
			{
				m_Log.Debug("BCA-SGX: Start Provisioning");
				provisionSuccess = m_FidoBcaProvisioner.Provision(10000); // 10 secs timeout
				m_Log.DebugFormat("BCA-SGX: Provisioning Complete : success = {0}", provisionSuccess);
			}
			else
			{
				m_Log.Error("AAID provisioning type lookup failed!");
			}
			return provisionSuccess;
		}

		/// <summary>
		/// do UAF authentication
		/// </summary>
		///   C_SIGN_EXT (UAF)
		///		C_AUTH_FINALCHALLENGE
		///		C_ID_APPID
		///		C_SIGN_TRANSACTION_CONTENT
		///		C_SEALED_AUTH
		///		C_ID_KEYHANDLE
		///		C_EXTNS_TUPLE (future)
		///		C_ID_KEYHANDLE_ACCESS_TOKEN
		///
		///   R_SIGN_EXT (UAF)
		///		R_ASSERTION
		///		R_TOKEN (SGX)
		///
		/// <param name="authenticatorIndex"></param>
		/// <param name="authIn"></param>
		/// <param name="authOut"></param>
		/// <returns></returns>
		public Uaf.Asm.StatusCode Authenticate(ushort authenticatorIndex, AuthenticateIn authIn, out AuthenticateOut authOut, Extension[] exts, string serverChallenge)
		{
			// authOut is non-null on every return, but it is filled only after an OK reply.
			authOut = new AuthenticateOut();
			AuthenticatorMetaData authenticator = null;

			try
			{
				authenticator = Authenticators.FirstOrDefault(x => x.AuthInfo.authenticatorIndex == authenticatorIndex);
				if (authenticator == null || authenticator.AuthInfo == null)
				{
					m_Log.DebugFormat($"Authenticator {authenticatorIndex} not found");
					return Uaf.Asm.StatusCode.UAF_ASM_STATUS_AUTHENTICATOR_DISCONNECTED;
				}

				// The access token and the final-challenge digest are built once, while the SIGN
				// command itself is rebuilt on each pass of the loop.
				byte[] accessToken = ConstructKeyHandleAccessToken(authIn.appID, null);
				SHA256 sha256 = SHA256.Create();
				byte[] finalChallHash = sha256.ComputeHash(Encoding.UTF8.GetBytes(authIn.finalChallenge));

				//** Sign Command may be repeated in the case of "Bad Key"
				bool repeat = false;
				// reprovision_attempted limits the call to one reprovisioning. bad_key_encountered
				// changes the outcome when no handle is found, from ACCESS_DENIED to
				// KEY_DISAPPEARED_PERMANENTLY, once a handle has been rejected.
				bool reprovision_attempted = false;
				bool bad_key_encountered = false;
				do
				{
					//** Create the UAF SIGN Command TLV
					TlvHelper signCmd = new TlvHelper();
					signCmd.AddByte(TLV.TAG_AUTH_INDEX, (byte)authenticatorIndex);      //** Mandatory Arg, Authenticator instance to receive command
					signCmd.Add(TLV.TAG_APPID, authIn.appID);                            //** Mandatory Arg
					signCmd.Add(TLV.TAG_FINALCHALLENGE, finalChallHash);                 //** Mandatory Arg
					// Each non-blank transaction content is added as its own base64url-decoded
					// tag; blank entries are skipped.
					if (authIn.transaction != null && authIn.transaction.Count > 0)
					{
						foreach (var tr in authIn.transaction)
						{
							if (!string.IsNullOrWhiteSpace(tr.content))
							{
								signCmd.Add(TLV.TAG_TRANSACTION_CONTENT, Utility.FromBase64UrlString(tr.content));  //** Optional Arg
							}
						}
					}
					signCmd.Add(TLV.TAG_KEYHANDLE_ACCESS_TOKEN, accessToken);           //** Mandatory Arg

					// Only IsSgxBased authenticators get sealed data in SIGN. signCmd is new on
					// each pass, so after reprovisioning the data is fetched again.
					if (authenticator.IsSgxBased() && signCmd.GetTagCount(TAG_PROVISION_SEALED_DATA) == 0)
					{
						byte[] sealedData = GetSealedData(authenticator);
						if (sealedData == null)
						{
							m_Log.Error("Provisioned Data not available: Bailing out!");
							return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR;
						}
						signCmd.Add(TAG_PROVISION_SEALED_DATA, sealedData);                            //** Mandatory Arg
					}

					// Key handle choice: with keyIDs and a non-roaming authenticator, the store's
					// match for authIn is used. With keyIDs and a roaming authenticator, no handle
					// is sent. Without keyIDs, the most recent registration for the appID and AAID
					// is used.
					RegistrationData registrationData = null;
					var keyIdsGiven = authIn.keyIDs != null && authIn.keyIDs.Count > 0;
					if (keyIdsGiven)
					{
						if (!authenticator.AuthInfo.isRoamingAuthenticator) //** Roaming Authenticators do not store Key Handles!
						{
							registrationData = m_RegistrationData.GetKeyHandle(authIn);
							if (registrationData != null)
							{
								signCmd.Add(TLV.TAG_KEYHANDLE, registrationData.KeyHandle);
							}
							else if (bad_key_encountered)	// If there are no key handles left then stop with the retries.
							{
								m_Log.Info("No Key Handles found: UAF_ASM_STATUS_KEY_DISAPPEARED_PERMANENTLY");
								return Uaf.Asm.StatusCode.UAF_ASM_STATUS_KEY_DISAPPEARED_PERMANENTLY;
							}
							else
							{
								m_Log.Error("No Key Handles found: ACCESS_DENIED");
								return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ACCESS_DENIED;
							}
						}
					}
					else
					{
						m_Log.Debug("No Key Handles in AuthenticateIn : Using the most recent");
						registrationData = m_RegistrationData.GetMostRecentKeyHandle(authIn.appID, authenticator.AuthInfo.aaid);
						// Example: on a first pass with no registration the result is
						// ACCESS_DENIED. After BAD_KEY_HANDLE has removed the last registration,
						// the next pass returns KEY_DISAPPEARED_PERMANENTLY.
						if (registrationData == null && (bad_key_encountered))
						{
							m_Log.Info("No Key Handles found: UAF_ASM_STATUS_KEY_DISAPPEARED_PERMANENTLY");
							return Uaf.Asm.StatusCode.UAF_ASM_STATUS_KEY_DISAPPEARED_PERMANENTLY;
						}
						else if (registrationData == null)
						{
							m_Log.Error("No Key Handles found: ACCESS_DENIED");
							return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ACCESS_DENIED;
						}

						signCmd.Add(TLV.TAG_KEYHANDLE, registrationData.KeyHandle);
					}

					// Extensions are encoded exactly as in Register, including one server
					// challenge tag per RP binding request or auth extension.
					if (exts != null)
					{
						foreach (var ext in exts)
						{
							TlvHelper extTlv = new TlvHelper();
							extTlv.Add(TLV.TAG_EXTENSION_ID, ext.id);
							extTlv.Add(TLV.TAG_EXTENSION_DATA, Utility.FromBase64UrlString(ext.data));
							if (ext.fail_if_unknown)
							{
								signCmd.Add(TLV.TAG_EXTENSION, extTlv.ToBytes());
							}
							else
							{
								signCmd.Add(TLV.TAG_EXTENSION_OPTIONAL, extTlv.ToBytes());
							}

							if (ext.id == RP_BINDING_REQ_EXT || ext.id == RP_BINDING_AUTH_EXT)
							{
								//** add server challenge to tlv.
								signCmd.Add(TAG_SERVER_CHALLENGE, Utility.FromBase64UrlString(serverChallenge));
							}
						}
					}

					//** Wrap the command in a parent TLV
					TlvHelper cmdTlv = new TlvHelper();
					cmdTlv.Add(TLV.TAG_SIGN_CMD, signCmd.ToBytes());

					//** Send Command and get Response
					byte[] outBytes = m_FidoManager.SendUAFCommand(cmdTlv.ToBytes());
					if (outBytes != null)
					{
						//** Check the results
						TlvHelper signRsp = new TlvHelper(outBytes, true);
						CmdStatusCode cmdStatusCode = (CmdStatusCode)signRsp.GetUint16(TLV.TAG_STATUS_CODE, 0);

						// OK fills authOut. BAD_KEY_HANDLE drops the registration and retries.
						// Key-blob codes reprovision once. The rest go through ToAsmStatusCode.
						if (cmdStatusCode == CmdStatusCode.UAF_CMD_STATUS_OK)
						{
							repeat = false;

							//** TLV response contains list of Username and KeyHandle tags.
							//** This list may be optional if provided in registrations from server!
							if (!authenticator.AuthInfo.isSecondFactorOnly)
							{
								// The count is only logged; the username and key-handle list is
								// not passed back in authOut.
								int numUsernameAndKeyHandle = signRsp.GetTagCount(TLV.TAG_USERNAME_AND_KEYHANDLE);
								m_Log.DebugFormat("TLV contains {0} TAG_USERNAME_AND_KEYHANDLE tags", numUsernameAndKeyHandle);

							}

							//** Get the SignAssertion from the Authenticator and Convert to URL Safe encoded B64
							byte[] assert = signRsp.GetBytes(TLV.TAG_UAF_ASSERTION, 0);
							// A reply without an assertion gives ERROR with authOut left empty.
							if (assert == null)
							{
								return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR;
							}

							authOut.assertion = Utility.ToBase64UrlString(assert);
							authOut.assertionScheme = authenticator.AuthInfo.assertionScheme;

							byte[] rspKeyHandle = signRsp.GetBytes(TLV.TAG_KEYHANDLE, 0);
							if (rspKeyHandle == null)
							{
								// continue jumps to the while test. repeat is false here, so the
								// loop ends and OK is returned without updating the stored handle.
								continue;
							}

							// The handle returned by the authenticator replaces the stored one for
							// the KeyId used. For a roaming authenticator, registrationData is
							// null, so a null KeyId is passed.
							m_RegistrationData.UpdateKeyHandle(registrationData?.KeyId, rspKeyHandle);
						}
						else if (cmdStatusCode == CmdStatusCode.BAD_KEY_HANDLE)
						{
							m_Log.Debug("Authenticator could not verify: Need to search for another entry");
							// The rejected registration is removed from the store, so the retry
							// yields a different handle or none at all.
							m_RegistrationData.Remove(registrationData?.KeyId, registrationData?.AppId);
							bad_key_encountered = true;
							repeat = true;
							continue;
						}
						else if (cmdStatusCode == CmdStatusCode.BAD_KEY_BLOB || cmdStatusCode == CmdStatusCode.RP_MR_SIGNER_NOT_IN_WHITELIST)
						{
							//** Trigger reprovisioning.
							m_Log.Debug("Authenticator Bad Key (token) : Need to re-provision and retry");

							// One reprovisioning per call, as in Register.
							// RP_PUBLIC_KEY_NOT_IN_WHITELIST is not retried here; it falls to the
							// generic mapping as ACCESS_DENIED.
							if (!reprovision_attempted)
							{
								if (ReprovisionSealedData(authenticator))
								{
									signCmd.Remove(TAG_PROVISION_SEALED_DATA);
									repeat = true;
									reprovision_attempted = true;
									continue;
								}
								else
								{
									//This can happen in situations where the CLS endpoint is configured with wrong IP, which is used in attestation cert.
									m_Log.Error("Sealed Data not available: Check provisioning!");
									return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ACCESS_DENIED;
								}
							}
							else
							{
								m_Log.Error($"Authenticator SIGN Command failed: StatusCode = {cmdStatusCode}");

								return ToAsmStatusCode(cmdStatusCode);
							}
						}
						else
						{
							m_Log.Error($"Authenticator SIGN Command failed: StatusCode = {cmdStatusCode}");

							return ToAsmStatusCode(cmdStatusCode);

						}
					}
					else
					{
						m_Log.Debug("Authenticator SIGN Command failed: not data returned");
						return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR;
					}
				} while (repeat);

				m_Log.Info("Authenticator SIGN Command Successful");

				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_OK;			// Signed OK (no extensions)

			}
			catch (Exception e)
			{
				// Exceptions are logged, and the call falls through to the ERROR return after the
				// finally block.
				m_Log.Error("Problem with ASM Authentication", e);
			}
			finally
			{
				// Unloads the store on every exit, including successful returns from inside the
				// loop.
				m_RegistrationData?.Unload();
			}
			return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR;     // Problem with Authentication
		}

		/// <summary>
		/// do UAF Deregistration
		/// </summary>
		///   C_DEREGISTER_EXT (UAF)
		///		C_ID_APPID
		///		C_ID_KEYHANDLE_ACCESS_TOKEN;
		///		C_ID_KEYHANDLE
		///
		/// <param name="authenticatorIndex"></param>
		/// <param name="deregisterIn"></param>
		/// <param name="deleteAll"> delete all registrations for this appid</param>
		/// <returns>status</returns>
		public Uaf.Asm.StatusCode Deregister(ushort authenticatorIndex, DeregisterIn deregisterIn, bool deleteAll = false)
		{
			// Returns OK whenever it completes, whether or not anything was removed. Exceptions
			// are not caught and reach the caller after the store is unloaded.
			AuthenticatorMetaData authenticator = null;
			bool deleted = false;

			try
			{
				if (deleteAll)
				{
					// deleteAll ignores authenticatorIndex. It removes every registration for the
					// appID, then sends DEREGISTER to each listed authenticator whose AAID has
					// none left.
					deleted = m_RegistrationData.RemoveByAppId(deregisterIn.appID);
					if (deleted)
					{
						foreach (var auth in Authenticators)
						{
							if (!m_RegistrationData.HasAaid(auth.AuthInfo.aaid))
							{
								SendDeregisterToFidoProvider(auth.AuthInfo.authenticatorIndex);
							}
						}
					}
				}
				else
				{
					authenticator = Authenticators.FirstOrDefault(x => x.AuthInfo.authenticatorIndex == authenticatorIndex);
					if (authenticator == null || authenticator.AuthInfo == null)
					{
						m_Log.Debug($"Authenticator {authenticatorIndex} not found");
						return Uaf.Asm.StatusCode.UAF_ASM_STATUS_AUTHENTICATOR_DISCONNECTED;
					}

					//** Search r_data for keyhanlde 
					if (string.IsNullOrWhiteSpace(deregisterIn.keyID))
					{
						// A blank keyID removes every registration of this AAID under the appID;
						// otherwise only the entry matching both keyID and appID is removed.
						deleted = m_RegistrationData.RemoveByAaid(authenticator.AuthInfo.aaid, deregisterIn.appID);
					}
					else
					{
						deleted = m_RegistrationData.Remove(deregisterIn.keyID, deregisterIn.appID);
					}

					// Example: with two keys stored for the AAID, removing one leaves HasAaid true
					// and sends nothing. Removing the second one sends DEREGISTER.
					if (deleted && !m_RegistrationData.HasAaid(authenticator.AuthInfo.aaid))
					{
						//** Send DEREG cmd Command to the Authenticator
						SendDeregisterToFidoProvider(authenticatorIndex);
					}
				}

				if (deleted)
				{
					m_Log.Debug("Status is OK & Key has been deleted");
				}
				else
				{
					m_Log.Debug("Key does not exist.");
				}
			}
			finally
			{
				m_RegistrationData?.Unload();
			}

			return Uaf.Asm.StatusCode.UAF_ASM_STATUS_OK;
		}

		/// <summary>
		/// List the registrations of the authenticator, one entry per appID with its keyIDs
		/// </summary>
		public Uaf.Asm.StatusCode GetRegistrations(ushort authenticatorIndex, out GetRegistrationsOut getRegistrationsOut)
		{
			getRegistrationsOut = new GetRegistrationsOut();

			// The lookup happens before the try, so an unknown index returns without touching or
			// unloading the store.
			AuthenticatorMetaData authenticator = Authenticators.FirstOrDefault(x => x.AuthInfo.authenticatorIndex == authenticatorIndex);
			if (authenticator == null || authenticator.AuthInfo == null)
			{
				m_Log.Debug($"Authenticator {authenticatorIndex} not found");
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_AUTHENTICATOR_DISCONNECTED;
			}

			try
			{
				// Groups this AAID's registrations by appID. For example, (A,k1), (A,k2), (B,k3)
				// give A:[k1,k2] and B:[k3]. No registrations give an empty array.
				getRegistrationsOut.appRegs = m_RegistrationData.GetByAaid(authenticator.AuthInfo.aaid)
					.GroupBy(x => x.AppId)
					.Select(app => new AppRegistration { appID = app.Key, keyIDs = app.Select(x => x.KeyId).ToArray() })
					.ToArray();
			}
			finally
			{
				m_RegistrationData?.Unload();
			}

			return Uaf.Asm.StatusCode.UAF_ASM_STATUS_OK;
		}

		/// <summary>
		/// Ask the authenticator to open its settings
		/// </summary>
		public Uaf.Asm.StatusCode OpenSettings(ushort authenticatorIndex)
		{
			// Only checks that the index is listed. There is no try/catch, so a provider exception
			// reaches the caller.
			if (!Authenticators.Any(x => x.AuthInfo.authenticatorIndex == authenticatorIndex))
			{
				m_Log.Debug($"Authenticator {authenticatorIndex} not found");
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_AUTHENTICATOR_DISCONNECTED;
			}

			TlvHelper settingsCmd = new TlvHelper();
			settingsCmd.AddByte(TLV.TAG_AUTH_INDEX, (byte)authenticatorIndex);  //** Mandatory Arg,

			TlvHelper cmd = new TlvHelper();
			cmd.Add(TLV.TAG_OPEN_SETTINGS_CMD, settingsCmd.ToBytes());

			byte[] outBytes = m_FidoManager.SendUAFCommand(cmd.ToBytes());
			if (outBytes == null)
			{
				m_Log.Debug("No response from FidoProvider");
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR;
			}

			TlvHelper settingsRsp = new TlvHelper(outBytes, true);
			CmdStatusCode cmdStatusCode = (CmdStatusCode)settingsRsp.GetUint16(TLV.TAG_STATUS_CODE, 0);
			m_Log.Debug($"Open Settings Response: Status = {cmdStatusCode}");
			// The authenticator's status is returned through the shared mapping, so an unlisted
			// code becomes ERROR.
			return ToAsmStatusCode(cmdStatusCode);
		}

		/// <summary>
		/// cancel a pending operation
		/// </summary>
		/// <returns></returns>
		public Uaf.Asm.StatusCode Cancel()
		{
			//** Construct Cancel Command TLV
			TlvHelper cancelCmd = new TlvHelper(TLV.TAG_CANCEL_CMD);
			byte[] inBytes = cancelCmd.ToBytes();
			// Null-conditional call: with no provider, outBytes is null and ERROR is returned,
			// which Uninitialize only logs.
			byte[] outBytes = m_FidoManager?.SendUAFCommand(inBytes);

			//** Parse the response
			if (outBytes != null)
			{
				m_Log.Debug($"Received Cancel Response: length = {outBytes.Length}");

				TlvHelper cancelRsp = new TlvHelper(outBytes, true);
				CmdStatusCode cmdStatusCode = (CmdStatusCode)cancelRsp.GetUint16(TLV.TAG_STATUS_CODE, 0);
				m_Log.Debug($"Cancel Response: Status = {cmdStatusCode}");

				return ToAsmStatusCode(cmdStatusCode);
			}
			m_Log.Debug("No response from FidoProvider");
			return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR;
		}
		#endregion

		#region Private Methods

		/// <summary>
		/// Utility to send DEREGISTER command to the Authenticator
		/// </summary>
		/// <param name="authenticatorIndex"></param>
		private void SendDeregisterToFidoProvider(ushort authenticatorIndex)
		{
			// The status is logged but not returned, and a missing reply is ignored, so Deregister
			// reports OK whatever the authenticator answers.
			TlvHelper deregCmd = new TlvHelper();
			deregCmd.AddByte(TLV.TAG_AUTH_INDEX, (byte)authenticatorIndex);  //** Mandatory Arg,

			TlvHelper cmd = new TlvHelper();
			cmd.Add(TLV.TAG_DEREGISTER_CMD, deregCmd.ToBytes());

			byte[] outBytes = m_FidoManager.SendUAFCommand(cmd.ToBytes());

			if (outBytes != null)
			{
				TlvHelper deregRsp = new TlvHelper(outBytes, true);
				CmdStatusCode cmdStatusCode = (CmdStatusCode)deregRsp.GetUint16(TLV.TAG_STATUS_CODE, 0);

				if (cmdStatusCode == CmdStatusCode.UAF_CMD_STATUS_OK)
				{
					m_Log.Debug("Authenticator DEREGISTER command Successful");
				}
				else
				{
					m_Log.Debug($"Authenticator DEREGISTER command failed : {cmdStatusCode}");
				}
			}
		}

		/// <summary>
		/// Utility function to get the sealed data and re-provision if needed
		/// </summary>
		/// <returns>Sealed data</returns>
		private byte[] GetSealedData(AuthenticatorMetaData authenticator)
		{
			// Returns the base64-decoded sealed data from the provisioner for the authenticator's
			// kind, or null. When nothing usable is cached it calls Provision with 10000 ms and
			// checks BlobData again, without using the bool that Provision returns.
			byte[] sealedData = null;
			if (authenticator.IsAppletBased())
			{
				// Applet data is used only while isCertificateValid(0) holds; otherwise
				// provisioning runs even though BlobData exists.
				if (m_FidoUafAppletProvisioner.BlobData != null && m_FidoUafAppletProvisioner.isCertificateValid(0))
				{
					sealedData = Convert.FromBase64String(m_FidoUafAppletProvisioner.BlobData.SealedData);
				}
				else
				{
					if (m_FidoUafAppletProvisioner.BlobData == null)
					{
						m_Log.Warn("Sealed Applet UAF Data not available: provisioning!");
					}
					else
					{
						m_Log.Warn("Sealed Applet UAF Data invalid.");
						m_Log.Warn("At least one of the certificates in attestation cert chain expired, re-provisioning");
					}
					m_FidoUafAppletProvisioner.Provision(10000); // 10 secs timeout

					if (m_FidoUafAppletProvisioner.BlobData != null)
					{
						sealedData = Convert.FromBase64String(m_FidoUafAppletProvisioner.BlobData.SealedData);
					}
					else
					{
						m_Log.Error("Sealed Applet UAF Data not available!");
					}
				}
			}
			else if (authenticator.IsSgxBased())
			{
				// BCA data is read from the static BlobData with no certificate check.
				if (FidoBcaProvisioner.BlobData != null)
				{
					sealedData = Convert.FromBase64String(FidoBcaProvisioner.BlobData.SealedData);
				}
				else
				{
					if (FidoBcaProvisioner.BlobData == null)
					{
						m_Log.Warn("Sealed SGX Data not available:  provisioning!");
					}
					else
					{
						m_Log.Warn("At least one of the certificates in attestation cert chain expired, re-provisioning");
					}
					m_FidoBcaProvisioner.Provision(10000); // 10 secs timeout

					if (FidoBcaProvisioner.BlobData != null)
					{
						sealedData = Convert.FromBase64String(FidoBcaProvisioner.BlobData.SealedData);
					}
					else
					{
						m_Log.Error("Sealed SGX Data not available!");
					}
				}
			}
			else
			{
				// An authenticator of neither kind gets null, which Register and Authenticate turn
				// into ERROR.
				m_Log.Error("AAID provisioning type lookup failed!");
			}
			return sealedData;
		}
		#endregion

		#region Utility Methods
		/// <summary>
		/// Utility method to construct the Access Token from the AppID, the ASM token and the caller's user SID
		/// </summary>
		/// <param name="appID"></param>
		/// <param name="callerID"></param>
		/// <returns>AccessToken</returns>
		private static byte[] ConstructKeyHandleAccessToken(string appID, string callerID)
		{
			// The token is SHA-256 over the ASCII appID, then the AsmToken.GetToken() bytes, then
			// the ASCII SID string of the current user, so the same appID gives a different token
			// for another user. Encoding.ASCII turns non-ASCII characters into '?', so appIDs
			// differing only in such characters hash alike, and a null appID makes GetBytes throw.
			SHA256 sha256 = SHA256.Create();

			//** Build Token string
			string callerUserID = (new Identity()).GetCurrentUserSidString();

			var tokenBytes = Encoding.ASCII.GetBytes(appID)
				.Concat(AsmToken.GetToken())
				.Concat(Encoding.ASCII.GetBytes(callerUserID))
				.ToArray();

			return sha256.ComputeHash(tokenBytes);
		}

		/// <summary>
		/// map internal CmdStatusCode to the UAF ASM Status Code
		/// </summary>
		/// <param name="authnrStatus"></param>
		/// <returns></returns>
		private static Uaf.Asm.StatusCode ToAsmStatusCode(CmdStatusCode authnrStatus)
		{
			//** See "ASM-API_v1.1-ps-20141208.pdf" Page 9 for Error Status Code Descriptions
			if (authnrStatus == CmdStatusCode.UAF_CMD_STATUS_OK)
			{
				// Several authenticator codes fold together. For example, PARAMS_INVALID gives
				// ACCESS_DENIED, while TIMEOUT, CMD_NOT_SUPPORTED and ATTESTATION_NOT_SUPPORTED
				// give ERROR.
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_OK;
			}
			else if (authnrStatus == CmdStatusCode.UAF_CMD_STATUS_ERR_UNKNOWN)
			{
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR;
			}
			else if (authnrStatus == CmdStatusCode.UAF_CMD_STATUS_ACCESS_DENIED)
			{
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ACCESS_DENIED;   //** KeyHandle Access Token Verification Failed.
			}
			else if (authnrStatus == CmdStatusCode.UAF_CMD_STATUS_USER_NOT_ENROLLED)
			{
				// Register checks USER_NOT_ENROLLED itself before calling here, so only the other
				// callers see ACCESS_DENIED for it.
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ACCESS_DENIED;
			}
			else if (authnrStatus == CmdStatusCode.UAF_CMD_STATUS_CANNOT_RENDER_TRANSACTION_CONTENT)
			{
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_CANNOT_RENDER_TRANSACTION_CONTENT;
			}
			else if (authnrStatus == CmdStatusCode.UAF_CMD_STATUS_USER_CANCELLED)
			{
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_USER_CANCELLED;
			}
			else if (authnrStatus == CmdStatusCode.UAF_CMD_STATUS_CMD_NOT_SUPPORTED)
			{
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR;
			}
			else if (authnrStatus == CmdStatusCode.UAF_CMD_STATUS_ATTESTATION_NOT_SUPPORTED)
			{
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR;
			}
			else if (authnrStatus == CmdStatusCode.UAF_CMD_STATUS_PARAMS_INVALID)
			{
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ACCESS_DENIED;
			}
			else if (authnrStatus == CmdStatusCode.UAF_CMD_STATUS_KEY_DISAPPEARED_PERMANENTLY)
			{
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_KEY_DISAPPEARED_PERMANENTLY;
			}
			else if (authnrStatus == CmdStatusCode.UAF_CMD_STATUS_TIMEOUT)
			{
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR;
			}
			else if (authnrStatus == CmdStatusCode.UAF_CMD_STATUS_USER_NOT_RESPONSIVE)
			{
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_USER_NOT_RESPONSIVE;
			}
			else if (authnrStatus == CmdStatusCode.UAF_CMD_STATUS_INSUFFICIENT_RESOURCES)
			{
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_INSUFFICIENT_AUTHENTICATOR_RESOURCES;
			}
			else if (authnrStatus == CmdStatusCode.RP_PUBLIC_KEY_NOT_IN_WHITELIST
				|| authnrStatus == CmdStatusCode.MISSING_RP_BINDING_EXT
				|| authnrStatus == CmdStatusCode.BAD_KEY_BLOB
				|| authnrStatus == CmdStatusCode.BAD_RP_PUBLIC_KEY
				|| authnrStatus == CmdStatusCode.BAD_RP_SIGNATURE_FORMAT
				|| authnrStatus == CmdStatusCode.RP_SIGNATURE_MISMATCH
				|| authnrStatus == CmdStatusCode.RP_COUNTER_NOT_GREATER
				|| authnrStatus == CmdStatusCode.RP_PUBLIC_KEY_NOT_IN_WHITELIST
				|| authnrStatus == CmdStatusCode.RP_MR_SIGNER_NOT_IN_WHITELIST)
			{
				// RP binding and key-blob failures are logged at error level and reported as
				// ACCESS_DENIED.
				m_Log.Error($"Authenticator Status : {authnrStatus}");
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ACCESS_DENIED;
			}
			else
			{
				m_Log.Debug($"Unknown Authenticator Status Code: {authnrStatus}");
				// Any code not listed above becomes ERROR.
				return Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR;
			}
		}
		#endregion
	}
}
