using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace AudioSupervisor.Core.Services
{
    /// <summary>
    /// Service pour générer un identifiant matériel unique et stable
    /// </summary>
    public static partial class HardwareIdService
    {
        /// <summary>
        /// Shared by all callers for the process lifetime until ResetCache clears it.
        /// </summary>
        private static string? _cachedHwid = null;

        /// <summary>
        /// Génère un HWID unique basé sur les composants matériels
        /// </summary>
        public static string GetHardwareId()
        {
            // Cache pour éviter de recalculer à chaque fois
            if (!string.IsNullOrEmpty(_cachedHwid))
                return _cachedHwid;

            // The component order and the "-" separators are part of the hashed input. Changing
            // either changes every derived ID.
            try
            {
                StringBuilder hwData = new StringBuilder();

                // 1. Processor ID (stable, unique par CPU)
                hwData.Append(GetProcessorId());

                // 2. Motherboard Serial (stable, unique par carte mère)
                hwData.Append("-");
                hwData.Append(GetMotherboardId());

                // 3. Disk Serial (du disque système)
                hwData.Append("-");
                hwData.Append(GetDiskId());

                // Hasher le tout pour avoir un ID fixe et compact
                string combinedData = hwData.ToString();
                // SHA-256 gives 64 hex characters. Only the first 10 are kept, so the result is
                // "PC-" plus 10 uppercase hex characters, 13 in total.
                string hash = HashString(combinedData);

                // Format final : PC-XXXXXXXXXX (10 chars après le hash)
                _cachedHwid = $"PC-{hash.Substring(0, 10).ToUpper()}";

                return _cachedHwid;
            }
            catch (Exception)
            {
                // Si WMI échoue, fallback sur un ID basé sur le nom de machine
                string fallback = HashString(Environment.MachineName + Environment.UserName);
                // The fallback depends on the machine and user names, so renaming either changes
                // the ID. It is cached too, so no later hardware read is attempted until
                // ResetCache.
                _cachedHwid = $"PC-{fallback.Substring(0, 10).ToUpper()}";
                return _cachedHwid;
            }
        }

        /// <summary>
        /// Hash SHA256 d'une chaîne et retourne en hex
        /// </summary>
        private static string HashString(string input)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(input);
                byte[] hash = sha256.ComputeHash(bytes);
                // BitConverter yields "AB-CD-..." pairs. Removing the dashes gives 64 lowercase
                // hex characters for the 32 hash bytes.
                return BitConverter.ToString(hash).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// Reset du cache (pour tests)
        /// </summary>
        public static void ResetCache()
        {
            _cachedHwid = null;
        }
    }
}
