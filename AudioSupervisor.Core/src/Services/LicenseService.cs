/*
 * Talks to the licensing server over HTTP. Verify and release requests are posted as JSON carrying
 * the key and this machine's hardware ID, and the replies are read back into the license models.
 * Neither request method lets an exception escape. Verification falls back to a free license whose
 * Reason records the cause, and release returns a response with Status "error" and a message. The
 * key-format check runs locally, with no network call.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using AudioSupervisor.Core.Models;

namespace AudioSupervisor.Core.Services
{
    /// <summary>
    /// Service de gestion des licences AudioSupervisor
    /// </summary>
    public class LicenseService
    {
        /// <summary>
        /// Reused by both request methods for the lifetime of this service.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Base address; each endpoint path is appended to it.
        /// </summary>
        private const string API_BASE_URL = "https://api.licensing.example";
        private const string APP_NAME = "AudioSupervisor";

        /// <summary>
        /// An injected client keeps its own timeout, because the 10-second limit is only set on a
        /// client created here.
        /// </summary>
        public LicenseService(HttpClient? httpClient = null)
        {
            _httpClient = httpClient ?? new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
        }

        /// <summary>
        /// Vérifie une clé de licence auprès du serveur
        /// </summary>
        public async Task<LicenseInfo> VerifyLicenseAsync(string licenseKey)
        {
            try
            {
                // Ties the check to this machine; GetHardwareId caches its value and falls back to
                // a hash of the machine and user names if WMI fails.
                string hwid = HardwareIdService.GetHardwareId();

                var request = new LicenseVerifyRequest
                {
                    LicenseKey = licenseKey,
                    Hwid = hwid,
                    AppName = APP_NAME
                };

                var response = await _httpClient.PostAsJsonAsync($"{API_BASE_URL}/verify.php", request);

                // Only a success status is parsed as license info; a parsed reply keeps the
                // server's own Status and Reason, for example "free" with "revoked".
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<LicenseInfo>();
                    // A JSON body of null deserializes to null, which becomes a free license
                    // rather than a null return.
                    return result ?? CreateFreeLicense("Erreur de désérialisation");
                }
                else
                {
                    // Erreur HTTP → fallback gratuit
                    string errorContent = await response.Content.ReadAsStringAsync();
                    // The status code and raw body go into Reason; a 404 reads "Erreur HTTP
                    // NotFound: …", since HttpStatusCode formats as its enum name.
                    return CreateFreeLicense($"Erreur HTTP {response.StatusCode}: {errorContent}");
                }
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports an exceeded timeout as TaskCanceledException, so this branch
                // covers the 10-second limit.
                return CreateFreeLicense("Timeout : impossible de contacter le serveur de licences");
            }
            catch (HttpRequestException ex)
            {
                return CreateFreeLicense($"Erreur réseau : {ex.Message}");
            }
            catch (Exception ex)
            {
                // Catches everything else, such as malformed JSON in a success reply, so every
                // path returns a LicenseInfo.
                return CreateFreeLicense($"Erreur inattendue : {ex.Message}");
            }
        }

        /// <summary>
        /// Libère une activation de licence (désactivation sur ce PC)
        /// </summary>
        public async Task<LicenseReleaseResponse> ReleaseLicenseAsync(string licenseKey)
        {
            try
            {
                string hwid = HardwareIdService.GetHardwareId();

                var request = new LicenseReleaseRequest
                {
                    LicenseKey = licenseKey,
                    Hwid = hwid
                };

                var response = await _httpClient.PostAsJsonAsync($"{API_BASE_URL}/release.php", request);

                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<LicenseReleaseResponse>();
                    // Same null-body handling as verification, mapped to an "error" response.
                    return result ?? new LicenseReleaseResponse { Status = "error", Message = "Erreur de désérialisation" };
                }
                else
                {
                    string errorContent = await response.Content.ReadAsStringAsync();
                    return new LicenseReleaseResponse
                    {
                        Status = "error",
                        Message = $"Erreur HTTP {response.StatusCode}: {errorContent}"
                    };
                }
            }
            catch (Exception ex)
            {
                // Timeouts and network failures all collapse into this single error response,
                // unlike verification, which words each case.
                return new LicenseReleaseResponse
                {
                    Status = "error",
                    Message = $"Erreur : {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Crée une licence gratuite par défaut en cas d'erreur
        /// </summary>
        private static LicenseInfo CreateFreeLicense(string? reason = null)
        {
            // Status "free" makes IsValid false; these limits of 2 streams and 45 minutes match
            // LicenseInfo's own free fallbacks, and Type stays null.
            return new LicenseInfo
            {
                Status = "free",
                Reason = reason,
                Limits = new LicenseLimits
                {
                    MaxStreams = 2,
                    MaxRecordingMinutes = 45
                }
            };
        }

        /// <summary>
        /// Valide le format d'une clé de licence (AP-XXXX-XXXX-XXXX)
        /// </summary>
        public static bool IsLicenseKeyFormatValid(string licenseKey)
        {
            // Rejects null, empty and whitespace-only keys before splitting.
            if (string.IsNullOrWhiteSpace(licenseKey))
                return false;

            var parts = licenseKey.Split('-');
            // Checks shape only: four dash-separated parts, the first exactly "AP" and the others
            // four characters of any kind. "AP-12AB-CD34-EF56" passes, while "AP-1234-5678" (three
            // parts) and "ap-1234-5678-9ABC" (case-sensitive prefix) fail.
            return parts.Length == 4 &&
                   parts[0] == "AP" &&
                   parts[1].Length == 4 &&
                   parts[2].Length == 4 &&
                   parts[3].Length == 4;
        }
    }
}
