using FidoManager.Uaf.Asm;

namespace FidoManager.Asm
{
    /// <summary>
    /// Interface for Requests
    /// </summary>
    internal interface IRequest
    {
        /// <summary>
        /// Request type
        /// </summary>
        RequestTypes RequestType { get; }

        /// <summary>
        /// Execute the request
        /// </summary>
        /// <param name="authenticatorIndex">0-based authenticator index</param>
        /// <param name="json">Request JSON</param>
        /// <returns>Result</returns>
        string Execute(ushort authenticatorIndex, string json);

    }
}
