/*
 * Obtains and stores a sealed data blob for the FIDO applet. A saved blob is reused when the
 * applet accepts it; otherwise the class runs a four-message exchange with the backend.
 * Construction starts a background task that loads the JSON blob file through the base class and
 * checks it with IsBlobValid, then either marks provisioning complete or calls
 * StartProvisioningAsync. The exchange sends the applet's S1 and gets S2, has the applet turn S2
 * into M3, sends M3 to get M4, and has the applet turn M4 into sealed data that is saved and
 * published in the static BlobData. AttestationCertExpired reads certificate lengths from the
 * decoded blob's header and checks each embedded certificate's expiry.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace FidoManager.Provisioning
{
    /// <summary>
    /// Shape of the blob file, serialized to and from JSON by the base class helpers, with the
    /// applet's sealed bytes held as a Base64 string.
    /// </summary>
    public class AuthenticatorBlobData
    {
        public string SealedData { get; set; }
    }

    public class AppletProvisioner : BaseProvisioner 
    {
        /// <summary>
        /// Joined to Constants.ProgramDataDirectory by the base load and write helpers; both paths
        /// use this name, so a blob written by one run is found by the next construction.
        /// </summary>
        private static readonly string BlobFileName = "FidoApplet.blob";
        /// <summary>
        /// Static, so it is shared by every instance. It is set after a blob passes IsBlobValid or
        /// after a successful exchange, and AttestationCertExpired reads it; it stays null until
        /// one of those happens.
        /// </summary>
        public static AuthenticatorBlobData BlobData { get; private set; } = null;
        /// <summary>
        /// Raised with the success flag. On the exchange path it fires only once the base state has
        /// left IN_PROGRESS.
        /// </summary>
        public event ProvisioningCompleteHandler OnProvisioningComplete;

        /// <summary>
        /// The base constructor runs first, storing the endpoint and creating the program data
        /// directory. The load-or-provision work then runs on a thread-pool task, so the
        /// constructor returns at once.
        /// </summary>
        public AppletProvisioner(string endpoint) : base(endpoint)
        {
            m_Log = log4net.LogManager.GetLogger(typeof(AppletProvisioner));

            // attempt to provision blob asynchronously, kick off a new provisioning session if couldnt load from previous blob
            Task.Run(() =>
            {
                try
                {
                    var blobData = LoadProvisionBlob<AuthenticatorBlobData>(BlobFileName);
                    // All three checks must pass for the blob to be reused. The null and empty
                    // checks come first because IsBlobValid Base64-decodes SealedData.
                    if (blobData != null && !String.IsNullOrEmpty(blobData.SealedData) && IsBlobValid(blobData))
                    {
                        m_Log.Debug("Loading from previously provisioned Blob");
                        BlobData = blobData;
                        // Sets the base state to COMPLETE and rewinds both retry policies; the
                        // sync argument has no effect on the success path.
                        ProvisioningComplete(true, false);
                        OnProvisioningComplete?.Invoke(true);
                    }                    
                    else
                    {                        
                        // The returned task is not awaited. Exceptions inside the exchange are
                        // handled by that task's own catch block, not by the catch below.
                        StartProvisioningAsync();
                    }
                }
                catch (Exception e)
                {
                    m_Log.Error("Exception caught by AppletProvisioner", e);
                }
            });
        }

        /// <summary>
        /// Returns false only when the applet flags the sealed data as corrupt or SealedData is not
        /// valid Base64; the constructor then starts re-provisioning.
        /// </summary>
        private Boolean IsBlobValid(AuthenticatorBlobData blob)
        {
            try
            {
                if (!FidoAppletWrapper.FidoAppletInit())
                {
                    m_Log.Error("Applet init has FAILED");
                    return true;
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("Applet Initialization Exception", ex);
                return true;
            }

            // Zero serves as both the starting value and the invalid marker, so the finally block
            // closes a session only when the open call returned a real handle.
            var appletSessionHandle = IntPtr.Zero;
            var INVALID_SESSION = IntPtr.Zero;
            Boolean validity = true;

            try
            {
                appletSessionHandle = FidoAppletWrapper.FidoAppletOpenSession();
                if (appletSessionHandle == INVALID_SESSION)
                {
                    m_Log.Error("Session Handle for FIDO Applet FAILED");
                    return true;
                }

                // Convert.FromBase64String runs before the applet call, so malformed text throws
                // FormatException and is caught below without reaching the applet.
                int appletStatus = FidoAppletWrapper.VerifySealedData(appletSessionHandle, Convert.FromBase64String(blob.SealedData));
                if (appletStatus == 0x57C) // sealed_data_corrupt
                {
                    m_Log.Warn("Applet sealed data is corrupt, kicking off re-provisioning");
                    validity = false;                   
                }
                else if (appletStatus != 0)
                {
                    m_Log.Debug("FidoAppletWrapper.VerifySealedData() returned an unexpected error code " + appletStatus);
                }
                else
                {
                    m_Log.Debug("Applet sealed data is intact.");
                }
            }
            catch (FormatException)
            {
                m_Log.Error("Unable to convert applet sealed data blob from base64 to binary, assuming bad data");
                validity = false;
            }
            catch (Exception ex)
            {
                m_Log.Error("Caught exception while verifying applet sealed data blob", ex);
            }
            finally
            {
                if (appletSessionHandle != INVALID_SESSION)
                {
                    FidoAppletWrapper.FidoAppletCloseSession(appletSessionHandle);
                }
            }
            return validity;
        }

        /// <summary>
        /// Runs the whole exchange on a thread-pool task and returns that task. The sync flag goes
        /// to ProvisioningStart and ProvisioningComplete, where true lets a run start during an
        /// on-demand request and makes a failure end as FAILED instead of arming a retry. Any early
        /// return leaves provisioningSuccessful false, so the finally block reports failure.
        /// </summary>
        protected override Task StartProvisioningAsync(bool sync = false)
        {
            return Task.Run(async () =>
            {
                var appletSessionHandle = IntPtr.Zero;
                var INVALID_SESSION = IntPtr.Zero;
                Boolean provisioningSuccessful = false;

                try
                {
                    // ProvisioningStart refuses when a run is already active, or when this
                    // asynchronous start falls while a Provision call is pending.
                    if (!ProvisioningStart(sync))
                    {
                        return;
                    }

                    if (!FidoAppletWrapper.FidoAppletInit())
                    {
                        m_Log.Error("Applet init has FAILED");
                        return;
                    }

                    // Any nonzero result counts as failure, and EPID provisioning must succeed
                    // before a session is opened.
                    if (FidoAppletWrapper.ProvisionEpid() != 0)
                    {
                        m_Log.Error("Provision Epid FAILED - Can't Proceed.");
                        return;
                    }

                    appletSessionHandle = FidoAppletWrapper.FidoAppletOpenSession();
                    if (appletSessionHandle == INVALID_SESSION)
                    {
                        m_Log.Error("Session Handle for Payment Applet FAILED");
                        return;
                    }

                    m_Log.Debug("Sigma EPID provision succeded");
                    // Sigma State one

                    /// Get the S1 messsage from the applet.
                    Byte[] s1Data = FidoAppletWrapper.GetS1(appletSessionHandle);
                    // A null S1 ends the exchange; the session opened above is still closed in the
                    // finally block.
                    if (s1Data == null)
                    {
                        m_Log.Error("FidoAppletWrapper FAILED to get S1");
                        return;
                    }
                    m_Log.Debug("Got the S1.");

                    //Prepare the S1 Data to be sent to the backend
                    SigmaInfo sigmaRequest = new SigmaInfo() { sessionstate = (int)BackendSessionStates.One, data = Convert.ToBase64String(s1Data) };

                    // Post the request to Backend and receive the S2
                    SigmaInfo s2Response = await PostDataToBackEnd(sigmaRequest, m_RestEndPoint);
                    // A null reply covers both a non-success HTTP status and an exception caught
                    // inside PostOrGetData; an empty data field is treated the same way.
                    if (s2Response == null || String.IsNullOrEmpty(s2Response.data))
                    {
                        m_Log.Error("IOC Backend FAILED to return S2");
                        return;
                    }

                    // Sigma State Three
                    Byte[] s2Data = Convert.FromBase64String(s2Response.data);
                    m_Log.Debug("Got the S2.");
                    // S2 was decoded from Base64 just above, so malformed backend text throws and
                    // ends the exchange through the catch block below.
                    Byte[] m3Request = FidoAppletWrapper.ProcessS2GetM3(appletSessionHandle, s2Data);

                    if (m3Request == null)
                    {
                        m_Log.Error("FidoAppletWrapper FAILED to get M3");
                        return;
                    }
                    m_Log.Debug("Got the M3.");

                    // Prepare the M3 data to be sent to backend
                    sigmaRequest.sessionstate = (int)BackendSessionStates.Three;
                    // The request object is reused: its state moves to Three, and the sessionid
                    // returned with S2 is sent back together with the M3 data.
                    sigmaRequest.sessionid = s2Response.sessionid;
                    sigmaRequest.data = Convert.ToBase64String(m3Request);

                    // Post the request to Backend and receive the M4
                    SigmaInfo m4Response = await PostDataToBackEnd(sigmaRequest, m_RestEndPoint);
                    if (m4Response == null || String.IsNullOrEmpty(m4Response.data))
                    {
                        m_Log.Error("IOC Backend FAILED to return M4");
                        return;
                    }

                    //Here is the trick, we got the actual sealed blob.
                    Byte[] sigmaM4 = Convert.FromBase64String(m4Response.data);
                    m_Log.Debug("Got the M4.");
                    // Null or empty output from the applet counts as failure.
                    Byte[] sealedData = FidoAppletWrapper.ProcessM4ReturnSealedData(appletSessionHandle, sigmaM4);

                    if (sealedData != null && sealedData.Length > 0)
                    {
                        m_Log.Debug("We got the SealedData. Whoohoo!");
                        AuthenticatorBlobData blobData = new AuthenticatorBlobData();
                        blobData.SealedData = Convert.ToBase64String(sealedData);

                        //Write the blob to the file and expose for caller for future use.
                        WriteProvisionBlob(blobData, BlobFileName);
                        // BlobData is set even when the file write failed, because
                        // WriteProvisionBlob logs and swallows its own exceptions; in that case
                        // the next construction finds no file and provisions again.
                        BlobData = blobData;
                        provisioningSuccessful = true;                        
                    }
                    else
                    {
                        m_Log.Error("FidoAppletWrapper FAILED to get SealedData");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    m_Log.Error("EXCEPTION While performing applet provisioning", ex);
                }
                finally
                {
                    //Cleaning Up the Session Handle
                    if (appletSessionHandle != INVALID_SESSION)
                    {
                        FidoAppletWrapper.FidoAppletCloseSession(appletSessionHandle);
                    }

                    // complete provisioning
                    ProvisioningComplete(provisioningSuccessful, sync);
                    // A failed asynchronous run that arms a retry timer leaves the state at
                    // IN_PROGRESS. The event is therefore held back until a run ends in COMPLETE
                    // or FAILED.
                    if (!IsProvisioningRunning())
                    {
                        OnProvisioningComplete?.Invoke(provisioningSuccessful);
                    }
                }
            });
        }

        /// <summary>
        /// Returns true when there is no blob, when the blob is no longer than the 80-byte header,
        /// or when a header length is out of range. Otherwise it checks the expiry of the
        /// certificates laid out after the header.
        /// </summary>
        public override Boolean AttestationCertExpired()
        {
            // If there is no blob then it is considered as expired.
            if (null == BlobData || String.IsNullOrEmpty(BlobData.SealedData))
            {
                return true;
            }

            // Malformed Base64 makes FromBase64String throw, and this method does not catch the
            // exception.
            byte[] blob = Convert.FromBase64String(BlobData.SealedData);
            
            // If the blob has length lesser than minimum blob length, then it is considered as not valid/expired.
            int BLOB_HEADER_LEN = 80;
            if (blob.Length <= BLOB_HEADER_LEN)
            {
                return true;
            }

            // Reads 4-byte lengths at offsets 12 and 48 to 60 in the machine's byte order. The
            // highest read ends at byte 64, inside the header that the length check above
            // guarantees.
            int attestationCertLen = BitConverter.ToInt32(blob, 12);
            int sigRLLen = BitConverter.ToInt32(blob, 48);
            int sigmaOCertLen = BitConverter.ToInt32(blob, 52);
            int sigmaOChainCertsLen = BitConverter.ToInt32(blob, 56);
            int sigmaOTBcertsLen = BitConverter.ToInt32(blob, 60);

            // If the lengths are 32-bit negative or 0, then it is considered as not valid/expired.
            if (attestationCertLen <= 0 || sigRLLen <= 0 || sigmaOCertLen <= 0 || sigmaOChainCertsLen < 0 || sigmaOTBcertsLen < 0)
            {
                return true;
            }

            // If the lengths are greater than the max expected lengths, then it is considered as not valid/expired.
            int MAX_BLOB_DATA_LEN = 8192;
            if(attestationCertLen > MAX_BLOB_DATA_LEN || sigRLLen > MAX_BLOB_DATA_LEN || sigmaOCertLen > MAX_BLOB_DATA_LEN || sigmaOChainCertsLen > MAX_BLOB_DATA_LEN || sigmaOTBcertsLen > MAX_BLOB_DATA_LEN)
            {
                return true;
            }

            // With every length capped at 8192, the index sums below cannot overflow Int32.
            int dataStartIndex = BLOB_HEADER_LEN;
            // Example: with attestationCertLen 600 and sigRLLen 100, the first checked certificate
            // starts at 80 + 600 + 100 = 780. With sigmaOCertLen 900, the next one starts at 1680.
            int attestationCertStartIdx = dataStartIndex + attestationCertLen + sigRLLen;
            int sigmaOCertStartIdx = attestationCertStartIdx + sigmaOCertLen;
            int sigmaOChainCertsStartIdx = sigmaOCertStartIdx + sigmaOChainCertsLen;

            // Each start offset is paired with the length of the certificate found there: the
            // sigmaO certificate, then the chain certificates, then the TB certificates. The
            // attestation certificate and SigRL regions are only skipped over.
            Int32[] certStartIndex = new Int32[3] { attestationCertStartIdx, sigmaOCertStartIdx, sigmaOChainCertsStartIdx };
            Int32[] certLen = new Int32[3] { sigmaOCertLen, sigmaOChainCertsLen, sigmaOTBcertsLen };

            // Loop through the blob and get all certificates and check if they have expired.
            for (Int32 certIndx = 0; certIndx < certLen.Length; certIndx++)
            {
                // The chain and TB lengths may be zero under the checks above; a zero-length entry
                // is not checked.
                if (certLen[certIndx] > 0)
                {
                    // This bounds check runs before the copy, so Array.Copy never reads past the
                    // blob; a certificate that would run off the end counts as expired.
                    if (certStartIndex[certIndx] + certLen[certIndx] > blob.Length)
                    {
                        return true;
                    }

                    byte[] cert = new byte[certLen[certIndx]];
                    Array.Copy(blob, certStartIndex[certIndx], cert, 0, certLen[certIndx]);

                    System.Security.Cryptography.X509Certificates.X509Certificate X509Cert = new System.Security.Cryptography.X509Certificates.X509Certificate(cert);
                    // GetExpirationDateString gives the expiry as local-time text, which
                    // DateTime.Parse reads back with the current culture before it is compared
                    // with the local clock.
                    DateTime certExpiyDate = DateTime.Parse(X509Cert.GetExpirationDateString());

                    if (DateTime.Now > certExpiyDate)
                    {
                        return true;
                    }
                }
            }

            // Reached only when every present certificate lies within the blob and has not
            // expired.
            return false;
        }

        /// <summary>
        /// Calls FidoAppletDeInit, the counterpart of the FidoAppletInit calls in IsBlobValid and
        /// StartProvisioningAsync.
        /// </summary>
        public void CleanUp()
        {
            FidoAppletWrapper.FidoAppletDeInit();
        }
    }
}
