/*
 * A cancel message carries only a required header and is well-formed exactly when that header is.
 */
using Newtonsoft.Json;

namespace FidoManager.Uaf.Client
{
    public class CancelRequest
    {
        [JsonProperty(Required = Required.Always)]
        public OperationHeader header { get; set; }

        public bool IsWellFormed()
        {
            return header.IsWellFormed();
        }
    }
}
