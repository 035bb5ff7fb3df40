namespace AudioSupervisor.WPF
{
    /// <summary>
    /// Préférences pour le serveur web intégré
    /// </summary>
    public class WebServerPreferences
    {
        public bool AutoStart { get; set; }
        /// <summary>
        /// Only a default; whether the port is free is not checked here.
        /// </summary>
        public int Port { get; set; } = 5000;
        public bool AllowExternalAccess { get; set; } = true;
    }
}
