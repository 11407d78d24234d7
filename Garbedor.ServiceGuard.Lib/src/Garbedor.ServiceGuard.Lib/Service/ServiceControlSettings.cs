namespace Garbedor.ServiceGuard.Lib.Service
{
    /// <summary>
    /// Read through IOptions. ServiceTimeout is in seconds and defaults to 30. ServiceActionTimeout
    /// also defaults to 30, and AutoRestart defaults to true. The string settings have no defaults
    /// and stay null unless configured.
    /// </summary>
    public sealed class ServiceControlSettings
    {
        /// <summary>
        /// Service name of the service
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// Process name of the service
        /// </summary>
        public string ProcessName { get; set; }

        /// <summary>
        /// File extension of process
        /// </summary>
        public string ProcessFileExtension { get; set; }

        /// <summary>
        /// The directory where the executable or dll exists.
        /// </summary>
        public string ProcessDirectory { get; set; }

        /// <summary>
        /// The service-guard executable of this service.
        /// </summary>
        public string ServiceGuardExecutable { get; set; }

        /// <summary>
        /// The timeout the service has to ping before ServiceGuard restarts the service.
        /// The amount is in seconds
        /// </summary>
        public int ServiceTimeout { get; set; } = 30;

        /// <summary>
        /// Time the service has to handle action (start / stop)
        /// </summary>
        public int ServiceActionTimeout { get; set; } = 30;

        /// <summary>
        /// Sets if ServiceGuard has to automatically restart this service after it crashes. Disable this only for debugging!
        /// Disable only when you know what you're doing!! otherwise unexpected behavior will result
        /// </summary>
        public bool AutoRestart { get; set; } = true;
    }
}
