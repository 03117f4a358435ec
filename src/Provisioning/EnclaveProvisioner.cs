using BCAXInterface;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FidoManager.Provisioning
{

    /// <summary>
    /// Raised with true when a previously sealed blob is loaded, and with the final outcome after a
    /// provisioning run. Handlers can run on a worker thread.
    /// </summary>
    public delegate void ProvisioningCompleteHandler(bool isSuccess);
    
    public class EnclaveProvisioner : BaseProvisioner
    {
        private static readonly string BlobFileName = "FidoEnclave.blob";

        // Object of this class is mapped from the JSON conatining Secret key
        private class SecretKeyInfo
        {
            public string publicKey { get; set; }
            public List<Provider> providers { get; set; }
        }

        private class Provider
        {
            public string name { get; set; }
            private string id { get; set; } // not using this field
            private string webUrl { get; set; } // not using this field.
        }

        public AuthenticatorBlobData BlobData { get; private set; }
        public event ProvisioningCompleteHandler OnProvisioningComplete;
        
        /// <summary>
        /// Loading and provisioning run on a worker thread, so the constructor returns before
        /// BlobData is set. A handler attached after construction can miss an early completion
        /// event.
        /// </summary>
        public EnclaveProvisioner(string endpoint) : base(endpoint)
        {
            Task.Run(() =>
            {
                m_Log = log4net.LogManager.GetLogger(typeof(EnclaveProvisioner));
            
                try
                {
                    // Try loading the Blob data
                    AuthenticatorBlobData blobData = LoadProvisionBlob<AuthenticatorBlobData>(BlobFileName);

                    // A blob counts as provisioned only when its SealedData is non-empty.
                    // Otherwise the full sigma exchange runs again.
                    if (blobData != null && !string.IsNullOrEmpty(blobData.SealedData))
                    {
                        m_Log.Debug("Loading from previously provisioned Blob");
                        BlobData = blobData;
                        // The base class is told first, and then subscribers are notified.
                        ProvisioningComplete(true);
                        OnProvisioningComplete?.Invoke(true);
                    }
                    else
                    {
                        // The returned task is not awaited. Failures inside it are logged there,
                        // and this catch does not see them.
                        StartProvisioningAsync();
                    }
                }
                catch (Exception e)
                {
                    m_Log.Error("Exception caught by EnclaveProvisioner", e);
                }
            });
        }

        /// <summary>
        /// Async provisioning Job. This method runs the Sigma protocol between the
        /// SgxProvider and the Backend and stores the resulting sealed data.
        /// </summary>
        /// <remarks>
        /// Current implementation assumes provisioning is required (without checking
        /// status from the Providers) and does it.
        /// </remarks>

        protected override Task StartProvisioningAsync(bool sync = false)
        {
            SgxProvider sigmaProvider;
            FactorManager factorManager = null;

            // we initialize it again here since if attestation expires they will need to refresh attestation.
            try
            {
                // A new FactorManager and SgxProvider are created on every run, so that a
                // refreshed attestation is picked up. Both are disposed in the finally block
                // below, or the FactorManager here when no provider can be had.
                factorManager = new FactorManager();
                sigmaProvider = factorManager.GetDefaultSgxProvider();
            }
            catch (Exception ex)
            {
                m_Log.Error("EXCEPTION While creating Sgx Provider", ex);
                factorManager?.Dispose();
                OnProvisioningComplete?.Invoke(false);
                // When setup fails, subscribers get false, but the base class never sees
                // ProvisioningStart or ProvisioningComplete.
                return Task.CompletedTask;
            }
            
            // kick off the provisioning task.
            // in the event of an error we just stay down and do nothing.
            return Task.Run(async () =>
            {
                bool provisioningSuccessful = false;

                try
                {
                    // A false result skips the whole run. The finally block still disposes the
                    // providers and reports an unsuccessful completion.
                    if (!ProvisioningStart(sync))
                        return;

                    string RestURLForSecretInfo = "https://api.provider-service.example/SPECloudService/v2/biorka/providers";
                    SecretKeyInfo secretKeyInfo = await GetDataFromBackEnd<SecretKeyInfo>(RestURLForSecretInfo);

                    if (null == secretKeyInfo ||
                        string.IsNullOrEmpty(secretKeyInfo.publicKey))
                    {
                        m_Log.Error("Provider Secret Key not available");
                        return;
                    }
                    m_Log.Debug("Got the secret key.");

                    // S1 is derived from the server's public key. BcaSessionId from this call must
                    // be passed to GetS3 and GetSealedData.
                    S1Info siInfo = sigmaProvider.GetS1(secretKeyInfo.publicKey);

                    if (siInfo == null)
                    {
                        m_Log.Error("SgxProvider FAILED to get S1");
                        return;
                    }
            
                    m_Log.Debug("Got the S1.");

                    // Step 2: send the S1 data to Provisioning Server (ISA Backend)

                    SigmaInfo sigmaRequest = new SigmaInfo() { sessionstate = 1, data = siInfo.S1Data};
            
                    SigmaInfo sigmaResponse = await PostDataToBackEnd<SigmaInfo>(sigmaRequest, m_RestEndPoint);

                    if ((sigmaResponse == null) ||
                    string.IsNullOrEmpty(sigmaResponse.data))
                    {
                        m_Log.Error("ISA Backend FAILED to return S2");
                        return;
                    }
                    m_Log.Debug("Got the S2.");

                    // Step3. Pass the S2 data to the SgxProvider API: GetS3.
                    string S3Data = sigmaProvider.GetS3(sigmaResponse.data, siInfo.BcaSessionId);
                    if (S3Data == null || S3Data.Length <= 0)
                    {
                        m_Log.Error("SgxProvider FAILED to get S3");
                        return;
                    }
                    m_Log.Debug("Got the S3.");

                    // Step4. Send S3Data to the backend and use its response (S4) to get the Sealed Data.
                    sigmaRequest.sessionstate = 3;
                    // The session id from the S2 reply links this second request to the same
                    // backend session.
                    sigmaRequest.sessionid = sigmaResponse.sessionid;
                    sigmaRequest.data = S3Data;

                    SigmaInfo sealedResponse = await PostDataToBackEnd<SigmaInfo>(sigmaRequest, m_RestEndPoint );

                    if ((sealedResponse == null) ||
                    string.IsNullOrEmpty(sealedResponse.data))
                    {
                        m_Log.Error("ISA Backend FAILED to return S4");
                        return;
                    }
                    m_Log.Debug("Got the S4.");

                    // Pass S4 data to the SgxProvider API: GetSealedData
                    string SealedData = sigmaProvider.GetSealedData(sealedResponse.data, siInfo.BcaSessionId);

                    if (SealedData != null && SealedData.Length > 0)
                    {
                        m_Log.Debug("We got the SealedData. Whoohoo!");
                        
                        AuthenticatorBlobData Blob =new AuthenticatorBlobData(); ;
                        Blob.SealedData = SealedData;
                        // The blob is written to disk before BlobData is set. A write exception
                        // leaves provisioningSuccessful false and BlobData unchanged.
                        WriteProvisionBlob<AuthenticatorBlobData>(Blob, BlobFileName );
                        BlobData = Blob;
                        provisioningSuccessful = true;
                    }
                    else
                    {
                        m_Log.Error("FidoEnclaveWrapper FAILED to get SealedData");
                    }
                }
                catch (Exception e)
                {
                    m_Log.Error("EXCEPTION While performing enclave provisioning", e);
                }
                finally
                {
                    sigmaProvider.Dispose();
                    factorManager.Dispose();
                    // Completion is always reported to the base class, even after early returns or
                    // exceptions.
                    ProvisioningComplete(provisioningSuccessful, sync );

                    // Subscribers are notified only when the base class reports that no other
                    // provisioning run is still active.
                    if (!IsProvisioningRunning())
                    {
                        OnProvisioningComplete?.Invoke(provisioningSuccessful);
                    }
                }
            });
        }

        /// <summary>
        /// Always returns false. The base class therefore never sees an expired attestation from
        /// this provisioner.
        /// </summary>
        public override bool AttestationCertExpired()
        {
            // this method is not needed for the sigma protocol. 
            // validity of attestation certificate is checked within sigma protocol behind the scene.
            return false;
        }
    }
}
