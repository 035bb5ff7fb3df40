/*
 * Send contract implemented by the email, Telegram and Discord channels.
 */
namespace AudioSupervisor.WPF;

using System.Threading.Tasks;

public interface IAlertChannel
{
    Task SendAlertAsync(string title, string message, string level);
}
