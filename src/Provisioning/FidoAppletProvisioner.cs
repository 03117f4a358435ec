/*
 * Provisions a FIDO applet, UAF or U2F as chosen in the constructor. It runs a four-message
 * exchange (S1, S2, M3, M4) between the applet and a backend endpoint, then saves the resulting
 * sealed data as a base64 blob. Initialize first checks that the platform supports it, then reuses
 * a stored blob if the applet accepts it; otherwise it starts StartProvisioningTask in the
 * background. Both paths report through the base ProvisioningComplete and the
 * OnProvisioningComplete event. BlobData holds the current blob, and isCertificateValid parses it
 * to check certificate expiry, while CleanUp reverses applet initialization.
 */
using log4net;
using Newtonsoft.Json;
using Provisioner;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace FidoManager.Provisioning
{
    class FidoAppletProvisioner : Provisioner.Provisioner
    {
        /// <summary>
        /// Object that define the provisioned blob format
        /// </summary>
        public class AuthenticatorBlobData
        {
            public string SealedData { get; set; }
        }

        /// <summary>
        /// Set only after a stored blob passes IsBlobValid or a new blob is written. It stays null
        /// until then, and while null isCertificateValid returns false.
        /// </summary>
        public AuthenticatorBlobData BlobData { get; private set; }

        private const int EXPIRY_DAYS_DELTA = 30;
        private static string U2FAppletFileName = "iocfidou2f.dalp";
        /// <summary>
        /// Folder next to the running assembly. It is used only to check whether the optional U2F
        /// applet file is installed.
        /// </summary>
        private static string ProgramAppletDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\applets\\";

        /// <summary>
        /// Chosen in the constructor from the protocol, so UAF and U2F instances read and write
        /// separate blob files.
        /// </summary>
        private string BlobFileName;
        private FidoAppletWrapper.FIDO_PROTOCOL ProtocolType;

        public event Provisioner.ProvisioningCompleteHandler OnProvisioningComplete;

        public FidoAppletProvisioner(string endpoint, FidoAppletWrapper.FIDO_PROTOCOL type) : base(endpoint, Constants.ProgramDataDirectory)
        {
            // The logger name combines the type and the protocol, so messages from a UAF instance
            // and a U2F instance can be told apart.
            m_Log = LogManager.GetLogger(typeof(FidoAppletProvisioner) + type.ToString());
            ProtocolType = type;
            if (ProtocolType == FidoAppletWrapper.FIDO_PROTOCOL.UAF)
            {
                this.BlobFileName = Constants.UafBlobFileName;
            }
            else if (ProtocolType == FidoAppletWrapper.FIDO_PROTOCOL.U2F)
            {
                this.BlobFileName = Constants.U2fBlobFileName;
            }
        }

        public void Initialize()
        {
            try
            {
                // Leaves without calling ProvisioningComplete or raising OnProvisioningComplete.
                // With the disabled flag set, later isCertificateValid calls return false and
                // CleanUp skips de-initialization.
                if (!Provisioner.Provisioner.m_IsMeAvailable)
                {
                    m_Log.Debug("ME not available - do not provision");
                    m_ProvisionerDisabled = true; //disable renewals
                    return;
                }

                // U2F Applet is an optional
                if (ProtocolType == FidoAppletWrapper.FIDO_PROTOCOL.U2F)
                {
                    // Only U2F depends on an installed applet file. When the file is absent, the
                    // instance is disabled the same way as when the ME is unavailable.
                    string u2fAppletFullFilePath = ProgramAppletDirectory + U2FAppletFileName;
                    if (!File.Exists(u2fAppletFullFilePath))
                    {
                        m_Log.Debug("U2F applet not available - do not provision");
                        m_ProvisionerDisabled = true; //disable renewals
                        return;
                    }
                }

                // A stored blob is reused only when it exists, has sealed data, and the applet
                // does not reject it. IsBlobValid opens its own applet session for that check.
                AuthenticatorBlobData _BlobData = LoadProvisionBlob<AuthenticatorBlobData>(BlobFileName);

                if ( _BlobData != null
                     && !String.IsNullOrEmpty(_BlobData.SealedData)
                     && IsBlobValid(_BlobData) )
                {
                    // We do have a blob already, so report back as complete.
                    m_Log.Debug("Loading from previously provisioned Blob");
                    BlobData = _BlobData;

                    // Reports success to the base class before raising the event, the same order
                    // the provisioning task uses in its finally block.
                    base.ProvisioningComplete(ProvisioningStartStatus.SUCCESS, true, false);
                    if (OnProvisioningComplete != null)
                    {
                        OnProvisioningComplete(true);
                    }
                }
                else
                {
                    // The returned task is not awaited. Initialize returns while provisioning
                    // continues in the background, and completion arrives only through
                    // OnProvisioningComplete.
                    StartProvisioningTask();
                }
            }
            catch (Exception e)
            {
                // Exceptions, including ones thrown by event handlers, are logged here and not
                // rethrown to the caller.
                m_Log.Error( "Exception caught by FidoAppletProvisioner", e );
            }
        }

        /*
            SealedBlob, is a FIDO_BLOB structure defined as below:
            struct // FIDO_BLOB structure definition
            {
                // Header:

                FIDO_HEADER header;
                uint32_t attestation_cert_size; // Size of attestation certificate in octects
                uint32_t attestation_private_key_enc_size; // Size of encrypted attestation key in octects
                uint32_t attestation_cert_chain_size; // Size of attestation certificate chain in octects
                uint32_t cmac_verification_cert_size; // Size of counter verification certificate
                uint32_t measurement_aes_gcm_signature_size; // Size of OCP signature in octects;

                // Body:

                uint8_t data[MAX_SEALED_BLOB_SIZE]; 
            } applet_sealed_data;

            attestation_cert_size, is the size of the attestation certificate field. It is always present in the blob
            attestation_private_key_enc_size, is the size of the encrypted private key field. It is always present in the blob
            attestation_cert_chain_size, is the size of chain attestation certificate field. It is always present in the blob
            cmac_verification_cert_size, is the size of cmac verification certificate field. It is always present in the blob.
            measurement_aes_gcm_signature_size, is the size of the OCP signature field. 
        */
        // Verification for the applet's sealed blob:
        //  - check the blob's structure is intact (e.g. seal key is still in place)
        private bool IsBlobValid(AuthenticatorBlobData blob)
        {
            // Only a definite rejection makes this return false. Init failure, a failed session,
            // unknown result codes and unexpected exceptions all count as valid, so the stored
            // blob is kept rather than re-provisioned.
            try
            {
                if (FidoAppletWrapper.FidoAppletInit(ProtocolType) == false)
                {
                    m_Log.Error("Applet init has FAILED");
                    return true;
                }
            }
            catch (Exception e)
            {
                m_Log.Error("Applet Initialization Exception", e);
                return true;
            }

            // IntPtr.Zero stands both for "no session opened" and for a failed open. The finally
            // block therefore closes only a handle the applet actually returned.
            IntPtr appletSessionHandle = IntPtr.Zero;
            IntPtr INVALID_SESSION = IntPtr.Zero;

            bool toReturn = true;

            try
            {
                appletSessionHandle = FidoAppletWrapper.FidoAppletOpenSession(ProtocolType);
                if (appletSessionHandle == INVALID_SESSION)
                {
                    m_Log.Error("Session Handle for FIDO Applet FAILED");
                    return true;
                }

                // FromBase64String throws FormatException on a malformed stored string, and the
                // catch below treats that as a corrupt blob.
                int result = FidoAppletWrapper.VerifySealedData(appletSessionHandle, Convert.FromBase64String(blob.SealedData));
                // These two codes are the only ones treated as corruption. Result 0 means the data
                // is intact, and any other code keeps the blob.
                if (result == (int)FidoAppletWrapper.ResultCode.BAD_KEY_BLOB || result == (int)FidoAppletWrapper.ResultCode.IHA_RET_E_INVALID_TOKEN)
                {
                    m_Log.Warn("Applet sealed data is corrupt, kicking off re-provisioning");
                    toReturn = false; // kick off re-provisioning
                }
                else if (result != 0)
                {
                    // Unexpected error, return true to avoid unnecessary re-provisioning
                    m_Log.Debug("FidoAppletWrapper.VerifySealedData() returned an unexpected error code " + result);
                }
                else
                {
                    // no issues with the sealed data
                    m_Log.Debug("Applet sealed data is intact.");
                }
            }
            catch(FormatException)
            {
                m_Log.Error("Unable to convert applet sealed data blob from base64 to binary, assuming bad data");
                toReturn = false; // kick off re-provisioning
            }
            catch (Exception e)
            {
                m_Log.Error("Caught exception while verifying applet sealed data blob", e);
                // Unexpected exception, return true to avoid unnecessary re-provisioning
            }
            finally
            {
                // Runs on every exit, including the early return after a failed open. In that case
                // the handle is still zero and nothing is closed.
                if (appletSessionHandle != INVALID_SESSION)
                {
                    FidoAppletWrapper.FidoAppletCloseSession(appletSessionHandle);
                }
            }

            return toReturn;
        }

        /// <summary>
        /// The exchange always runs on a thread-pool task, whatever sync is; sync is only forwarded
        /// to ProvisioningStart and ProvisioningComplete. Every return inside the lambda still
        /// passes through the finally block, so the base class always receives an outcome.
        /// </summary>
        protected override Task StartProvisioningTask(bool sync = false)
        {
            // Run in task to make async
            return Task.Run(async () =>
            {
                IntPtr appletSessionHandle = IntPtr.Zero;
                IntPtr INVALID_SESSION = IntPtr.Zero;

                bool provisioningSuccessful = false;

                // Starts as FAILED so that, if ProvisioningStart itself throws, the finally block
                // reports a failed start rather than an unset status.
                ProvisioningStartStatus startStatus = ProvisioningStartStatus.FAILED;

                try
                {
                    // Any status other than SUCCESS ends the task here. The finally block then
                    // reports that status with provisioningSuccessful still false.
                    startStatus = ProvisioningStart(sync);

                    // If we aren't starting then stop here
                    if (startStatus != ProvisioningStartStatus.SUCCESS)
                    {
                        return;
                    }

                    // ProvisionEpid must return 0 before the applet is initialized and a session
                    // is opened for the exchange.
                    int epidProvisioningResult = FidoAppletWrapper.ProvisionEpid();
                    if (epidProvisioningResult != 0)
                    {
                        m_Log.Error("Provision Epid FAILED - Can't Proceed.");
                        return;
                    }
                    if (FidoAppletWrapper.FidoAppletInit(ProtocolType) == false)
                    {
                        m_Log.Error("Applet init has FAILED");
                        return;
                    }

                    appletSessionHandle = FidoAppletWrapper.FidoAppletOpenSession(ProtocolType);

                    if (appletSessionHandle == INVALID_SESSION)
                    {
                        m_Log.Error("Session Handle for FIDO Applet FAILED");
                        return;
                    }

                    // S1 comes from the applet and is sent to the backend as base64 with
                    // sessionstate 1, as the first message.
                    var s1 = FidoAppletWrapper.GetS1(appletSessionHandle);
                    if (s1 == null)
                    {
                        m_Log.Error("Failed to get S1 from applet");
                        return;
                    }
                    m_Log.Debug("Got the S1.");

                    SigmaInfo sigmaRequest = new SigmaInfo { sessionstate = 1, data = Convert.ToBase64String(s1) };
                    // The reply carries S2 in data, plus a sessionid that ties the second post to
                    // this exchange.
                    SigmaInfo sigmaResponse = await PostDataToBackEnd(sigmaRequest, m_RestEndPoint);

                    byte[] s2;

                    if (sigmaResponse == null || String.IsNullOrEmpty(sigmaResponse.data))
                    {
                        m_Log.Error("IOC Backend FAILED to return S2");
                        return;
                    }
                    s2 = Convert.FromBase64String(sigmaResponse.data);
                    m_Log.Debug("Got the S2.");

                    // The applet consumes S2 in the same session and produces M3. The session must
                    // therefore stay open across both backend round trips.
                    var m3 = FidoAppletWrapper.ProcessS2GetM3(appletSessionHandle, s2);
                    if (m3 == null)
                    {
                        m_Log.Error("FidoAppletWrapper FAILED to get M3");
                        return;
                    }

                    m_Log.Debug("Got the M3.");

                    // The same request object is reused for the second post, now carrying
                    // sessionstate 3, the sessionid from the first reply, and M3.
                    sigmaRequest.sessionstate = 3;
                    sigmaRequest.sessionid = sigmaResponse.sessionid;
                    sigmaRequest.data = Convert.ToBase64String(m3);
                    sigmaResponse = await PostDataToBackEnd(sigmaRequest, m_RestEndPoint);

                    byte[] m4;
                    if (sigmaResponse == null || String.IsNullOrEmpty(sigmaResponse.data))
                    {
                        m_Log.Error("IOC Backend FAILED to return M4");
                        return;
                    }
                    m4 = Convert.FromBase64String(sigmaResponse.data);
                    m_Log.Debug("Got the M4.");

                    // M4 completes the exchange. A null or empty result counts as failure, and
                    // nothing is written.
                    var appletSealedData = FidoAppletWrapper.ProcessM4ReturnSealedData(appletSessionHandle, m4);
                    if (appletSealedData != null && appletSealedData.Length > 0)
                    {
                        m_Log.Debug( "We got the SealedData!" );

                        var newBlob = new AuthenticatorBlobData();
                        newBlob.SealedData = Convert.ToBase64String(appletSealedData);

                        // If writing throws, the catch logs it, BlobData keeps its old value, and
                        // the task reports failure. On success, the file and BlobData hold the
                        // same base64 string.
                        WriteProvisionBlob(newBlob, BlobFileName);

                        BlobData = newBlob;

                        provisioningSuccessful = true;
                        return;
                    }
                    else
                    {
                        m_Log.Error("FidoAppletWrapper FAILED to get SealedData");
                        return;
                    }
                }
                catch (Exception e)
                {
                    m_Log.Error("EXCEPTION While performing applet provisioning", e);
                    return;
                }
                finally
                {
                    // The session is closed before completion is reported, so it is no longer in
                    // use when listeners run.
                    if (appletSessionHandle != INVALID_SESSION)
                    {
                        FidoAppletWrapper.FidoAppletCloseSession(appletSessionHandle);
                    } 
                    
                    // The base class always learns the outcome. The event is raised only when
                    // IsProvisioningRunning afterwards reports that nothing is still in progress.
                    ProvisioningComplete(startStatus, provisioningSuccessful, sync);

                    if (!IsProvisioningRunning())
                    {
                        if (OnProvisioningComplete != null)
                        {
                            OnProvisioningComplete(provisioningSuccessful);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Given the sealed boot we check the certificates to make sure they will still be valid X days into the future.
        /// 
        /// <param name="days">the number of days from now to check if the certificate is valid
        /// </summary>
        /// <returns>true if the certificates are valid
        //           false if any certificates will expire within the days parameter</returns>
        /// </summary>
        public bool isCertificateValid( int days = 0 )
        {
            // Returns false when the instance is disabled, has no blob, or the data is too short
            // or declares implausible sizes. A malformed base64 string or bad certificate bytes
            // still throw from the decode or the X509Certificate constructor.
            if (m_ProvisionerDisabled)
            {
                return false;
            }
            if (null == BlobData || String.IsNullOrEmpty(BlobData.SealedData))
            {
                return false;
            }

            byte[] sealedData = Convert.FromBase64String(BlobData.SealedData);

            // The first 80 bytes are treated as a fixed header. Size fields are read from it, and
            // region data starts right after it.
            if (sealedData.Length <= 80)
            {
                return false;
            }

            // BitConverter reads each size as a 32-bit integer in the machine's byte order, from
            // fixed header offsets.
            int applet_cert_size = BitConverter.ToInt32(sealedData, 12);
            int chain_cert_size = BitConverter.ToInt32(sealedData, 48);
            int attest_cert_size = BitConverter.ToInt32(sealedData, 52);
            int cmac_cert_size = BitConverter.ToInt32(sealedData, 56);
            int sig_size = BitConverter.ToInt32(sealedData, 60);

            // The first three sizes must be positive. The cmac and signature regions may be
            // zero-length, and the loop below skips any region of length zero.
            if (applet_cert_size <= 0 || chain_cert_size <= 0 || attest_cert_size <= 0 || cmac_cert_size < 0 || sig_size < 0)
            {
                return false;
            }
            // Capping each size at 8192 keeps every start-offset sum far from int overflow: at
            // most 80 + 5 × 8192 = 41040.
            if (applet_cert_size > 8192 || chain_cert_size > 8192 || attest_cert_size > 8192 || cmac_cert_size > 8192 || sig_size > 8192)
            {
                return false;
            }

            // The applet and chain regions are skipped over; only the next three regions are
            // parsed. Example: an applet size of 1000 and a chain size of 2000 put
            // attest_cert_start at 3080. With attest 900 and cmac 0, cmac_cert_start and sig_start
            // are both 3980, and the cmac region is skipped.
            int attest_cert_start = 80 + applet_cert_size + chain_cert_size;
            int cmac_cert_start = attest_cert_start + attest_cert_size;
            int sig_start = cmac_cert_start + cmac_cert_size;

            int[] indexStart = new int[3];
            int[] length = new int[3];

            indexStart[0] = attest_cert_start;
            indexStart[1] = cmac_cert_start;
            indexStart[2] = sig_start;

            length[0] = attest_cert_size;
            length[1] = cmac_cert_size;
            length[2] = sig_size;

            for (int i = 0; i < 3; i++)
            {
                if (length[i] > 0)
                {
                    // A region that runs past the end of the data fails the whole check instead of
                    // reading out of range.
                    if ((indexStart[i] + length[i]) > sealedData.Length)
                    {
                        return false;
                    }
                    byte[] cert = new byte[length[i]];
                    Array.Copy(sealedData, indexStart[i], cert, 0, length[i]);

                    X509Certificate tempCertificate = new X509Certificate(cert);

                    string expireDate = tempCertificate.GetExpirationDateString();
                    tempCertificate.Dispose();

                    // A certificate fails when it expires before now plus days. With days = 30, a
                    // certificate expiring in 10 days makes the method return false at once,
                    // without checking the remaining regions.
                    DateTime certExpiration = DateTime.Parse(expireDate);
                    // See if the certificate will expire within the timeframe desired
                    if (DateTime.Now.AddDays(days) > certExpiration)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public void CleanUp()
        {
            // Initialize sets the disabled flag before any applet init call, so in that case there
            // is nothing to de-initialize.
            if (m_ProvisionerDisabled)
            {
                return;
            }

            // Sessions are closed in the methods that open them, so this only reverses applet
            // initialization.
            FidoAppletWrapper.FidoAppletDeInit();
        }
    }
} // namespace
