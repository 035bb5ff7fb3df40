using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace AudioSupervisor.Core.Services
{
    /// <summary>
    /// Service pour sécuriser les données sensibles avec DPAPI
    /// </summary>
    public static class DataProtectionService
    {
        /// <summary>
        /// Chiffre une chaîne de caractères avec DPAPI
        /// </summary>
        public static string Encrypt(string plainText, byte[]? optionalEntropy = null)
        {
            // Null or empty input returns an empty string without calling DPAPI, and Decrypt maps
            // empty back to empty, so the round trip holds for empty text.
            if (string.IsNullOrEmpty(plainText))
                return string.Empty;

            try
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                // CurrentUser scope means only the same Windows user account can unprotect the
                // result, and Decrypt must be given the same entropy bytes or Unprotect throws.
                byte[] encryptedBytes = ProtectedData.Protect(
                    plainBytes,
                    optionalEntropy,
                    DataProtectionScope.CurrentUser);

                // Base64 lets the protected bytes be stored as text; Decrypt reverses this before
                // Unprotect.
                return Convert.ToBase64String(encryptedBytes);
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                throw new InvalidOperationException($"Erreur lors du chiffrement : {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Déchiffre une chaîne de caractères avec DPAPI
        /// </summary>
        public static string Decrypt(string cipherText, byte[]? optionalEntropy = null)
        {
            if (string.IsNullOrEmpty(cipherText))
                return string.Empty;

            try
            {
                // Malformed Base64 throws FormatException here, which is wrapped separately below.
                byte[] encryptedBytes = Convert.FromBase64String(cipherText);
                byte[] plainBytes = ProtectedData.Unprotect(
                    encryptedBytes,
                    optionalEntropy,
                    DataProtectionScope.CurrentUser);

                return Encoding.UTF8.GetString(plainBytes);
            }
            catch (CryptographicException ex)
            {
                throw new InvalidOperationException($"Erreur lors du déchiffrement : {ex.Message}", ex);
            }
            catch (FormatException ex)
            {
                throw new InvalidOperationException($"Format de données invalide : {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Chiffre un fichier et remplace le contenu par la version chiffrée
        /// </summary>
        public static void EncryptFile(string filePath, byte[]? optionalEntropy = null)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException($"Fichier introuvable : {filePath}");

            try
            {
                string plainText = File.ReadAllText(filePath);
                string encrypted = Encrypt(plainText, optionalEntropy);

                // Sauvegarder dans un fichier avec préfixe pour identifier le type
                string encryptedPath = filePath;
                // The file is overwritten in place. The "DPAPI:" prefix is the marker DecryptFile
                // and IsFileEncrypted look for. An empty file becomes just "DPAPI:", which
                // decrypts back to an empty string.
                File.WriteAllText(encryptedPath, "DPAPI:" + encrypted);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Erreur lors du chiffrement du fichier : {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Déchiffre un fichier et retourne son contenu
        /// </summary>
        public static string DecryptFile(string filePath, byte[]? optionalEntropy = null)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException($"Fichier introuvable : {filePath}");

            try
            {
                string content = File.ReadAllText(filePath);

                // Vérifier le préfixe
                if (content.StartsWith("DPAPI:"))
                {
                    // 6 is the length of "DPAPI:", so the rest is the Base64 text.
                    string encrypted = content.Substring(6);
                    return Decrypt(encrypted, optionalEntropy);
                }
                else
                {
                    // Fichier non chiffré, retourner tel quel
                    return content;
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Erreur lors du déchiffrement du fichier : {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Vérifie si un fichier est chiffré avec DPAPI
        /// </summary>
        public static bool IsFileEncrypted(string filePath)
        {
            if (!File.Exists(filePath))
                return false;

            try
            {
                // Only the first line is read. Prefix plus Base64 contains no line breaks, so the
                // marker is always on that line.
                string firstLine = File.ReadLines(filePath).FirstOrDefault() ?? string.Empty;
                return firstLine.StartsWith("DPAPI:");
            }
            catch
            {
                // Any read error is treated as not encrypted.
                return false;
            }
        }

        /// <summary>
        /// Génère une valeur d'entropie unique basée sur la machine
        /// </summary>
        public static byte[] GenerateMachineEntropy()
        {
            // Utiliser l'ID matériel comme entropie supplémentaire
            try
            {
                // The entropy follows the hardware ID, so data protected under one ID cannot be
                // read once the ID changes. If GetHardwareId throws, the fixed fallback is used
                // instead, and data protected with one value fails to decrypt with the other.
                string hwid = HardwareIdService.GetHardwareId();
                return Encoding.UTF8.GetBytes("AudioSupervisor_" + hwid);
            }
            catch
            {
                // Fallback si HWID échoue
                return Encoding.UTF8.GetBytes("AudioSupervisor_DefaultEntropy_2025");
            }
        }
    }
}
