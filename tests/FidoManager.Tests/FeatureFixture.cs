/*
 * Starts the provisioning backend and the feature once for the whole Feature collection, and
 * offers static helpers that POST to the agent. The steps run in order: the ports, the backend URL
 * and the data folder go into process-wide settings first, the backend starts before the feature,
 * and the ASM call handlers are added before discovery is awaited. Dispose undoes the setup in
 * reverse order.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Backend;
using FidoManager.CS;
using Intel.Ita;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FidoManager.Tests
{
    /// <summary>
    /// Starts the backend stand-in and the feature once, as the host does, on free ports and with a
    /// temporary data folder.
    /// </summary>
    public sealed class FeatureFixture : IDisposable
    {
        public const string Origin = "https://example.com";

        public FeatureFixture()
        {
            // The agent reads ITA_PORT when its listener first starts, so the variable is set
            // before the feature registers anything.
            Environment.SetEnvironmentVariable("ITA_PORT", FreePort().ToString());
            BackendUrl = "http://127.0.0.1:" + FreePort();
            Environment.SetEnvironmentVariable("PROVISIONING_BACKEND_URL", BackendUrl);
            DataFolder = NewFolder();
            // All tests share this static folder; AsmRequestTests changes it and restores it.
            Constants.ProgramDataDirectory = DataFolder;

            Backend = new ProvisioningBackend(BackendUrl);
            Backend.Start();
            Feature = new UafManager();
            Assert.True(Feature.Start());
            // The agent throws EndpointAlreadyRegistered if any of these procedures is already
            // served.
            ItaService.AddCallHandlers(Handlers);
            WaitForDiscovery();
        }

        public string BackendUrl { get; }
        public string DataFolder { get; }
        public ProvisioningBackend Backend { get; }
        public UafManager Feature { get; }
        public object Handlers { get; } = new AsmWampCallHandlers();

        /// <summary>
        /// A new temporary folder, its path ending with a separator as the library's data folder does.
        /// </summary>
        public static string NewFolder()
        {
            // The path ends with a separator, so callers can append a name directly, as
            // AsmRequestTests does with later.
            string folder = Path.Combine(Path.GetTempPath(), "fido-tests-" + Guid.NewGuid()) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// POSTs to the agent; answers the status and the body.
        /// </summary>
        public static (HttpStatusCode Status, string Body) Post(string path, string body, string origin = Origin)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{Environment.GetEnvironmentVariable("ITA_PORT")}/{path}")
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };
                if (origin != null)
                {
                    request.Headers.Add("Origin", origin);
                }
                var response = client.Send(request);
                return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
            }
        }

        public static JObject PostJson(string path, string body, string origin = Origin)
        {
            var answer = Post(path, body, origin);
            // The agent answers 404 for an unknown path or a non-POST request and 500 when the
            // handler throws, so only a 200 carries a JSON body.
            Assert.Equal(HttpStatusCode.OK, answer.Status);
            return JObject.Parse(answer.Body);
        }

        /// <summary>
        /// Sends one ASM request through security/asmprocess and answers the ASM response.
        /// </summary>
        public static JObject Asm(string requestType, ushort index = 0, object args = null, int minor = 0)
        {
            // args becomes a JSON string inside the request, and the request becomes a JSON string
            // inside the call's argument array; the first string of the answered array is the ASM
            // response. For example, Asm("GetInfo", minor: 1) asks at version 1.1, index 0, with
            // null args.
            string request = JsonConvert.SerializeObject(new
            {
                requestType,
                asmVersion = new { major = 1, minor },
                authenticatorIndex = index,
                args = args == null ? null : JsonConvert.SerializeObject(args)
            });
            var answer = JArray.Parse(Post(AsmWampCallHandlers.ASM_PROCESS, JsonConvert.SerializeObject(new[] { request })).Body);
            return JObject.Parse((string)answer[0]);
        }

        public void WaitForDiscovery()
        {
            // Up to 100 tries, 100 ms apart, about 10 s in all; a 404 before the discover endpoint
            // exists and a nonzero errorCode both count as not ready.
            for (int i = 0; i < 100; i++)
            {
                var answer = Post(FidoUafServicer.DISCOVER_EP, "");
                if (answer.Status == HttpStatusCode.OK && (int)JObject.Parse(answer.Body)["errorCode"] == 0)
                {
                    return;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("No discovery");
        }

        public void Dispose()
        {
            // The agent stops listening once its last endpoint and handler are gone.
            ItaService.RemoveCallHandlers(Handlers);
            Feature.Stop();
            Backend.Stop();
        }
    }

    /// <summary>
    /// xUnit builds one FeatureFixture for every class in this collection and runs those classes
    /// one after another, which the shared console and static settings require.
    /// </summary>
    [CollectionDefinition("Feature")]
    public class FeatureCollection : ICollectionFixture<FeatureFixture>
    {
    }
}
