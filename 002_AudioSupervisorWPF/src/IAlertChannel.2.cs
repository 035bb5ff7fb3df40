using AudioSupervisor.Core.Models;

namespace AudioSupervisor.WPF
{
    /// <summary>
    /// Interface for alert notification channels
    /// </summary>
    public interface IAlertChannel
    {
        /// <summary>
        /// The level is passed as free text, not as an enum.
        /// </summary>
        Task SendAlertAsync(string title, string message, string level);
    }
}
