using System;
using System.Text.Json.Serialization;

namespace AudioSupervisor.Core.Models
{
    /// <summary>
    /// Informations de licence retournées par l'API
    /// </summary>
    public class LicenseInfo
    {
        [JsonPropertyName("status")]
        public string Status { get; set; } = "free"; // "valid" / "free"

        [JsonPropertyName("app_name")]
        public string? AppName { get; set; }

        [JsonPropertyName("type")]
        public string? Type { get; set; } // "monthly" / "lifetime" / "free"

        [JsonPropertyName("expires_at")]
        public string? ExpiresAt { get; set; } // 'YYYY-MM-DD ISO'

        [JsonPropertyName("max_devices")]
        public int MaxDevices { get; set; }

        [JsonPropertyName("activated_devices")]
        public int ActivatedDevices { get; set; }

        [JsonPropertyName("limits")]
        public LicenseLimits? Limits { get; set; }

        [JsonPropertyName("signature")]
        public string? Signature { get; set; }

        [JsonPropertyName("timestamp")]
        public string? Timestamp { get; set; }

        // Raison de l'invalidité (si status = "free")
        [JsonPropertyName("reason")]
        public string? Reason { get; set; }

        // Propriétés calculées
        [JsonIgnore]
        public bool IsValid => Status == "valid";

        [JsonIgnore]
        public bool IsFree => Status == "free" || !IsValid;

        [JsonIgnore]
        public bool IsLifetime => Type == "lifetime";

        [JsonIgnore]
        public DateTime? ExpirationDate
        {
            get
            {
                if (string.IsNullOrEmpty(ExpiresAt))
                    return null;

                // L'API retourne une chaîne ISO locale ("2026-12-31T00:00:00+01:00"),
                // pas une Unix timestamp — DateTime.TryParse est l'approche correcte.
                if (DateTime.TryParse(ExpiresAt, out DateTime expiry))
                    return expiry;

                return null;
            }
        }

        [JsonIgnore]
        public int DaysUntilExpiration
        {
            get
            {
                if (IsLifetime || ExpirationDate == null)
                    return int.MaxValue;

                return (ExpirationDate.Value - DateTime.Now).Days;
            }
        }

        [JsonIgnore]
        public int MaxStreams => IsValid && Limits != null 
            ? Limits.MaxStreams 
            : 2; // 2 en gratuit

        [JsonIgnore]
        public int MaxRecordingMinutes => IsValid && Limits != null
            ? Limits.MaxRecordingMinutes
            : 45; // 45 min en gratuit
    }

    /// <summary>
    /// Limites de la licence
    /// </summary>
    public class LicenseLimits
    {
        [JsonPropertyName("max_streams")]
        public int MaxStreams { get; set; } = 99; // 99 = Illimité

        [JsonPropertyName("max_recording_minutes")]
        public int MaxRecordingMinutes { get; set; } = 999999; // 999999 = Illimité
    }

    /// <summary>
    /// Requête de vérification de licence
    /// </summary>
    public class LicenseVerifyRequest
    {
        [JsonPropertyName("license_key")]
        public string LicenseKey { get; set; } = string.Empty;

        [JsonPropertyName("hwid")]
        public string Hwid { get; set; } = string.Empty;

        [JsonPropertyName("app_name")]
        public string AppName { get; set; } = "AudioSupervisor";
    }

    /// <summary>
    /// Requête de libération de licence
    /// </summary>
    public class LicenseReleaseRequest
    {
        [JsonPropertyName("license_key")]
        public string LicenseKey { get; set; } = string.Empty;

        [JsonPropertyName("hwid")]
        public string Hwid { get; set; } = string.Empty;
    }

    /// <summary>
    /// Réponse de libération de licence ("released" en cas de succès)
    /// </summary>
    public class LicenseReleaseResponse
    {
        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }
}
