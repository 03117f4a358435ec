/*
 * Provisions the BCA sealed data through a FidoProvider. It fetches a server public key, then runs
 * two backend round trips in which the provider produces S1, derives S3 from the backend's S2, and
 * turns S4 into sealed data, which is saved as a blob. Initialize does nothing when SGX is
 * disabled, reuses a stored blob whose token the provider accepts, and otherwise starts
 * StartProvisioningTask in the background. BlobData is static, so every instance shares the loaded
 * or newly written blob. Each FidoProvider is created and disposed within a single method.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using log4net;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Provisioner;
using BCAXInterface;

namespace FidoManager.Provisioning
{
    class FidoBcaProvisioner : Provisioner.Provisioner
    {
        /// <summary>
        /// Object that defines the format of the provisioning blob
        /// </summary>
        public class AuthenticatorBlobData
        {
            public string SealedData { get; set; }
        }

        /// <summary>
        /// Static, so all instances share it. Initialize assigns whatever blob was loaded before
        /// checking whether it is valid.
        /// </summary>
        public static AuthenticatorBlobData BlobData { get; private set; }

        private static readonly string BlobFileName = "FidoEnclave.blob";

        public event Provisioner.ProvisioningCompleteHandler OnProvisioningComplete;

        public FidoBcaProvisioner(string endpoint) : base(endpoint, Constants.ProgramDataDirectory)
        {
            m_Log = LogManager.GetLogger(typeof(FidoBcaProvisioner));
        }

        public void Initialize()
        {
            try
            {
                // Leaves without raising OnProvisioningComplete or reporting to the base class.
                if (!Provisioner.Provisioner.m_IsSgxEnabled)
                {
                    m_Log.Debug("SGX not enabled - do not provision");
                    m_ProvisionerDisabled = true; //disable renewals
                    return;
                }

                // Assigned before validation, so an invalid stored blob stays in BlobData until a
                // new one replaces it.
                BlobData = LoadProvisionBlob<AuthenticatorBlobData>(BlobFileName);

                if (IsBlobValid())
                {
                    // We do have a blob already, so report back as complete.
                    m_Log.Debug("Loading from previously provisioned Blob");
                    base.ProvisioningComplete(ProvisioningStartStatus.SUCCESS, true, false);
                    if (OnProvisioningComplete != null)
                    {
                        OnProvisioningComplete(true);
                    }
                }
                else
                {
                    // Not awaited. Completion is reported later, only through the event.
                    StartProvisioningTask();
                }
            }
            catch (Exception e)
            {
                m_Log.Error("Exception caught by FidoBcaProvisioner", e);
            }
        }
        
        protected override Task StartProvisioningTask(bool sync = false)
        {
            // The provider is created before the task so a construction failure can be reported at
            // once. On that path, ProvisioningStart and ProvisioningComplete are never called.
            FidoProvider provider = null;

            try
            {
                provider = new FidoProvider();
            }
            catch (Exception e)
            {
                m_Log.Error("EXCEPTION While creating FIDO Provider", e);
                if (OnProvisioningComplete != null)
                {
                    OnProvisioningComplete(false);
                }
                return Task.CompletedTask;
            }
            // Run in task to make async
            return Task.Run(async () =>
            {
                bool provisioningSuccessful = false;

                ProvisioningStartStatus startStatus = ProvisioningStartStatus.FAILED;

                try
                {
                    startStatus = ProvisioningStart(sync);

                    // If we aren't starting then stop here
                    if (startStatus != ProvisioningStartStatus.SUCCESS)
                    {
                        return;
                    }

                    // This endpoint on the shared backend server supplies the public key needed
                    // for S1. Unlike the two exchange posts, it does not use m_RestEndPoint.
                    var url = Provisioner.Provisioner.BackendServer + "/SPECloudService/v2/biorka/providers";
                    SecretKeyInfo serverSecretKeyInfo = await GetDataFromBackEnd<SecretKeyInfo>(url);
                   
                    if (null == serverSecretKeyInfo || String.IsNullOrEmpty(serverSecretKeyInfo.publicKey))
                    {
                        m_Log.Error("Provider Secret Key not available");
                        return;
                    }
                    string serverPublicKey = serverSecretKeyInfo.publicKey;                    
                    m_Log.Debug("Got the secret key.");
                                
                    string S1 = provider.GetS1(serverPublicKey);
                    if (S1 == null)
                    {
                        m_Log.Error("FAILED to get S1");
                        return;
                    }
                    m_Log.Debug("Got the S1.");

                    // S1 already comes from the provider as a string and is sent as is, with no
                    // base64 step as in the applet path.
                    SigmaInfo sigmaRequest = new SigmaInfo { sessionstate = 1, data = S1 };
                    SigmaInfo sigmaResponse = await PostDataToBackEnd(sigmaRequest, m_RestEndPoint);
                    
                    if (sigmaResponse == null || String.IsNullOrEmpty(sigmaResponse.data))
                    {
                        m_Log.Error("ISA Backend FAILED to return S2");
                        return;
                    }
                    m_Log.Debug("Got the S2.");


                    string S3 = provider.GetS3(sigmaResponse.data);
                    if (String.IsNullOrEmpty(S3))
                    {
                        m_Log.Error("FAILED to get S3");
                        return;
                    }
                    m_Log.Debug("Got the S3.");

                    sigmaRequest.sessionstate = 3;
                    // The second post reuses the request with sessionstate 3 and the sessionid the
                    // backend returned with S2.
                    sigmaRequest.sessionid = sigmaResponse.sessionid;
                    sigmaRequest.data = S3;
                    sigmaResponse = await PostDataToBackEnd(sigmaRequest, m_RestEndPoint);

                    if (sigmaResponse == null || String.IsNullOrEmpty(sigmaResponse.data))
                    {
                        m_Log.Error("ISA Backend FAILED to return S4");
                        return;
                    }
                    m_Log.Debug("Got the S4.");

                    // The provider turns S4 into the string stored directly as SealedData. Null or
                    // empty means failure, and nothing is written.
                    string sealedData = provider.GetSealedData( sigmaResponse.data );

                    if (sealedData != null && sealedData.Length > 0)
                    {
                        m_Log.Debug("We got the SealedData. Whoohoo!");

                        var newBlob = new AuthenticatorBlobData();
                        newBlob.SealedData = sealedData;

                        // If writing throws, BlobData is not replaced and the task reports
                        // failure.
                        WriteProvisionBlob(newBlob, BlobFileName);

                        BlobData = newBlob;

                        provisioningSuccessful = true;
                    }
                    else
                    {
                        m_Log.Error("FidoEnclaveWrapper FAILED to get SealedData");
                    }
                }

                catch (Exception e)
                {
                    // The network check only chooses the log message. Either way, the exception
                    // ends the attempt as a failure.
                    if ( !IsNetworkAvailable() )
                    {
                        m_Log.Error( "Network Connection is Unavailable!" );
                    }
                    else
                    {
                        m_Log.Error( "Failure performing enclave provisioning", e );
                    }
                }

                finally
                {
                    // close enclave
                    provider.Dispose();

                    // The provider, owned by this task, is disposed first. The outcome then always
                    // reaches the base class, and the event is raised only when
                    // IsProvisioningRunning reports false.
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
        /// Validity depends only on the provider accepting the stored token.
        /// </summary>
        private bool IsBlobValid()
        {
            return IsTokenValid();
        }

        /// <summary>
        /// Any exception, including one from creating the provider, yields false. That sends
        /// Initialize into re-provisioning.
        /// </summary>
        private bool IsTokenValid()
        {
            bool result = false;
            FidoProvider provider = null;

            try
            {
                // With no blob loaded, this returns before a provider is created. The finally
                // block handles the null provider.
                if (null == BlobData || String.IsNullOrEmpty(BlobData.SealedData))
                {
                    return false;
                }

                provider = new FidoProvider();
                m_Log.Debug("Let's make sure if we have a Valid token in our blob.");
                result = provider.IsTokenValid(BlobData.SealedData);
                if (!result)
                {
                    m_Log.Warn("Invalid BCA-SgxBlob token.");
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("Exception validating BCA-SgxBlob token", ex);
            }
            finally
            {
                if (provider != null)
                {
                    provider.Dispose();
                }
            }
            return result;
        }

        /// <summary>
        /// Shape of the providers endpoint's JSON reply. Only publicKey is read here.
        /// </summary>
        private class SecretKeyInfo
        {
            public string publicKey { get; set; }
            public List<Provider> providers { get; set; }
        }

        private class Provider
        {
            public string name { get; set; }
            private string id { get; set; }
            private string webUrl { get; set; }
        }

    }
} // namespace
