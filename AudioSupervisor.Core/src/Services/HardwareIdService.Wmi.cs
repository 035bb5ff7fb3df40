using System.Management;

namespace AudioSupervisor.Core.Services
{
    /// <summary>
    /// Lecture des identifiants matériels par WMI ; une erreur WMI remonte à GetHardwareId, qui
    /// applique son identifiant de repli.
    /// </summary>
    public static partial class HardwareIdService
    {
        private static string GetProcessorId() => QueryWmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");

        private static string GetMotherboardId() => QueryWmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");

        private static string GetDiskId() => QueryWmi("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index = 0", "SerialNumber");

        private static string QueryWmi(string query, string property)
        {
            using var searcher = new ManagementObjectSearcher(query);
            foreach (ManagementBaseObject obj in searcher.Get())
            {
                return obj[property]?.ToString()?.Trim() ?? string.Empty;
            }
            return string.Empty;
        }
    }
}
