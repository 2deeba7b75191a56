/*
 * Keeps the app's paid-tier state by loading a signed license certificate from a local file and
 * checking it against this device's hardware fingerprint, an embedded RSA public key and an expiry
 * time. The outcome is exposed through static properties. Initialize runs lazily on the first
 * IsPro read, resets the shared fields under a lock, and deletes a file whose certificate fails
 * validation. ActivateAsync posts the buyer email and key to a server, verifies the returned
 * certificate the same way, writes it to disk and updates the same fields, while DeactivateAsync
 * and RevokeLocalLicense clear them. CheckLicenseStatusAsync asks the server whether the license
 * still holds, then revokes it or refreshes the stored certificate.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VallaTix.Helpers;

namespace VallaTix.Services
{
    /// <summary>
    /// Certificate body as received from the server and stored on disk. The signature is checked
    /// against a string rebuilt from these field values, not against the stored JSON text, so any
    /// change in a value breaks verification.
    /// </summary>
    public class LicenseCertificate
    {
        [JsonProperty("license_id")]
        public int LicenseId { get; set; }

        [JsonProperty("license_key")]
        public string LicenseKey { get; set; }

        [JsonProperty("buyer_email")]
        public string BuyerEmail { get; set; }

        [JsonProperty("tier")]
        public string Tier { get; set; } = "Free";

        [JsonProperty("hardware_fingerprint")]
        public string HardwareFingerprint { get; set; }

        /// <summary>
        /// Both timestamps are Unix seconds. A ValidUntil of 0 means the certificate never expires
        /// in ValidateCertificate.
        /// </summary>
        [JsonProperty("issued_at")]
        public long IssuedAt { get; set; }

        [JsonProperty("valid_until")]
        public long ValidUntil { get; set; }

        /// <summary>
        /// Per-feature switches read by HasFeature. For a Pro license, a feature name missing from
        /// this map counts as enabled.
        /// </summary>
        [JsonProperty("features")]
        public System.Collections.Generic.Dictionary<string, bool> Features { get; set; } = new();
    }

    /// <summary>
    /// Layout of the license file: the certificate plus a base64 signature over its canonical JSON.
    /// </summary>
    public class LicenseFileModel
    {
        [JsonProperty("certificate")]
        public LicenseCertificate Certificate { get; set; }

        [JsonProperty("signature")]
        public string Signature { get; set; }
    }

    /// <summary>
    /// ErrorCode stays null on success. Otherwise it holds either a server code or a local one such
    /// as INVALID_EMAIL, EMPTY_KEY or CONNECTION_ERROR.
    /// </summary>
    public class LicenseActivationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ErrorCode { get; set; }
    }

    public static class LicenseService
    {
        /// <summary>
        /// One client is shared by every request here. A request that exceeds 20 seconds throws,
        /// and the calling method catches it.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        /// <summary>
        /// Writes to the three state fields below happen under this lock, while the properties read
        /// them without taking it.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Activation, deactivation and revocation also set this flag, so a later IsPro read does
        /// not reload the file over their in-memory result.
        /// </summary>
        private static bool _initialized = false;
        private static bool _isPro = false;
        private static LicenseCertificate _certificate = null;

        /// <summary>
        /// Certificates are accepted only if their signature verifies against this key. Replacing
        /// it makes every license file signed for the previous key fail validation and be deleted
        /// on the next load.
        /// </summary>
        private const string LicensePublicKeyPem = "-----BEGIN PUBLIC KEY-----\n" +
            "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA31DlmOOvIgZypeTsC+8w\n" +
            "0Mlx2Ltx9xgo1rEspzbF+O+r2kBh2/gNxvQ6fTQRiBlQCizyph7s+/WimZhLFLA0\n" +
            "+L80YLgMylBjMAj50XGVMzd+8HkVpca2RPxXxhIE2J1rrtjM/OvjqGP3MveFAtTh\n" +
            "oxzNJkwPISGapxtplkbqlsByIJ2PRVD1mnnAU7PaS783WuE01GGcLKVRoKif57Nj\n" +
            "6Sl2te3sBkEetdZ55Jp1na7Evu0xWddNF7A3Gee9YJNppW3635YKlm//cxSVnOOZ\n" +
            "kJf5u9AB00g3RTokOcUYS4KJ6DHFS7y/n8DS6KRaDDeV/DxY5RGmLP3cam/JptlX\n" +
            "5QIDAQAB\n" +
            "-----END PUBLIC KEY-----";

        /// <summary>
        /// The deactivate and verify_status endpoints are derived by replacing the
        /// "action=activate" text, so that exact substring must stay in this URL.
        /// </summary>
        public const string DefaultActivationUrl = "https://licensing.example/api/license.php?action=activate";

        public static event EventHandler LicenseStateChanged;

        /// <summary>
        /// The file content is indented JSON of LicenseFileModel.
        /// </summary>
        public static string LicenseFilePath
        {
            get
            {
                string folder = AppSettings.LocalDataFolder;
                return Path.Combine(folder, "nv_state.dat");
            }
        }

        /// <summary>
        /// Reading IsPro triggers the one-time load. LicenseKey, IssuedDate and the other members
        /// read the shared fields directly and stay empty until something has initialized.
        /// </summary>
        public static bool IsPro
        {
            get
            {
                EnsureInitialized();
                return _isPro;
            }
        }

        public static string CurrentTier
        {
            get
            {
                if (!IsPro)
                {
                    return "Free";
                }
                // The "Pro" fallback applies only if the certificate is null while IsPro is true.
                return _certificate?.Tier ?? "Pro";
            }
        }

        public static string LicenseKey
        {
            get
            {
                return _certificate?.LicenseKey ?? string.Empty;
            }
        }

        /// <summary>
        /// Keys shorter than 10 characters give an empty string. A dashed key such as
        /// "A1B2-C3D4-E5F6-G7H8-J9K0" keeps its first two groups and last group, giving
        /// "A1B2-C3D4-****-****-J9K0". A 12-character key "ABCDEFGHIJKL" without dashes becomes
        /// "ABCD****IJKL".
        /// </summary>
        public static string LicenseKeyMasked
        {
            get
            {
                string key = LicenseKey;
                if (string.IsNullOrEmpty(key) || key.Length < 10)
                {
                    return string.Empty;
                }
                var parts = key.Split('-');
                if (parts.Length >= 4)
                {
                    return $"{parts[0]}-{parts[1]}-****-****-{parts[parts.Length - 1]}";
                }
                return key.Substring(0, 4) + "****" + key.Substring(key.Length - 4);
            }
        }

        public static DateTime? IssuedDate
        {
            get
            {
                if (_certificate != null && _certificate.IssuedAt > 0)
                {
                    // Unix seconds are converted to the machine's local time zone. A missing
                    // certificate or an IssuedAt of 0 yields null.
                    return DateTimeOffset.FromUnixTimeSeconds(_certificate.IssuedAt).LocalDateTime;
                }
                return null;
            }
        }

        /// <summary>
        /// A Free license answers false for any feature. For Pro, an explicit flag wins, so
        /// {"vr_3d_sbs": false} disables that feature, while a name absent from the map, or a null
        /// map, answers true.
        /// </summary>
        public static bool HasFeature(string featureName)
        {
            if (!IsPro)
            {
                return false;
            }
            if (_certificate?.Features != null && _certificate.Features.TryGetValue(featureName, out bool val))
            {
                return val;
            }
            return true;
        }

        /// <summary>
        /// State is cleared first, so a missing, unreadable or rejected file leaves the app on
        /// Free. Exceptions such as malformed JSON are logged, and _initialized is still set, so
        /// the load is not retried on every IsPro read.
        /// </summary>
        public static void Initialize()
        {
            lock (_lock)
            {
                _isPro = false;
                _certificate = null;
                try
                {
                    string filePath = LicenseFilePath;
                    if (File.Exists(filePath))
                    {
                        string json = File.ReadAllText(filePath);
                        var model = JsonConvert.DeserializeObject<LicenseFileModel>(json);
                        // A file that parses but lacks a certificate or signature is ignored and
                        // left on disk. Only a certificate that fails validation causes deletion.
                        if (model != null && model.Certificate != null && !string.IsNullOrEmpty(model.Signature))
                        {
                            if (ValidateCertificate(model.Certificate, model.Signature))
                            {
                                _certificate = model.Certificate;
                                // Pro means the tier is non-empty and not "Free", compared
                                // case-insensitively. The same rule is repeated in ActivateAsync
                                // and CheckLicenseStatusAsync.
                                _isPro = !string.IsNullOrEmpty(_certificate.Tier) &&
                                         !_certificate.Tier.Equals("Free", StringComparison.OrdinalIgnoreCase);
                            }
                            else
                            {
                                File.Delete(filePath); // an invalid certificate is removed
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    StartupDiagnostics.Log("License initialization failed", ex);
                }
                _initialized = true;
            }
            // The event is raised after the lock is released, on the thread that called
            // Initialize.
            LicenseStateChanged?.Invoke(null, EventArgs.Empty);

            // Run a silent background status check to detect revoked licenses
            if (_isPro)
            {
                // The status check runs without being awaited. It may later revoke the license,
                // which raises LicenseStateChanged again, or silently refresh the stored
                // certificate.
                _ = Task.Run(async () => await CheckLicenseStatusAsync());
            }
        }

        public static async Task<LicenseActivationResult> ActivateAsync(string email, string productKey, string serverUrl = null)
        {
            // The email check only requires a non-blank string containing '@'. Both input checks
            // return before any network call.
            if (string.IsNullOrWhiteSpace(email) || !email.Contains("@"))
            {
                return new LicenseActivationResult
                {
                    Success = false,
                    Message = ResourceExtensions.GetLocalized("License_InvalidEmail", "Please enter a valid buyer email address."),
                    ErrorCode = "INVALID_EMAIL"
                };
            }

            if (string.IsNullOrWhiteSpace(productKey))
            {
                return new LicenseActivationResult
                {
                    Success = false,
                    Message = ResourceExtensions.GetLocalized("License_EmptyKey", "Please enter a valid product key."),
                    ErrorCode = "EMPTY_KEY"
                };
            }

            // Email is trimmed and lower-cased and the key trimmed and upper-cased, so the server
            // receives one form whatever the user typed.
            string normalizedEmail = email.Trim().ToLowerInvariant();
            string normalizedKey = productKey.Trim().ToUpperInvariant();
            string endpoint = string.IsNullOrWhiteSpace(serverUrl) ? DefaultActivationUrl : serverUrl;

            // The fingerprint sent here must match the one checked in ValidateCertificate. A
            // certificate issued for another fingerprint is rejected as
            // INVALID_CERTIFICATE_SIGNATURE.
            string fp = HardwareFingerprintHelper.GetFingerprint();
            string deviceName = HardwareFingerprintHelper.GetDeviceName();
            string osVersion = HardwareFingerprintHelper.GetOsVersion();
            string appVersion = AppInfoHelper.FullVersionString;

            try
            {
                var jsonPayload = JsonConvert.SerializeObject(new
                {
                    email = normalizedEmail,
                    product_key = normalizedKey,
                    hardware_fp = fp,
                    device_name = deviceName,
                    app_version = appVersion,
                    os_version = osVersion
                });

                var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                // The HTTP status is not checked, so an error status with a JSON body still yields
                // its code. A non-JSON body makes deserialization throw and ends in
                // CONNECTION_ERROR, while an empty body gives a null result and ACTIVATION_FAILED.
                var response = await _httpClient.PostAsync(endpoint, content);
                string responseString = await response.Content.ReadAsStringAsync();

                var result = JsonConvert.DeserializeObject<JObject>(responseString);

                if (result != null && result.Value<bool?>("success") == true)
                {
                    var certToken = result["certificate"] as JToken;
                    string signature = result.Value<string>("signature");

                    // The token is round-tripped through a string so the JsonProperty names on
                    // LicenseCertificate drive the mapping.
                    LicenseCertificate cert = certToken != null ? JsonConvert.DeserializeObject<LicenseCertificate>(JsonConvert.SerializeObject(certToken)) : null;

                    // The file is written only after validation. A failed write throws into the
                    // catch and reports CONNECTION_ERROR with the in-memory state unchanged.
                    if (cert != null && !string.IsNullOrEmpty(signature) && ValidateCertificate(cert, signature))
                    {
                        var model = new LicenseFileModel { Certificate = cert, Signature = signature };
                        Directory.CreateDirectory(AppSettings.LocalDataFolder);
                        File.WriteAllText(LicenseFilePath, JsonConvert.SerializeObject(model, Formatting.Indented));

                        lock (_lock)
                        {
                            _certificate = cert;
                            _isPro = !string.IsNullOrEmpty(_certificate.Tier) &&
                                     !_certificate.Tier.Equals("Free", StringComparison.OrdinalIgnoreCase);
                            _initialized = true;
                        }
                        LicenseStateChanged?.Invoke(null, EventArgs.Empty);

                        return new LicenseActivationResult
                        {
                            Success = true,
                            Message = ResourceExtensions.GetLocalized("License_ActivatedSuccess", "License activated successfully. Welcome to Prisarix Pro!")
                        };
                    }

                    // This branch covers a server success whose certificate is missing, unsigned,
                    // for another device, expired or failing the RSA check.
                    return new LicenseActivationResult
                    {
                        Success = false,
                        Message = ResourceExtensions.GetLocalized("License_InvalidSignature", "The received certificate could not be cryptographically verified."),
                        ErrorCode = "INVALID_CERTIFICATE_SIGNATURE"
                    };
                }
                else
                {
                    // Two known codes get localized texts. Any other code uses the server's
                    // "error" text, then a generic server-error message.
                    string errorCode = result?.Value<string>("code") ?? "ACTIVATION_FAILED";
                    string localizedMessage = errorCode switch
                    {
                        "INVALID_CREDENTIALS" => ResourceExtensions.GetLocalized("License_InvalidCredentials", "The provided buyer email and product key do not match, or the license is inactive."),
                        "MAX_ACTIVATIONS_EXCEEDED" => ResourceExtensions.GetLocalized("License_MaxActivationsExceeded", "Maximum device limit reached for this license. Please revoke one of your devices at licensing.example to free up a slot."),
                        _ => result?.Value<string>("error") ?? ResourceExtensions.GetLocalized("License_ServerError", "Error contacting the activation server.")
                    };

                    return new LicenseActivationResult
                    {
                        Success = false,
                        Message = localizedMessage,
                        ErrorCode = errorCode
                    };
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("License activation error", ex);
                return new LicenseActivationResult
                {
                    Success = false,
                    Message = ResourceExtensions.GetLocalized("License_ConnectionError", "Could not connect to the license server. Please check your internet connection."),
                    ErrorCode = "CONNECTION_ERROR"
                };
            }
        }

        /// <summary>
        /// The server is notified in a fire-and-forget task, and local removal proceeds whatever
        /// the network outcome. Nothing is awaited, so the method finishes synchronously. It
        /// returns false only if the fingerprint lookup or file deletion throws.
        /// </summary>
        public static async Task<bool> DeactivateAsync(string serverUrl = null)
        {
            try
            {
                // Key and fingerprint are captured before the shared state is cleared below, so
                // the background request still has them.
                string key = _certificate?.LicenseKey;
                string currentFp = HardwareFingerprintHelper.GetFingerprint();

                if (!string.IsNullOrEmpty(key))
                {
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // A caller-supplied serverUrl is used unchanged, without any action
                            // rewriting.
                            string endpoint = string.IsNullOrWhiteSpace(serverUrl) ? DefaultActivationUrl.Replace("action=activate", "action=deactivate") : serverUrl;
                            var jsonPayload = JsonConvert.SerializeObject(new
                            {
                                product_key = key,
                                hardware_fp = currentFp
                            });

                            var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                            await _httpClient.PostAsync(endpoint, content);
                        }
                        catch { }
                    });
                }

                string filePath = LicenseFilePath;
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                lock (_lock)
                {
                    _certificate = null;
                    _isPro = false;
                    _initialized = true;
                }
                LicenseStateChanged?.Invoke(null, EventArgs.Empty);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false when there is no Pro license or the server explicitly reports it invalid.
        /// It returns true for an HTTP error status, a response without success true, or any
        /// exception, so only a confirmed invalid result removes the license.
        /// </summary>
        public static async Task<bool> CheckLicenseStatusAsync(string serverUrl = null)
        {
            if (!_isPro || _certificate == null || string.IsNullOrEmpty(_certificate.LicenseKey))
            {
                return false;
            }

            try
            {
                string fp = HardwareFingerprintHelper.GetFingerprint();
                string endpoint = string.IsNullOrWhiteSpace(serverUrl) ? DefaultActivationUrl.Replace("action=activate", "action=verify_status") : serverUrl;

                var jsonPayload = JsonConvert.SerializeObject(new
                {
                    product_key = _certificate.LicenseKey,
                    hardware_fp = fp,
                    device_name = HardwareFingerprintHelper.GetDeviceName(),
                    os_version = HardwareFingerprintHelper.GetOsVersion(),
                    app_version = AppInfoHelper.FullVersionString
                });

                var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(endpoint, content);

                if (response.IsSuccessStatusCode)
                {
                    string responseString = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<JObject>(responseString);

                    if (result != null && result.Value<bool?>("success") == true)
                    {
                        // A missing "valid" field counts as invalid and revokes the license.
                        bool isValid = result.Value<bool?>("valid") == true;
                        if (!isValid)
                        {
                            RevokeLocalLicense();
                            return false;
                        }

                        // Refresh certificate on disk
                        if (result["certificate"] != null && result["signature"] != null)
                        {
                            var certToken = result["certificate"] as JToken;
                            string signature = result.Value<string>("signature");
                            var updatedCert = certToken != null ? JsonConvert.DeserializeObject<LicenseCertificate>(JsonConvert.SerializeObject(certToken)) : null;

                            if (updatedCert != null && !string.IsNullOrEmpty(signature) && ValidateCertificate(updatedCert, signature))
                            {
                                var model = new LicenseFileModel { Certificate = updatedCert, Signature = signature };
                                Directory.CreateDirectory(AppSettings.LocalDataFolder);
                                File.WriteAllText(LicenseFilePath, JsonConvert.SerializeObject(model, Formatting.Indented));

                                lock (_lock)
                                {
                                    _certificate = updatedCert;
                                    // No LicenseStateChanged is raised for a refresh, even if the
                                    // tier changes.
                                    _isPro = !string.IsNullOrEmpty(_certificate.Tier) &&
                                             !_certificate.Tier.Equals("Free", StringComparison.OrdinalIgnoreCase);
                                }
                            }
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("Silent license status check error", ex);
            }
            return true;
        }

        /// <summary>
        /// A failed file deletion is swallowed and the in-memory state is still cleared. The event
        /// is sent through the UI dispatcher because this method is reached from the background
        /// status check.
        /// </summary>
        public static void RevokeLocalLicense()
        {
            lock (_lock)
            {
                try
                {
                    string filePath = LicenseFilePath;
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch { }
                _certificate = null;
                _isPro = false;
                _initialized = true;
            }

            _ = DispatcherHelper.ExecuteOnUIThreadAsync(() =>
            {
                LicenseStateChanged?.Invoke(null, EventArgs.Empty);
            });
        }

        /// <summary>
        /// All three checks must pass. The order is the local fingerprint comparison, then the RSA
        /// signature, then expiry. Null input or a certificate without a fingerprint fails
        /// immediately.
        /// </summary>
        private static bool ValidateCertificate(LicenseCertificate cert, string signature)
        {
            if (cert == null || string.IsNullOrEmpty(signature) || string.IsNullOrEmpty(cert.HardwareFingerprint))
            {
                return false;
            }

            // 1. Verify that device hardware fingerprint matches
            string currentFp = HardwareFingerprintHelper.GetFingerprint();
            // The fingerprint comparison is case-insensitive, so a stored fingerprint differing
            // only in letter case still matches.
            if (!string.Equals(cert.HardwareFingerprint, currentFp, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // 2. Verify cryptographic RSA-SHA256 signature
            string canonicalJson = BuildCanonicalCertificateJson(cert);
            if (!VerifyRsaSignature(canonicalJson, signature))
            {
                return false;
            }

            // 3. Verify certificate expiration (0 = lifetime)
            if (cert.ValidUntil > 0)
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The expiry second itself is still valid. With ValidUntil 1000, the check passes
                // at now = 1000 and fails at 1001.
                if (now > cert.ValidUntil)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Any failure gives false: bad base64, a wrong length, a key import error or a mismatched
        /// signature.
        /// </summary>
        private static bool VerifyRsaSignature(string data, string base64Signature)
        {
            try
            {
                byte[] signatureBytes;
                try
                {
                    signatureBytes = Convert.FromBase64String(base64Signature);
                }
                catch (FormatException)
                {
                    return false;
                }

                // Only a 256-byte signature is passed to RSA verification; any other length is
                // rejected first.
                if (signatureBytes.Length != 256) // 2048 bits = 256 bytes
                {
                    return false;
                }

                using (var rsa = RSA.Create())
                {
                    rsa.ImportFromPem(LicensePublicKeyPem.ToCharArray());
                    byte[] dataBytes = Encoding.UTF8.GetBytes(data);
                    // Verification uses PKCS#1 v1.5 padding with SHA-256 over the UTF-8 bytes of
                    // the canonical JSON, so the server must sign exactly that byte string.
                    return rsa.VerifyData(dataBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the string the signature covers. Key names, their order, value types and
        /// formatting here all have to match what the server signed, or every certificate fails
        /// verification.
        /// </summary>
        private static string BuildCanonicalCertificateJson(LicenseCertificate cert)
        {
            var features = new System.Collections.Generic.Dictionary<string, bool>
            {
                { "private_mode", true },
                { "custom_home_rails", true },
                { "unlimited_playlists", true },
                { "list_customization", true },
                { "group_organization", true },
                { "vr_3d_sbs", true }
            };

            // Six default flags are set to true, and the certificate's entries override or extend
            // them. For example, {"vr_3d_sbs": false} yields the same six keys with that one set
            // false.
            if (cert.Features != null && cert.Features.Count > 0)
            {
                foreach (var kv in cert.Features)
                {
                    features[kv.Key] = kv.Value;
                }
            }

            var payload = new System.Collections.Generic.Dictionary<string, object>
            {
                { "license_id", cert.LicenseId },
                { "license_key", cert.LicenseKey },
                { "buyer_email", cert.BuyerEmail ?? string.Empty },
                { "tier", cert.Tier ?? "pro_lifetime" },
                { "hardware_fingerprint", cert.HardwareFingerprint },
                { "issued_at", cert.IssuedAt },
                { "valid_until", cert.ValidUntil },
                { "features", features }
            };

            // Default escaping writes non-ASCII characters raw, and no Formatting option is given,
            // so the output is compact JSON without whitespace.
            var settings = new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.Default };
            return JsonConvert.SerializeObject(payload, settings);
        }

        /// <summary>
        /// Loads the license file once, on first use. Later calls are no-ops once any state change
        /// has set _initialized.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (!_initialized)
            {
                Initialize();
            }
        }
    }
}
