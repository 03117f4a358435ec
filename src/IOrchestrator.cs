namespace FidoManager
{
    /// <summary>
    /// Orchestrator interface
    /// </summary>
    internal interface IOrchestrator
    {
        /// <summary>
        /// Start the Orchestrator asynchronously (metadata fetch, I/O communication task...)
        /// </summary>
        void InitializeAsync();

        /// <summary>
        /// Orchestrator cleanup
        /// </summary>
        void Uninitialize();

        /// <summary>
        /// Suspend the orchestrator
        /// </summary>
        void Suspend();

        /// <summary>
        /// Resume the orchestrator
        /// </summary>
        void Resume();
    }
}
