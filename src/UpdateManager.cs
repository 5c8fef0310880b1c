/*
 * Finds, downloads, verifies and hands off application updates. CheckForUpdateAsync fetches the
 * release manifest for the chosen channel. It accepts the manifest only after
 * UpdateCrypto.ValidateManifest checks its fields, its ECDSA signature, and its sequence against
 * the UpdateState's HighestSeenSequence. DownloadAndVerifyPackageAsync streams the zip to a .part
 * file and promotes it only when size and SHA-256 match the signed manifest. PrepareUpdate
 * re-checks the zip and records the pending version, and LaunchUpdater starts the separate updater
 * executable with the zip, manifest and state paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Management;
using Microsoft.Win32;

namespace KineticApp
{
    /// <summary>
    /// Verification helpers that use no network and no saved state: hashing, the canonical text
    /// that release signatures cover, and the manifest and package checks.
    /// </summary>
    public static class UpdateCrypto
    {
        /// <summary>
        /// CNG ECC public blob used when no override key is passed. It is a different key from the
        /// licence key in LicenceManager.
        /// </summary>
        public const string EmbeddedPublicKeyB64 = "RUNTMSAAAACBKAJpmF6yyDn/xp1eSo2XAxbuYOsvSZwmLK+49fxtJELNR/FFVou2V2zlqa3Q4+r5jM4BZnmlkMnZBbPMGfBg";
        /// <summary>
        /// Exactly 64 hex digits in either case. The canonical payload lowercases the digest, so
        /// its case does not change the signature.
        /// </summary>
        private static readonly Regex Sha256Rx = new Regex("^[0-9a-fA-F]{64}$", RegexOptions.Compiled);

        /// <summary>
        /// Null data hashes as an empty array. BitConverter gives "AB-CD-…", so the dashes are
        /// stripped and the result lowercased to 64 hex characters matching ComputeFileSha256Hex
        /// output.
        /// </summary>
        public static string ComputeSha256Hex(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(data ?? new byte[0]);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Streams the file through a 64 KiB buffer instead of loading it whole, and FileShare.Read
        /// lets other readers open it meanwhile. A missing file throws, so callers check that it
        /// exists first.
        /// </summary>
        public static string ComputeFileSha256Hex(string filePath)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            {
                byte[] hash = sha.ComputeHash(fs);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Builds the exact text a release signature covers: a tag line, then one key=value line
        /// per field in fixed order, joined by \n with no trailing newline. The signer must produce
        /// identical bytes, so reordering, renaming or adding a line invalidates existing
        /// signatures. Nulls become empty, the digest is lowercased, and mandatory is the literal
        /// "true" or "false". Release notes are covered through their own SHA-256, so editing the
        /// notes also breaks the signature.
        /// </summary>
        public static string BuildCanonicalPayload(ReleaseManifest m)
        {
            string releaseNotesSha = ComputeSha256Hex(Encoding.UTF8.GetBytes(m.release_notes ?? ""));
            var fields = new List<string>
            {
                "KINETIC-RELEASE-V1",
                "version=" + (m.version ?? ""),
                "channel=" + (m.channel ?? ""),
                "release_date=" + (m.release_date ?? ""),
                "download_url=" + (m.download_url ?? ""),
                "package_size=" + m.package_size,
                "sha256=" + (m.sha256 ?? "").ToLowerInvariant(),
                "min_supported_version=" + (m.min_supported_version ?? ""),
                "mandatory=" + (m.mandatory ? "true" : "false"),
                "sequence=" + m.sequence,
                "release_notes_sha256=" + releaseNotesSha
            };
            return string.Join("\n", fields.ToArray());
        }

        /// <summary>
        /// Verifies the base64 signature over the UTF-8 canonical payload with SHA-256 ECDSA. A
        /// missing signature, a malformed key or signature, or any CNG error yields false instead
        /// of an exception.
        /// </summary>
        public static bool VerifyManifestSignature(ReleaseManifest m, string publicKeyBlobB64 = null)
        {
            if (m == null || string.IsNullOrWhiteSpace(m.signature)) return false;
            string keyB64 = string.IsNullOrWhiteSpace(publicKeyBlobB64) ? EmbeddedPublicKeyB64 : publicKeyBlobB64;
            try
            {
                byte[] keyBlob = Convert.FromBase64String(keyB64.Trim());
                byte[] sig = Convert.FromBase64String(m.signature.Trim());
                byte[] payload = Encoding.UTF8.GetBytes(BuildCanonicalPayload(m));

                using (var cngKey = CngKey.Import(keyBlob, CngKeyBlobFormat.EccPublicBlob))
                using (var ecdsa = new ECDsaCng(cngKey) { HashAlgorithm = CngAlgorithm.Sha256 })
                {
                    return ecdsa.VerifyData(payload, sig);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs the structural checks first, then the signature, then replay protection, and sets
        /// error to the first failing reason. A sequence below the highest seen is rejected. An
        /// equal sequence passes, so the same manifest can be fetched again, and a highest-seen
        /// value of 0 turns replay protection off. effectiveMandatory is set only on success and
        /// stays false otherwise.
        /// </summary>
        public static bool ValidateManifest(ReleaseManifest m, string currentVersionStr, int highestSeenSequence,
            out string error, out bool effectiveMandatory, string publicKeyBlobB64 = null, bool allowLoopbackHttpForTest = false)
        {
            error = "";
            effectiveMandatory = false;
            if (m == null) { error = "Empty release manifest."; return false; }

            SemVer manifestVer;
            if (!SemVer.TryParse(m.version, out manifestVer)) { error = "Invalid manifest version."; return false; }

            SemVer minVer;
            if (!SemVer.TryParse(m.min_supported_version, out minVer)) { error = "Invalid minimum supported version."; return false; }

            SemVer currentVer;
            // An unparseable current version is treated as 2.0.0, which only affects the
            // minimum-supported comparison at the end.
            if (!SemVer.TryParse(currentVersionStr, out currentVer)) currentVer = SemVer.Parse("2.0.0");

            // Channel comparison ignores case, so "Beta" is accepted; the value is not normalized
            // here.
            if (!string.Equals(m.channel, "stable", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(m.channel, "beta", StringComparison.OrdinalIgnoreCase))
            { error = "Unsupported release channel."; return false; }

            Uri dlUri;
            if (!Uri.TryCreate(m.download_url, UriKind.Absolute, out dlUri)) { error = "Invalid download URL."; return false; }

            bool isHttps = dlUri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase);
            bool isLoopbackTestHttp = (allowLoopbackHttpForTest || AuthManager.ServicesUrlSet) && dlUri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
                && (dlUri.Host == "127.0.0.1" || dlUri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));
            if (!isHttps && !isLoopbackTestHttp) { error = "Insecure non-HTTPS download URL rejected."; return false; }

            // The bounds are 1 KiB and 250 MiB (262,144,000 bytes), inclusive. The download uses
            // package_size as its exact expected size.
            if (m.package_size < 1024L || m.package_size > 262144000L) { error = "Invalid package size in manifest."; return false; }
            if (string.IsNullOrEmpty(m.sha256) || !Sha256Rx.IsMatch(m.sha256)) { error = "Invalid SHA-256 digest in manifest."; return false; }

            // A manifest without a sequence deserializes as 0 and is rejected here.
            if (m.sequence < 1) { error = "Invalid manifest sequence number."; return false; }

            // Verify crypto signature
            if (!VerifyManifestSignature(m, publicKeyBlobB64)) { error = "Release signature verification FAILED — manifest rejected."; return false; }

            // Replay Protection Check
            if (highestSeenSequence > 0 && m.sequence < highestSeenSequence) { error = "Replay protection triggered: outdated release metadata rejected."; return false; }

            // An update is mandatory either by the signed flag or because this install is older
            // than min_supported_version. Example: current 2.0.5 against minimum 2.1.0 compares
            // lower, so the update is mandatory even when mandatory is false.
            effectiveMandatory = m.mandatory || (currentVer.CompareTo(minVer) < 0);
            return true;
        }

        /// <summary>
        /// The exact byte length is checked before hashing, so a wrong-sized file fails without
        /// being read. The hash comparison ignores case.
        /// </summary>
        public static bool VerifyPackageFile(string filePath, long expectedSize, string expectedSha256, out string error)
        {
            error = "";
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) { error = "Downloaded package file missing."; return false; }
            
            var fi = new FileInfo(filePath);
            if (fi.Length != expectedSize) { error = $"Package size mismatch (expected {expectedSize} bytes, got {fi.Length} bytes)."; return false; }

            string actualHash = ComputeFileSha256Hex(filePath);
            if (!string.Equals(actualHash, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                error = "Package SHA-256 integrity verification FAILED — file may be corrupted or tampered with.";
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// All paths live under BackupStore.DataDir and are recomputed on each read.
    /// </summary>
    public static class UpdateManager
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Used only when no apiBaseUrl is given, and then only through AuthManager.ServicesUrl.
        /// </summary>
        public const string DefaultApiBaseUrl = "https://updates.vendor.example";

        public static string UpdateStagingRoot { get { return Path.Combine(BackupStore.DataDir, "updates"); } }
        public static string UpdaterExeCachePath { get { return Path.Combine(BackupStore.DataDir, "updater", "KINETIC.Updater.exe"); } }
        public static string HistoryLogPath { get { return Path.Combine(BackupStore.DataDir, "updater_history.log"); } }

        public static string GetCurrentVersion()
        {
            try
            {
                // GetEntryAssembly can return null, for example when called from unmanaged code,
                // so the assembly holding this code is the fallback.
                Assembly asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                var infoAttr = asm.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false).FirstOrDefault() as AssemblyInformationalVersionAttribute;
                SemVer parsed;
                if (infoAttr != null && !string.IsNullOrWhiteSpace(infoAttr.InformationalVersion) && SemVer.TryParse(infoAttr.InformationalVersion, out parsed))
                {
                    return parsed.ToString();
                }

                Version ver = asm.GetName().Version;
                if (ver != null && (ver.Major > 0 || ver.Minor > 0 || ver.Build > 0))
                {
                    return string.Format("{0}.{1}.{2}", ver.Major, ver.Minor, ver.Build);
                }
            }
            catch { }
            return "2.1.0";
        }

        /// <summary>
        /// Appends one UTC-stamped line per message. CR and LF become spaces so a message cannot
        /// break onto a new log line, and text past 400 characters is cut. Logging errors are
        /// swallowed so they never break an update step.
        /// </summary>
        public static void LogSanitized(string message, string overrideLogPath = null)
        {
            try
            {
                string logPath = overrideLogPath ?? HistoryLogPath;
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                string sanitized = (message ?? "").Replace("\r", " ").Replace("\n", " ");
                if (sanitized.Length > 400) sanitized = sanitized.Substring(0, 400);
                File.AppendAllText(logPath, string.Format("[{0:yyyy-MM-dd HH:mm:ss} UTC] {1}\r\n", DateTime.UtcNow, sanitized), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Runs on a pool thread and does not throw for network or parse errors; every outcome goes
        /// into UpdateCheckResult.Status. When state is given, it supplies the channel and replay
        /// floor. LastCheckUtc, HighestSeenSequence and LastError are updated in memory but not
        /// saved here; CheckLatestManifestAsync saves them.
        /// </summary>
        public static Task<UpdateCheckResult> CheckForUpdateAsync(UpdateState state, CancellationToken ct,
            string apiBaseUrl = null, string currentVersionOverride = null, string publicKeyOverrideB64 = null,
            bool allowLoopbackHttpForTest = false, int timeoutMs = 8000)
        {
            return Task.Run(delegate
            {
                string cur = string.IsNullOrWhiteSpace(currentVersionOverride) ? GetCurrentVersion() : currentVersionOverride;
                UpdateCheckResult res = new UpdateCheckResult { CurrentVersion = cur };

                string baseUrl = (string.IsNullOrWhiteSpace(apiBaseUrl) ? AuthManager.ServicesUrl(DefaultApiBaseUrl) : apiBaseUrl).TrimEnd('/');
                // Anything other than "beta" in any case, including a null state, queries the
                // stable channel.
                string channel = state != null && string.Equals(state.Channel, "beta", StringComparison.OrdinalIgnoreCase) ? "beta" : "stable";
                // Both query values are escaped, so a prerelease such as 2.2.0-beta.1 is sent
                // intact.
                string url = baseUrl + "/v1/manifest?channel=" + Uri.EscapeDataString(channel) + "&current=" + Uri.EscapeDataString(cur);

                Uri manifestUri;
                if (!Uri.TryCreate(url, UriKind.Absolute, out manifestUri))
                {
                    res.Status = UpdateCheckStatus.ApiUnavailable;
                    res.Message = "Invalid update server URL.";
                    return res;
                }

                bool isHttps = manifestUri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase);
                bool isHttpLoopback = (allowLoopbackHttpForTest || AuthManager.ServicesUrlSet) && manifestUri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) &&
                                      (manifestUri.Host == "127.0.0.1" || manifestUri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));

                // A non-HTTPS API address is reported as VerificationFailed, not ApiUnavailable.
                if (!isHttps && !isHttpLoopback)
                {
                    res.Status = UpdateCheckStatus.VerificationFailed;
                    res.Message = "Update API must use HTTPS.";
                    return res;
                }

                try
                {
                    // Enable TLS 1.0, 1.1 and 1.2
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    
                    HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(manifestUri);
                    req.Method = "GET";
                    req.Timeout = timeoutMs;
                    req.ReadWriteTimeout = timeoutMs;
                    req.Accept = "application/json";
                    req.UserAgent = "KINETIC-Updater/" + cur;

                    // Cancellation aborts the request. The abort surfaces as a WebException and is
                    // reported as ApiUnavailable, not as a cancelled task.
                    using (ct.Register(delegate { try { req.Abort(); } catch { } }))
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        string jsonStr = sr.ReadToEnd();
                        // JSON keys map onto ReleaseManifest's public field names. A null result
                        // is rejected by ValidateManifest as an empty manifest.
                        ReleaseManifest m = Json.Deserialize<ReleaseManifest>(jsonStr);

                        // The replay floor is the highest sequence already accepted. Without a
                        // state it is 0, which turns replay protection off.
                        int lastSeq = (state != null) ? state.HighestSeenSequence : 0;
                        string errStr;
                        bool effMandatory;
                        if (!UpdateCrypto.ValidateManifest(m, cur, lastSeq, out errStr, out effMandatory, publicKeyOverrideB64, allowLoopbackHttpForTest))
                        {
                            res.Status = UpdateCheckStatus.VerificationFailed;
                            res.Message = errStr;
                            LogSanitized("CHECK_REJECTED: " + errStr);
                            return res;
                        }

                        if (state != null)
                        {
                            state.LastCheckUtc = DateTime.UtcNow.ToString("o");
                            // The floor only rises, and it rises even when the result is up to
                            // date, so an older signed manifest is rejected on later checks once
                            // the state is saved.
                            if (m.sequence > state.HighestSeenSequence) state.HighestSeenSequence = m.sequence;
                            state.LastError = "";
                        }

                        SemVer curVer = SemVer.Parse(cur);
                        SemVer remoteVer = SemVer.Parse(m.version);
                        
                        // The manifest and mandatory flag are attached even when the result is
                        // UpToDate.
                        res.Manifest = m;
                        res.EffectiveMandatory = effMandatory;

                        // Only a strictly newer remote version counts as an update. An equal or
                        // older one, such as remote 2.0.9 against current 2.1.0, reports UpToDate
                        // even when flagged mandatory. Prerelease order follows SemVer.CompareTo,
                        // so 2.2.0-beta.1 is older than 2.2.0.
                        if (remoteVer.CompareTo(curVer) > 0)
                        {
                            res.Status = effMandatory ? UpdateCheckStatus.MandatoryUpdate : UpdateCheckStatus.UpdateAvailable;
                            res.Message = effMandatory ? 
                                string.Format("Mandatory update v{0} is required.", m.version) : 
                                string.Format("KINETIC v{0} is available.", m.version);
                        }
                        else
                        {
                            res.Status = UpdateCheckStatus.UpToDate;
                            res.Message = "You are on the latest version (v" + cur + ").";
                        }
                    }
                }
                catch (WebException wex)
                {
                    // Timeouts, DNS failures, aborts and HTTP error replies land here. The
                    // WebException status, not its message, goes into the state and the log.
                    res.Status = UpdateCheckStatus.ApiUnavailable;
                    res.Message = "Update service temporarily unavailable.";
                    if (state != null) state.LastError = "Update check failed (" + wex.Status + ")";
                    LogSanitized("CHECK_UNAVAILABLE: " + wex.Status);
                }
                catch (Exception ex)
                {
                    // Other failures, such as malformed JSON, also count as unavailable, and their
                    // exception text is kept in LastError.
                    res.Status = UpdateCheckStatus.ApiUnavailable;
                    res.Message = "Could not check for updates right now.";
                    if (state != null) state.LastError = ex.Message;
                    LogSanitized("CHECK_ERROR: " + ex.Message);
                }
                return res;
            }, ct);
        }

        /// <summary>
        /// Returns (succeeded, final zip path, message). The download goes to a .part file beside
        /// the final name and is renamed only after VerifyPackageFile confirms the manifest's size
        /// and SHA-256. This method therefore never leaves an unverified file at the final path.
        /// </summary>
        public static Task<Tuple<bool, string, string>> DownloadAndVerifyPackageAsync(
            ReleaseManifest manifest, Action<DownloadProgressInfo> onProgress, CancellationToken ct,
            string stagingDirOverride = null, bool allowLoopbackHttpForTest = false)
        {
            return Task.Run(delegate
            {
                // A null manifest returns a failure tuple before any file or network work.
                if (manifest == null) return Tuple.Create(false, "", "No manifest provided.");
                
                Uri dlUri;
                // The URL scheme is checked here as well, so non-HTTPS URLs are refused however
                // the manifest was obtained.
                if (!Uri.TryCreate(manifest.download_url, UriKind.Absolute, out dlUri))
                    return Tuple.Create(false, "", "Invalid download URL.");

                bool isHttps = dlUri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase);
                bool isHttpLoopback = (allowLoopbackHttpForTest || AuthManager.ServicesUrlSet) && dlUri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) &&
                                      (dlUri.Host == "127.0.0.1" || dlUri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));
                
                if (!isHttps && !isHttpLoopback) return Tuple.Create(false, "", "Non-HTTPS download rejected.");

                string stagingDir = stagingDirOverride ?? UpdateStagingRoot;
                Directory.CreateDirectory(stagingDir);
                // The file name uses manifest.version as given. ValidateManifest limits the
                // version to SemVer characters, which include no path separators.
                string finalPath = Path.Combine(stagingDir, "KINETIC-" + manifest.version + ".zip");
                string tempPath = finalPath + ".part";

                try
                {
                    // A leftover .part from an interrupted run is removed so the new download
                    // starts empty.
                    if (File.Exists(tempPath)) File.Delete(tempPath);

                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(dlUri);
                    req.Method = "GET";
                    // 15 seconds to get the response, and 20 seconds for each stalled read or
                    // write.
                    req.Timeout = 15000;
                    req.ReadWriteTimeout = 20000;
                    req.UserAgent = "KINETIC-Updater/" + GetCurrentVersion();

                    using (ct.Register(delegate { try { req.Abort(); } catch { } }))
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (Stream dataStream = resp.GetResponseStream())
                    using (FileStream fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    {
                        // The progress total prefers the signed package_size. The server's
                        // Content-Length (-1 when absent) is used only when package_size is not
                        // positive.
                        long totalBytes = manifest.package_size > 0 ? manifest.package_size : resp.ContentLength;
                        byte[] buffer = new byte[65536];
                        long bytesRead = 0;
                        int count;

                        while ((count = dataStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Checked once per 64 KiB chunk. A cancellation seen here throws
                            // OperationCanceledException and ends as "Download cancelled.".
                            ct.ThrowIfCancellationRequested();
                            fs.Write(buffer, 0, count);
                            bytesRead += count;

                            // Example: with package_size 5,000,000, the loop throws once more than
                            // 5,001,024 bytes have been written, so an oversized stream stops
                            // early.
                            if (bytesRead > manifest.package_size + 1024) // Cap write to strict manifest size + 1KB
                                throw new IOException("Download exceeded declared manifest package_size.");

                            // Called on the download thread after each chunk; DownloadPackageAsync
                            // marshals it to the caller's context.
                            if (onProgress != null) onProgress(new DownloadProgressInfo { BytesReceived = bytesRead, TotalBytes = totalBytes });
                        }
                    }

                    // Cryptographic Integrity Verification
                    string errStr;
                    // Runs on the .part file after the using blocks have flushed and closed it.
                    if (!UpdateCrypto.VerifyPackageFile(tempPath, manifest.package_size, manifest.sha256, out errStr))
                    {
                        try { File.Delete(tempPath); } catch { }
                        LogSanitized("DOWNLOAD_VERIFY_FAILED: " + errStr);
                        return Tuple.Create(false, "", errStr);
                    }

                    // Move verified zip to final path
                    if (File.Exists(finalPath)) File.Delete(finalPath);
                    // File.Move does not overwrite, which is why any previous file at the final
                    // path is deleted just before.
                    File.Move(tempPath, finalPath);

                    LogSanitized("DOWNLOAD_VERIFIED: v" + manifest.version + " (" + manifest.package_size + " bytes)");
                    return Tuple.Create(true, finalPath, "Verified");
                }
                catch (OperationCanceledException)
                {
                    // Partial data is deleted on cancellation and on every other failure.
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                    return Tuple.Create(false, "", "Download cancelled.");
                }
                catch (Exception ex)
                {
                    // An abort from cancellation that interrupts a blocking read arrives here as
                    // another exception type. The result then says "Download interrupted" instead
                    // of "Download cancelled.".
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                    LogSanitized("DOWNLOAD_FAILED: " + ex.Message);
                    return Tuple.Create(false, "", "Download interrupted: " + ex.Message);
                }
            }, ct);
        }

        /// <summary>
        /// Returns the path of a cached copy of the updater executable, or null when none can be
        /// provided or any step throws. A copy embedded in this assembly takes priority and is
        /// written only when the cached file's SHA-256 differs, so an identical cache is not
        /// touched. Otherwise an executable next to the app is copied over the cache on every call.
        /// </summary>
        public static string EnsureStandaloneUpdaterExe()
        {
            try
            {
                string cachePath = UpdaterExeCachePath;
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath));

                // 1. Attempt to extract from embedded resource
                Assembly assembly = Assembly.GetExecutingAssembly();
                // Looks up the resource by its exact manifest resource name; null means no
                // resource with that name exists in this assembly.
                using (Stream resStream = assembly.GetManifestResourceStream("KINETIC.Updater.exe"))
                {
                    if (resStream != null)
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            resStream.CopyTo(ms);
                            byte[] embeddedBytes = ms.ToArray();
                            string embeddedHash = UpdateCrypto.ComputeSha256Hex(embeddedBytes);

                            bool cacheValid = File.Exists(cachePath) &&
                                              string.Equals(UpdateCrypto.ComputeFileSha256Hex(cachePath), embeddedHash, StringComparison.OrdinalIgnoreCase);

                            if (!cacheValid)
                            {
                                File.WriteAllBytes(cachePath, embeddedBytes);
                            }
                            return cachePath;
                        }
                    }
                }

                // 2. Secondary probe: KINETIC.Updater.exe next to the application base directory
                string adjacent = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KINETIC.Updater.exe");
                if (File.Exists(adjacent))
                {
                    // Overwrites any cached copy without comparing hashes.
                    File.Copy(adjacent, cachePath, true);
                    return cachePath;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Writes the manifest next to the zip, then starts the updater with this process's id,
        /// install directory, executable name, zip, manifest and state paths. It returns as soon as
        /// the process starts and does not wait for the install or check it. If the updater cannot
        /// be provided, it returns false before writing anything.
        /// </summary>
        public static bool LaunchUpdater(string verifiedZipPath, ReleaseManifest manifest, bool relaunchAfterInstall, out string error)
        {
            error = "";
            string updaterExe = EnsureStandaloneUpdaterExe();
            if (string.IsNullOrEmpty(updaterExe) || !File.Exists(updaterExe))
            {
                error = "KINETIC.Updater.exe is unavailable.";
                return false;
            }

            try
            {
                // Write verified manifest JSON alongside zip
                string manifestPath = Path.Combine(Path.GetDirectoryName(verifiedZipPath), "manifest.verified.json");
                // Serialized from the in-memory manifest object, so the updater receives the
                // validated field values rather than the server's original JSON text.
                File.WriteAllText(manifestPath, Json.Serialize(manifest), Encoding.UTF8);

                // The trailing backslash is removed because, under standard Windows command-line
                // parsing, a backslash right before a closing quote escapes the quote and would
                // merge it into the next arguments.
                string installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
                string exeName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
                int myPid = Process.GetCurrentProcess().Id;

                // --relaunch is appended only when requested, and each path is quoted so that
                // spaces survive.
                string args = string.Format("--pid {0} --install-dir \"{1}\" --exe \"{2}\" --package \"{3}\" --manifest \"{4}\" --state \"{5}\"{6}",
                    myPid, installDir, exeName, verifiedZipPath, manifestPath, UpdateState.StatePath, relaunchAfterInstall ? " --relaunch" : "");

                // With UseShellExecute false, the executable starts directly in the updater's own
                // directory rather than through the shell.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = updaterExe,
                    Arguments = args,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(updaterExe)
                };
                Process.Start(psi);
                LogSanitized("UPDATER_LAUNCHED: v" + manifest.version);
                return true;
            }
            catch (Exception ex)
            {
                error = "Could not launch KINETIC Updater: " + ex.Message;
                LogSanitized("UPDATER_LAUNCH_FAILED: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The check MainWindow runs: the manifest of an available update (mandatory included), or
        /// null when up to date. The state is saved after every check; an unreachable server or a
        /// rejected manifest throws with the check's message.
        /// </summary>
        public static async Task<ReleaseManifest> CheckLatestManifestAsync(UpdateState state)
        {
            // Because of ConfigureAwait(false), the rest of the method, including the state save,
            // may run on a pool thread.
            UpdateCheckResult res = await CheckForUpdateAsync(state, CancellationToken.None).ConfigureAwait(false);
            // Saving before the status check keeps LastError on failures and the raised
            // HighestSeenSequence on success, so the replay floor survives restarts.
            if (state != null) state.Save();
            if (res.Status == UpdateCheckStatus.ApiUnavailable || res.Status == UpdateCheckStatus.VerificationFailed)
                throw new InvalidOperationException(res.Message);
            // UpToDate yields null; only the two update statuses return the manifest.
            return res.Status == UpdateCheckStatus.UpdateAvailable || res.Status == UpdateCheckStatus.MandatoryUpdate ? res.Manifest : null;
        }

        /// <summary>
        /// Downloads and verifies the package; returns the verified zip path or throws with the
        /// error. Progress (bytes received, total) is posted to the caller's synchronization
        /// context, because MainWindow writes controls from it.
        /// </summary>
        public static async Task<string> DownloadPackageAsync(ReleaseManifest manifest, Action<long, long> onProgress,
            CancellationToken ct)
        {
            // Captured before the first await, because progress calls later come from a pool
            // thread. Post is asynchronous, so a progress update can run after this method has
            // returned.
            SynchronizationContext caller = SynchronizationContext.Current;
            Action<DownloadProgressInfo> report = null;
            if (onProgress != null)
            {
                report = p =>
                {
                    // With no context, such as a console or test caller, the callback runs inline
                    // on the download thread.
                    if (caller != null) caller.Post(_ => onProgress(p.BytesReceived, p.TotalBytes), null);
                    else onProgress(p.BytesReceived, p.TotalBytes);
                };
            }
            var res = await DownloadAndVerifyPackageAsync(manifest, report, ct).ConfigureAwait(false);
            // Failures reported in the tuple, including a cancellation noticed during the
            // download, are rethrown here as InvalidOperationException with the tuple's message.
            if (!res.Item1) throw new InvalidOperationException(res.Item3);
            return res.Item2;
        }

        /// <summary>
        /// Readies the install of a downloaded package before LaunchUpdater: checks the zip against
        /// the manifest again (a cached zip may have changed since its download), extracts the
        /// updater and saves the pending version in the state. Returns the updater's path; throws
        /// when any step fails.
        /// </summary>
        public static string PrepareUpdate(ReleaseManifest manifest, string zipPath, bool silent)
        {
            string err;
            if (!UpdateCrypto.VerifyPackageFile(zipPath, manifest.package_size, manifest.sha256, out err))
                throw new InvalidOperationException(err);
            string updaterExe = EnsureStandaloneUpdaterExe();
            if (string.IsNullOrEmpty(updaterExe)) throw new InvalidOperationException("KINETIC.Updater.exe is unavailable.");

            // The state is reloaded from disk rather than passed in. If the file was locked when
            // loaded, Save does nothing and DownloadedVersion is not persisted.
            var state = UpdateState.Load();
            state.DownloadedVersion = manifest.version;
            // Example: version 2.2.0 with silent true records "v2.2.0 verified, ready to install
            // without asking (mandatory).".
            state.LastResultSummary = "v" + manifest.version + " verified, ready to install" + (silent ? " without asking (mandatory)." : ".");
            state.Save();
            LogSanitized("UPDATE_PREPARED: v" + manifest.version + (silent ? " (silent)" : ""));
            return updaterExe;
        }
    }
}
