using System;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;
using AudioSupervisor.Core.Models;
using AudioSupervisor.Core.Services;

namespace AudioSupervisor.Core.Services
{
    /// <summary>
    /// Gestionnaire de licences pour AudioSupervisor
    /// </summary>
    public class LicenseManager
    {
        /// <summary>
        /// Created lazily under _lock with a second null check, so the constructor runs only once
        /// even when first accessed from several threads.
        /// </summary>
        private static LicenseManager? _instance;
        private static readonly object _lock = new object();

        private LicenseInfo? _currentLicense;
        private readonly LicenseService _licenseService;
        private readonly string _licenseFilePath;
        private readonly System.Threading.Timer _expirationCheckTimer;
        private readonly System.Threading.Timer _licenseReverifyTimer;
        private DateTime _sessionStartTime;
        private bool _sessionExpiredEventFired;
        private bool _licenseExpiredEventFired;
        private DateTime _lastServerVerification;

        // Singleton
        public static LicenseManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new LicenseManager();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Starts on the free license before any file or server check. The timers start here: the
        /// local check first runs after 60 seconds, and the server re-check after 30 minutes, then
        /// every 6 hours.
        /// </summary>
        private LicenseManager()
        {
            _licenseService = new LicenseService();
            // Set here so the null-forgiving dereferences below hold from construction on.
            _currentLicense = CreateFreeLicense();
            _sessionStartTime = DateTime.Now;
            _lastServerVerification = DateTime.MinValue;

            // Fichier de licence dans LocalAppData\AudioSupervisor
            string licenseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AudioSupervisor");
            // Has no effect if the folder already exists; it makes sure the later saves have a
            // directory to write into.
            Directory.CreateDirectory(licenseDir);
            _licenseFilePath = Path.Combine(licenseDir, "license.json");

            // Timer anti-triche : vérifie l'expiration toutes les 60 secondes (local)
            _expirationCheckTimer = new System.Threading.Timer(CheckLicenseExpiration, null,
                TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));

            // Timer de re-vérification serveur : toutes les 6 heures (détecte révocation + expiration server-side)
            _licenseReverifyTimer = new System.Threading.Timer(ReverifyLicenseWithServer, null,
                TimeSpan.FromMinutes(30), TimeSpan.FromHours(6));
        }

        // Propriétés
        public LicenseInfo CurrentLicense => _currentLicense!;

        // Events
        public event EventHandler? LicenseChanged;
        /// <summary>
        /// Both events can be raised from timer callbacks on thread-pool threads, so handlers
        /// touching UI must marshal to their own thread.
        /// </summary>
        public event EventHandler? SessionExpired;
        public event EventHandler? LicenseExpired;

        /// <summary>
        /// Charge et vérifie la licence au démarrage
        /// </summary>
        public async Task<LicenseInfo> LoadAndVerifyLicenseAsync()
        {
            try
            {
                // Charger la clé depuis le fichier local
                string? savedKey = LoadLicenseKeyFromFile();

                // A missing file, unreadable content, or a decryption failure all arrive here as
                // no key.
                if (string.IsNullOrEmpty(savedKey))
                {
                    _currentLicense = CreateFreeLicense();
                    OnLicenseChanged();
                    return _currentLicense;
                }

                // Vérifier sur le serveur
                var result = await _licenseService.VerifyLicenseAsync(savedKey);

                // Any result with IsValid false deletes the stored key, whatever its Reason.
                if (result.IsValid)
                {
                    _currentLicense = result;
                    _lastServerVerification = DateTime.Now;
                    // Rewrites the file with a fresh SavedAt and the current entropy.
                    SaveLicenseKeyToFile(savedKey);
                }
                else
                {
                    DeleteLicenseKeyFile();
                    _currentLicense = CreateFreeLicense();
                }

                OnLicenseChanged();
                return _currentLicense;
            }
            catch (Exception)
            {
                // On an exception the key file is left in place and only the in-memory license
                // falls back to free.
                _currentLicense = CreateFreeLicense();
                OnLicenseChanged();
                return _currentLicense;
            }
        }

        /// <summary>
        /// Active une licence avec une clé AP-XXXXX
        /// </summary>
        public async Task<(bool success, string message)> ActivateLicenseAsync(string licenseKey)
        {
            try
            {
                // Vérifier le format
                if (!LicenseService.IsLicenseKeyFormatValid(licenseKey))
                {
                    return (false, "Format de clé de licence invalide. Format attendu : AP-XXXX-XXXX-XXXX");
                }

                // Vérifier sur le serveur
                var result = await _licenseService.VerifyLicenseAsync(licenseKey);

                if (result.IsValid)
                {
                    _currentLicense = result;
                    SaveLicenseKeyToFile(licenseKey);
                    // The session restarts and the expired flag is cleared, so the new license can
                    // raise LicenseExpired again.
                    ResetSessionTimer();
                    _licenseExpiredEventFired = false; // Reset du flag pour nouvelle licence

                    OnLicenseChanged();

                    string expiryInfo = result.IsLifetime ? "à vie" : $"jusqu'au {result.ExpiresAt}";
                    return (true, $"✅ Licence activée avec succès ({result.Type}, {expiryInfo})");
                }
                else
                {
                    // Known server codes get a fixed message. Any other code is shown as received,
                    // and a null reason becomes "Licence invalide".
                    string errorMessage = result.Reason switch
                    {
                        "not_found" => "Clé de licence introuvable ou invalide",
                        "expired" => "Cette licence a expiré",
                        "revoked" => "Cette licence a été révoquée",
                        "max_devices_reached" => "Nombre maximum d'activations atteint pour cette licence",
                        _ => result.Reason ?? "Licence invalide"
                    };

                    return (false, $"❌ Activation échouée : {errorMessage}");
                }
            }
            catch (Exception ex)
            {
                return (false, $"❌ Erreur lors de l'activation : {ex.Message}");
            }
        }

        /// <summary>
        /// Désactive la licence (libère l'activation)
        /// </summary>
        public async Task<(bool success, string message)> DeactivateLicenseAsync()
        {
            try
            {
                string? licenseKey = LoadLicenseKeyFromFile();

                if (string.IsNullOrEmpty(licenseKey))
                {
                    return (false, "Aucune licence à désactiver");
                }

                var result = await _licenseService.ReleaseLicenseAsync(licenseKey);

                // Only status "released" clears local state. Any other status keeps both the key
                // file and the current license.
                if (result.Status == "released")
                {
                    DeleteLicenseKeyFile();
                    _currentLicense = CreateFreeLicense();
                    ResetSessionTimer();

                    OnLicenseChanged();
                    return (true, "✅ Licence désactivée avec succès");
                }
                else
                {
                    return (false, $"❌ Erreur lors de la désactivation : {result.Message}");
                }
            }
            catch (Exception ex)
            {
                return (false, $"❌ Erreur : {ex.Message}");
            }
        }

        /// <summary>
        /// Vérifie si on peut ajouter une source selon la licence
        /// </summary>
        public bool CanAddSource(int currentSourceCount)
        {
            // Strict comparison: with MaxStreams 2, counts 0 and 1 allow another source and 2 does
            // not.
            return currentSourceCount < _currentLicense!.MaxStreams;
        }

        /// <summary>
        /// Obtient un message d'erreur pour limite de sources
        /// </summary>
        public string GetSourceLimitMessage()
        {
            if (_currentLicense!.IsFree)
            {
                return $"Version gratuite : maximum {_currentLicense.MaxStreams} sources simultanées";
            }
            else
            {
                return $"Licence {_currentLicense.Type} : jusqu'à {_currentLicense.MaxStreams} sources";
            }
        }

        // --- MÉTHODES PRIVÉES ---

        private string? LoadLicenseKeyFromFile()
        {
            try
            {
                if (!File.Exists(_licenseFilePath))
                    return null;

                // Lire et déchiffrer avec DPAPI
                byte[] machineEntropy = DataProtectionService.GenerateMachineEntropy();
                // Must use the same entropy as SaveLicenseKeyToFile. If decryption throws, the
                // catch returns null and the caller treats it as no key.
                string jsonPlain = DataProtectionService.DecryptFile(_licenseFilePath, machineEntropy);
                
                var data = JsonSerializer.Deserialize<LicenseFileData>(jsonPlain);
                return data?.LicenseKey;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Failures are swallowed. The license stays active in memory but will not be found at the
        /// next start.
        /// </summary>
        private void SaveLicenseKeyToFile(string licenseKey)
        {
            try
            {
                // Serializer en JSON
                string jsonPlain = JsonSerializer.Serialize(new LicenseFileData
                {
                    LicenseKey = licenseKey,
                    SavedAt = DateTime.Now
                }, new JsonSerializerOptions { WriteIndented = true });

                // Chiffrer avec DPAPI et sauvegarder
                byte[] machineEntropy = DataProtectionService.GenerateMachineEntropy();
                string encrypted = DataProtectionService.Encrypt(jsonPlain, machineEntropy);
                
                // Sauvegarder avec préfixe pour identifier le type
                File.WriteAllText(_licenseFilePath, "DPAPI:" + encrypted);
            }
            catch
            {
                // Ignore les erreurs silencieusement
            }
        }

        private void DeleteLicenseKeyFile()
        {
            try
            {
                if (File.Exists(_licenseFilePath))
                    File.Delete(_licenseFilePath);
            }
            catch
            {
                // Ignore les erreurs silencieusement
            }
        }

        /// <summary>
        /// Free defaults are 2 streams and 45 minutes. They match the limits in
        /// LicenseService.CreateFreeLicense, which does not set Type.
        /// </summary>
        private static LicenseInfo CreateFreeLicense()
        {
            return new LicenseInfo
            {
                Status = "free",
                Type = "free",
                Limits = new LicenseLimits
                {
                    MaxStreams = 2,
                    MaxRecordingMinutes = 45
                }
            };
        }

        /// <summary>
        /// Vérifie si la session gratuite a expiré
        /// </summary>
        public bool IsSessionExpired()
        {
            if (_currentLicense!.IsFree)
            {
                // Example: with a session started at 10:00, at 10:45 the elapsed time is 45, and
                // 45 >= 45 means expired.
                var elapsedMinutes = (DateTime.Now - _sessionStartTime).TotalMinutes;
                return elapsedMinutes >= _currentLicense!.MaxRecordingMinutes;
            }
            return false; // Licence payante = pas d'expiration
        }

        /// <summary>
        /// Retourne le nombre de minutes restantes avant expiration gratuite
        /// </summary>
        public int GetRemainingSessionMinutes()
        {
            if (_currentLicense!.IsFree)
            {
                var elapsedMinutes = (DateTime.Now - _sessionStartTime).TotalMinutes;
                // Elapsed minutes are truncated, so at 44.9 minutes 45 - 44 = 1 remains. Past the
                // limit, Max clamps the negative value to 0.
                int remaining = _currentLicense.MaxRecordingMinutes - (int)elapsedMinutes;
                return Math.Max(0, remaining);
            }
            // int.MaxValue stands for no limit on non-free licenses.
            return int.MaxValue; // Licence payante = illimité
        }

        /// <summary>
        /// Réinitialise le timer de session
        /// </summary>
        public void ResetSessionTimer()
        {
            _sessionStartTime = DateTime.Now;
            _sessionExpiredEventFired = false;
        }

        /// <summary>
        /// Vérifie l'expiration de session et licence (appelé par timer toutes les 60 secondes, local)
        /// </summary>
        private void CheckLicenseExpiration(object? state)
        {
            try
            {
                // Vérifier expiration session gratuite
                if (IsSessionExpired() && !_sessionExpiredEventFired)
                {
                    _sessionExpiredEventFired = true;
                    SessionExpired?.Invoke(this, EventArgs.Empty);
                }

                // Vérifier expiration licence payante
                if (_currentLicense!.IsValid && !_currentLicense.IsLifetime && !_licenseExpiredEventFired)
                {
                    if (_currentLicense!.ExpirationDate.HasValue)
                    {
                        if (DateTime.Now >= _currentLicense!.ExpirationDate.Value)
                        {
                            _licenseExpiredEventFired = true;
                            // The key file is deleted before switching to free, so a restart does
                            // not reload the expired key. The session reset gives the free license
                            // a full period. Events are raised last so handlers see the free
                            // license.
                            DeleteLicenseKeyFile();
                            _currentLicense = CreateFreeLicense();
                            ResetSessionTimer();
                            LicenseExpired?.Invoke(this, EventArgs.Empty);
                            OnLicenseChanged();
                        }
                    }
                }
            }
            catch
            {
                // Ignore silencieusement pour ne pas bloquer le timer
            }
        }

        /// <summary>
        /// Re-vérifie la licence avec le serveur API (toutes les 6 heures)
        /// Détecte: révocation, et expiration server-side
        /// </summary>
        private async void ReverifyLicenseWithServer(object? state)
        {
            try
            {
                // Skip si pas de licence payante active
                if (!_currentLicense!.IsValid)
                    return;

                // Charger la clé
                string? savedKey = LoadLicenseKeyFromFile();
                if (string.IsNullOrEmpty(savedKey))
                    return;

                // Contacter le serveur
                var result = await _licenseService.VerifyLicenseAsync(savedKey);

                if (!result.IsValid)
                {
                    // Le serveur dit: INVALIDE (révoquée, expirée, supprimée)
                    DeleteLicenseKeyFile();
                    _currentLicense = CreateFreeLicense();
                    // Set so the local 60-second check does not raise LicenseExpired a second time
                    // for this license.
                    _licenseExpiredEventFired = true;
                    LicenseExpired?.Invoke(this, EventArgs.Empty);
                    OnLicenseChanged();
                    return;
                }

                // Licence toujours valide : mettre à jour les infos (au cas où limits/dates changent)
                _currentLicense = result;
                _lastServerVerification = DateTime.Now;
                SaveLicenseKeyToFile(savedKey);
            }
            catch (Exception)
            {
                // Ignore silencieusement (en-cas d'erreur réseau, on ne désactive pas la licence)
                // La déconnexion temporaire du serveur ne devrait pas bloquer l'utilisateur
            }
        }

        private void OnLicenseChanged()
        {
            LicenseChanged?.Invoke(this, EventArgs.Empty);
        }

        // Classe pour sérialisation du fichier local
        private class LicenseFileData
        {
            public string LicenseKey { get; set; } = string.Empty;
            public DateTime SavedAt { get; set; }
        }
    }
}
