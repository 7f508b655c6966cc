/*
 * Checks a remote update service on a timer or on demand, downloads the target installer and the
 * running version's rollback installer into the updates cache, validates both, then writes an
 * installation plan, launches a separate updater process with it and asks the host to exit.
 * Lifecycle state sits in an UpdateStateMachine, and the fields below are guarded by one lock.
 * Every transition goes through SetState or SetFailure, which raise StateChanged after the lock is
 * released, and GetStateJson takes a snapshot for callers. StartBackgroundCheck runs
 * CheckAndDownloadAsync on the thread pool, and StartUpdateJson is accepted only once that path
 * has left the state at downloaded or waiting with both packages verified. Telemetry events are
 * written as JSON files to a queue folder and posted later by TryFlushQueuedEvents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Calmelia.Velbelix.Update;

namespace Calmelia.Velbelix.Agent;

/// <summary>
/// The host supplies the busy probe and the exit callback. Dispose stops the timer and cancels any
/// check or download in flight.
/// </summary>
internal sealed class UpdateManager : IDisposable {
    private const string CheckPath = "/api/v1/app/updates/check";
    private const string ReleasesPath = "/api/v1/app/releases/";
    /// <summary>
    /// Used as both the timer's first delay and its period. The deferral window in DeferUpdateJson
    /// is a separate six-hour value.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    private readonly Func<bool> isBusy;
    private readonly Action requestExit;
    /// <summary>
    /// The length limit is raised so that large manifest JSON can pass through the plan and the
    /// state payloads.
    /// </summary>
    private readonly JavaScriptSerializer serializer = new() { MaxJsonLength = int.MaxValue };
    private readonly UpdateStateMachine lifecycle = new();
    /// <summary>
    /// Guards lifecycle transitions and the mutable fields below. NotifyStateChanged is called
    /// after the lock is released.
    /// </summary>
    private readonly object sync = new();
    private Timer checkTimer;
    /// <summary>
    /// Each StartBackgroundCheck cancels the previous source and replaces it. Its token flows into
    /// every HTTP read and file write of one check.
    /// </summary>
    private CancellationTokenSource operationCancellation;
    private string state => lifecycle.State;
    public event Action StateChanged;
    private string errorCode = "";
    private string errorMessage = "";
    private bool mandatory;
    /// <summary>
    /// Set from the server's check response. Automatic execution needs this and
    /// verifiedForAutomaticExecution to be true together.
    /// </summary>
    private bool serverAllowsAutomaticExecution;
    /// <summary>
    /// Set to true only after both the target and the rollback packages pass
    /// UpdateSecurity.ValidatePackage.
    /// </summary>
    private bool verifiedForAutomaticExecution;
    private string decision = "no_update";
    private string targetVersion = "";
    private string channel = "stable";
    /// <summary>
    /// Download progress counters. They are reset per package, so during the rollback download they
    /// describe the rollback installer.
    /// </summary>
    private long bytesReceived;
    private long totalBytes;
    /// <summary>
    /// While this time is in the future, unforced checks are skipped. Forced checks ignore it.
    /// </summary>
    private DateTimeOffset? deferredUntil;
    private UpdatePackageDescriptor targetPackage;
    /// <summary>
    /// The installer for the running version, fetched and validated so the updater can roll back to
    /// it.
    /// </summary>
    private UpdatePackageDescriptor rollbackPackage;

    public UpdateManager(Func<bool> isBusy, Action requestExit) {
        // Null delegates are replaced with harmless defaults, so later calls need no null checks.
        this.isBusy = isBusy ?? (() => false);
        this.requestExit = requestExit ?? (() => { });
    }

    /// <summary>
    /// Flushes queued events, runs one check at once, then repeats the check every six hours,
    /// starting six hours from now.
    /// </summary>
    public void Start() {
        TryFlushQueuedEvents();
        StartBackgroundCheck();
        checkTimer = new Timer(_ => StartBackgroundCheck(), null, CheckInterval, CheckInterval);
    }

    /// <summary>
    /// Builds a snapshot under the lock, so the fields are read together. Example for the
    /// percentage: 512 of 2048 bytes gives 25. A total of 0 gives 0, and the value is capped at
    /// 100.
    /// </summary>
    public string GetStateJson() {
        lock (sync) {
            return serializer.Serialize(new Dictionary<string, object> {
                ["state"] = state,
                ["decision"] = decision,
                ["currentVersion"] = ProductInfo.ProductVersion,
                ["targetVersion"] = targetVersion,
                ["channel"] = channel,
                ["mandatory"] = mandatory,
                ["bytesReceived"] = bytesReceived,
                ["totalBytes"] = totalBytes,
                ["progressPercent"] = totalBytes <= 0 ? 0 : Math.Min(100, (int)(bytesReceived * 100 / totalBytes)),
                ["automaticExecution"] = serverAllowsAutomaticExecution && verifiedForAutomaticExecution,
                ["errorCode"] = errorCode,
                ["errorMessage"] = errorMessage,
                ["deferredUntil"] = deferredUntil?.ToString("o", CultureInfo.InvariantCulture) ?? ""
            });
        }
    }

    /// <summary>
    /// A forced check bypasses the deferral, but it is still ignored while checking, downloading,
    /// verifying or installing. The returned state already shows "checking" when the check started.
    /// </summary>
    public string CheckForUpdatesJson() {
        StartBackgroundCheck(true);
        return GetStateJson();
    }

    /// <summary>
    /// Pushes unforced checks back six hours from now. A ready package moves to "waiting"; other
    /// states are left as they are.
    /// </summary>
    public string DeferUpdateJson() {
        lock (sync) {
            deferredUntil = DateTimeOffset.UtcNow.AddHours(6);
            if (state == "downloaded" || state == "waiting") lifecycle.Transition("waiting");
        }
        NotifyStateChanged();
        return GetStateJson();
    }

    /// <summary>
    /// The gates run in order: a package is ready, both automatic-execution flags are set, the host
    /// is idle, no process named acad is running, and both packages exist. The busy and acad gates
    /// move the state to "waiting" so the caller can retry later.
    /// </summary>
    public string StartUpdateJson() {
        lock (sync) {
            if (state != "downloaded" && state != "waiting") return ErrorJson("update_not_ready", "更新尚未下载完成。");
            if (!serverAllowsAutomaticExecution || !verifiedForAutomaticExecution) return ErrorJson("automatic_execution_blocked", "安装包签名门禁未全部通过，只能保留下载文件，禁止自动执行。");
            if (isBusy()) { lifecycle.Transition("waiting"); return ErrorJson("cad_busy", "正在执行模型请求或 CAD 工具，请结束后重试。"); }
            if (Process.GetProcessesByName("acad").Length > 0) { lifecycle.Transition("waiting"); return ErrorJson("autocad_running", "检测到 AutoCAD 正在运行。请自行保存并退出 AutoCAD 后重试。"); }
            if (targetPackage == null || rollbackPackage == null) return ErrorJson("rollback_package_missing", "当前版本回滚安装包尚未准备完成。");
            // Errors are cleared on entry to "installing", so a snapshot during launch shows no
            // stale failure.
            lifecycle.Transition("installing"); errorCode = errorMessage = "";
        }

        try {
            // The updater, plus its config file and core library when present, is copied from the
            // application directory into the target version's cache folder and launched from that
            // copy.
            var sourceUpdater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Calmelia.Velbelix.Updater.exe");
            if (!File.Exists(sourceUpdater)) return FailAndReturn("updater_missing", "独立更新器不存在，请重新安装 1.2.0 基础版本。");
            var updaterDirectory = Path.Combine(AppPaths.Updates, targetPackage.Version);
            Directory.CreateDirectory(updaterDirectory);
            var updater = Path.Combine(updaterDirectory, "Calmelia.Velbelix.Updater.exe");
            File.Copy(sourceUpdater, updater, true);
            CopyIfPresent(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Calmelia.Velbelix.Updater.exe.config"), Path.Combine(updaterDirectory, "Calmelia.Velbelix.Updater.exe.config"));
            CopyIfPresent(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Calmelia.Velbelix.UpdateCore.dll"), Path.Combine(updaterDirectory, "Calmelia.Velbelix.UpdateCore.dll"));
            // Two GUIDs in "N" form give a 64-character hex token. It is passed to the updater in
            // the plan alongside the health result path.
            var healthToken = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            var plan = new UpdateInstallationPlan {
                Target = targetPackage,
                Rollback = rollbackPackage,
                AgentExePath = ApplicationExecutablePath(),
                ExpectedVersion = targetPackage.Version,
                HealthToken = healthToken,
                HealthResultPath = Path.Combine(updaterDirectory, "health-result.json"),
                LogPath = Path.Combine(updaterDirectory, "update.log")
            };
            var planPath = Path.Combine(updaterDirectory, "update-plan.json");
            // The plan is fully written before the updater starts. The updater gets the plan's
            // path via --plan and this process's id via --parent.
            WriteAtomic(planPath, serializer.Serialize(plan));
            QueueEvent("installing", "", targetPackage.Version, 0);
            Process.Start(new ProcessStartInfo {
                FileName = updater,
                Arguments = "--plan \"" + planPath + "\" --parent " + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture),
                UseShellExecute = false,
                WorkingDirectory = updaterDirectory
            });
            // The host is asked to exit only after Process.Start returns. The state stays
            // "installing".
            requestExit();
            return GetStateJson();
        } catch (Exception ex) {
            // Any failure while copying, writing the plan or launching ends in "failed" and queues
            // a failed event for the target version.
            return FailAndReturn("updater_launch_failed", ex.Message);
        }
    }

    /// <summary>
    /// Blocks the caller for up to 8 seconds. On any failure it returns a fallback object with the
    /// local version, empty releases and the error "manifest_unavailable".
    /// </summary>
    public string GetReleaseHistoryJson(string appDirectory) {
        var currentVersion = ReadLocalVersion(appDirectory);
        try {
            return NormalizeReleaseHistory(GetJson(ReleasesPath + "latest", 8000), currentVersion);
        } catch (Exception ex) {
            AppLogger.Log("Release metadata check failed: " + ex.Message);
            return serializer.Serialize(new { currentVersion, latestVersion = "", releases = Array.Empty<object>(), error = "manifest_unavailable" });
        }
    }

    /// <summary>
    /// Returns the trimmed contents of app.version. The result is "0.0.0" for a blank directory or
    /// a missing file.
    /// </summary>
    public static string ReadLocalVersion(string appDirectory) {
        if (string.IsNullOrWhiteSpace(appDirectory)) {
            return "0.0.0";
        }
        var path = Path.Combine(appDirectory, "app.version");
        return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8).Trim() : "0.0.0";
    }

    private void StartBackgroundCheck(bool force = false) {
        lock (sync) {
            // Returns silently while an operation is active. "idle", "failed", "downloaded" and
            // "waiting" can all start a new check.
            if (state == "checking" || state == "downloading" || state == "verifying" || state == "installing") return;
            if (!force && deferredUntil.HasValue && deferredUntil.Value > DateTimeOffset.UtcNow) return;
            operationCancellation?.Cancel();
            operationCancellation = new CancellationTokenSource();
            lifecycle.Transition("checking");
            errorCode = errorMessage = "";
        }
        NotifyStateChanged();
        // The check runs on the thread pool, so callers return at once. It reports progress and
        // outcome only through state changes.
        Task.Run(() => CheckAndDownloadAsync(operationCancellation.Token));
    }

    /// <summary>
    /// Flow: query the service, record the decision, build the target descriptor, require a
    /// strictly newer version, download and validate the target, then fetch, download and validate
    /// the rollback package, and finally settle on "downloaded" or "waiting".
    /// </summary>
    private async Task CheckAndDownloadAsync(CancellationToken cancellationToken) {
        try {
            var installationIdHash = GetInstallationIdHash();
            var encodedChannel = Uri.EscapeDataString(channel);
            var encodedCurrent = Uri.EscapeDataString(ProductInfo.ProductVersion);
            var encodedUpdater = Uri.EscapeDataString(ProductInfo.UpdaterVersion);
            var encodedOs = Uri.EscapeDataString(Environment.OSVersion.VersionString);
            // The query carries the escaped current version, updater version, channel, OS string
            // and the hashed installation id. Architecture is always x64.
            var check = DeserializeDictionary(await GetJsonAsync(CheckPath + "?currentVersion=" + encodedCurrent + "&updaterVersion=" + encodedUpdater + "&channel=" + encodedChannel + "&architecture=x64&osVersion=" + encodedOs + "&installationIdHash=" + installationIdHash, 20000, cancellationToken));
            var returnedDecision = GetString(check, "decision");
            // The server fields are published together under the lock, so GetStateJson never shows
            // a mix of old and new values.
            lock (sync) {
                decision = returnedDecision;
                targetVersion = GetString(check, "targetVersion");
                mandatory = GetBool(check, "mandatory");
                serverAllowsAutomaticExecution = GetBool(check, "automaticExecution");
            }
            if (returnedDecision == "no_update") { SetState("idle"); return; }
            var artifact = GetDictionary(check, "artifact");
            targetPackage = PackageFromUpdateArtifact(artifact, targetVersion);
            // Example: a current version of 2.4.0 with a target of 2.4.0 throws, while 2.5.0
            // passes. A version string that Version.TryParse rejects also throws.
            if (!Version.TryParse(ProductInfo.ProductVersion, out var currentVersion)
                || !Version.TryParse(targetPackage.Version, out var candidateVersion)
                || candidateVersion <= currentVersion) throw new InvalidOperationException("更新目标版本必须严格高于当前版本。");

            SetState("downloading");
            await DownloadPackageAsync(targetPackage, cancellationToken);
            SetState("verifying");
            var targetValidation = UpdateSecurity.ValidatePackage(targetPackage, AppPaths.Updates);
            // A failed target check leaves the state at "downloaded" with an error code and
            // automatic execution off. StartUpdateJson then answers automatic_execution_blocked.
            if (!targetValidation.Success) {
                verifiedForAutomaticExecution = false;
                SetFailure(targetValidation.Code, targetValidation.Message, "downloaded");
                QueueEvent("failed", targetValidation.Code, targetPackage.Version, 0);
                return;
            }
            // The rollback installer goes into its own version folder under the same cache.
            rollbackPackage = await FetchCurrentPackageAsync(cancellationToken);
            await DownloadPackageAsync(rollbackPackage, cancellationToken);
            var rollbackValidation = UpdateSecurity.ValidatePackage(rollbackPackage, AppPaths.Updates);
            // A rollback failure is reported with a "rollback_" prefix and, unlike a target
            // failure, queues no event.
            if (!rollbackValidation.Success) {
                verifiedForAutomaticExecution = false;
                SetFailure("rollback_" + rollbackValidation.Code, "回滚安装包未通过验证：" + rollbackValidation.Message, "downloaded");
                return;
            }
            verifiedForAutomaticExecution = true;
            // The busy and acad tests match the ones in StartUpdateJson, so a host that is busy
            // now waits instead of offering an install it would refuse.
            var nextState = isBusy() || Process.GetProcessesByName("acad").Length > 0 ? "waiting" : "downloaded";
            SetState(nextState);
            QueueEvent("downloaded", "", targetPackage.Version, 0);
            TryFlushQueuedEvents();
        } catch (OperationCanceledException) { SetState("idle"); } catch (Exception ex) { AppLogger.Log("Automatic update check failed: " + (ex?.ToString())); SetFailure("update_check_failed", ex.Message, "failed"); }
    }

    /// <summary>
    /// The rollback descriptor comes from the release record of the running version, and the file
    /// name is taken from the download URL. Unless the record is marked autoUpdateReady, the whole
    /// check fails.
    /// </summary>
    private async Task<UpdatePackageDescriptor> FetchCurrentPackageAsync(CancellationToken cancellationToken) {
        var release = DeserializeDictionary(await GetJsonAsync(ReleasesPath + Uri.EscapeDataString(ProductInfo.ProductVersion), 20000, cancellationToken));
        if (!GetBool(release, "autoUpdateReady")) throw new InvalidOperationException("当前版本没有已验证的回滚清单，禁止自动更新。");
        return new UpdatePackageDescriptor {
            Version = GetString(release, "version"),
            FileName = FileNameFromUrl(GetString(release, "url")),
            DownloadUrl = GetString(release, "url"),
            SizeBytes = GetLong(release, "installerSizeBytes"),
            Sha256 = GetString(release, "sha256"),
            ManifestJson = GetString(release, "manifestJson"),
            ManifestSignature = GetString(release, "manifestSignature"),
            SigningKeyId = GetString(release, "signingKeyId"),
            AuthenticodeSignerPublicKeySha256 = GetString(release, "authenticodeSignerPublicKeySha256"),
            SignaturePolicy = GetString(release, "signaturePolicy"),
            MinimumUpdaterVersion = GetString(release, "minimumUpdaterVersion")
        };
    }

    private async Task DownloadPackageAsync(UpdatePackageDescriptor package, CancellationToken cancellationToken) {
        UpdateSecurity.ValidateDownloadUrl(package.DownloadUrl);
        var directory = Path.Combine(AppPaths.Updates, package.Version);
        Directory.CreateDirectory(directory);
        var finalPath = Path.Combine(directory, package.FileName);
        var partialPath = finalPath + ".partial";
        var etagPath = finalPath + ".etag";
        package.LocalPath = finalPath;
        // The URL and the local path are validated before any file is touched. LocalPath is set
        // first, so it is filled in even when the cached file is reused.
        UpdateSecurity.ValidateLocalPath(finalPath, AppPaths.Updates);
        // A finished file with the right size and hash is reused without network access, and
        // progress is reported as complete.
        if (File.Exists(finalPath) && new FileInfo(finalPath).Length == package.SizeBytes && string.Equals(UpdateSecurity.ComputeSha256(finalPath), package.Sha256, StringComparison.OrdinalIgnoreCase)) {
            lock (sync) { bytesReceived = totalBytes = package.SizeBytes; }
            NotifyStateChanged();
            return;
        }
        var existing = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0L;
        // A partial file at or above the expected size leaves no bytes to resume, or cannot be a
        // prefix of the installer, so it is discarded.
        if (existing >= package.SizeBytes) { File.Delete(partialPath); existing = 0; }
        // Requires the remaining bytes plus a 64 MiB margin. For example, 300 MiB expected with
        // 100 MiB already on disk needs 264 MiB free.
        EnsureDiskSpace(directory, Math.Max(0L, package.SizeBytes - existing));
        var retried = false;
        // Loops at most twice: a mismatched resume discards the partial file and retries once from
        // zero, and a second mismatch throws.
        while (true) {
            var request = CreateRequest(package.DownloadUrl, 600000);
            // Redirects are not followed automatically, and any 3xx status below aborts the
            // download.
            request.AllowAutoRedirect = false;
            if (existing > 0) {
                request.AddRange(existing);
                // If-Range asks the server to send the whole file instead of a range when its ETag
                // no longer matches the stored one.
                if (File.Exists(etagPath)) request.Headers[HttpRequestHeader.IfRange] = File.ReadAllText(etagPath).Trim();
            }
            using (var response = (HttpWebResponse)await request.GetResponseAsync()) {
                var statusCode = (int)response.StatusCode;
                if (statusCode >= 300 && statusCode < 400) throw new InvalidOperationException("更新下载地址发生未经允许的重定向。");
                var returnedEtag = response.Headers[HttpResponseHeader.ETag] ?? "";
                var expectedEtag = File.Exists(etagPath) ? File.ReadAllText(etagPath).Trim() : "";
                var contentRange = response.Headers[HttpResponseHeader.ContentRange] ?? "";
                // Example: with 1048576 bytes on disk, a 206 response must carry a Content-Range
                // that starts with "bytes 1048576-".
                if (existing > 0 && response.StatusCode == HttpStatusCode.PartialContent && !contentRange.StartsWith("bytes " + existing.ToString(CultureInfo.InvariantCulture) + "-", StringComparison.OrdinalIgnoreCase)) {
                    if (retried) throw new InvalidOperationException("服务器返回了错误的 Range 区间。");
                    response.Close(); File.Delete(partialPath); existing = 0; retried = true; continue;
                }
                if (existing > 0 && response.StatusCode == HttpStatusCode.PartialContent && !string.IsNullOrWhiteSpace(expectedEtag) && !string.Equals(expectedEtag, returnedEtag, StringComparison.Ordinal)) {
                    if (retried) throw new InvalidOperationException("更新安装包 ETag 在续传期间变化。");
                    response.Close(); File.Delete(partialPath); existing = 0; retried = true; continue;
                }
                // A resumed request answered with anything but 206 carries the whole body, so the
                // partial file is dropped and writing restarts from zero.
                if (existing > 0 && response.StatusCode != HttpStatusCode.PartialContent) { existing = 0; if (File.Exists(partialPath)) File.Delete(partialPath); }
                // The new ETag is stored before the body is read, so an interrupted transfer can
                // later resume against it.
                if (!string.IsNullOrWhiteSpace(returnedEtag)) WriteAtomic(etagPath, returnedEtag);
                lock (sync) { bytesReceived = existing; totalBytes = package.SizeBytes; }
                // Appends when resuming and truncates otherwise. Progress grows by each chunk
                // read, up to 1 MiB at a time, and the token stops both reads and writes.
                using (var input = response.GetResponseStream()) using (var output = new FileStream(partialPath, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true)) {
                    var buffer = new byte[1024 * 1024];
                    while (true) {
                        var read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                        if (read == 0) break;
                        await output.WriteAsync(buffer, 0, read, cancellationToken);
                        lock (sync) { bytesReceived += read; }
                        NotifyStateChanged();
                    }
                    await output.FlushAsync(cancellationToken);
                }
            }
            break;
        }
        // When these checks fail, the partial file stays on disk. A later attempt deletes it if it
        // has reached the expected size, and otherwise resumes from it.
        if (new FileInfo(partialPath).Length != package.SizeBytes) throw new InvalidOperationException("更新安装包下载不完整。");
        if (!string.Equals(UpdateSecurity.ComputeSha256(partialPath), package.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("更新安装包下载后 SHA-256 不匹配。");
        if (File.Exists(finalPath)) File.Delete(finalPath);
        File.Move(partialPath, finalPath);
    }

    /// <summary>
    /// Maps the check response's artifact object. The signature is read from "signature" here,
    /// whereas release records use "manifestSignature".
    /// </summary>
    private UpdatePackageDescriptor PackageFromUpdateArtifact(Dictionary<string, object> artifact, string version) {
        return new UpdatePackageDescriptor {
            Version = version,
            FileName = GetString(artifact, "installerFileName"),
            DownloadUrl = GetString(artifact, "url"),
            SizeBytes = GetLong(artifact, "sizeBytes"),
            Sha256 = GetString(artifact, "sha256"),
            ManifestJson = GetString(artifact, "manifestJson"),
            ManifestSignature = GetString(artifact, "signature"),
            SigningKeyId = GetString(artifact, "signingKeyId"),
            AuthenticodeSignerPublicKeySha256 = GetString(artifact, "authenticodeSignerPublicKeySha256"),
            SignaturePolicy = GetString(artifact, "signaturePolicy"),
            MinimumUpdaterVersion = GetString(artifact, "minimumUpdaterVersion")
        };
    }


    /// <summary>
    /// Setting SecurityProtocol applies to the whole process. The same value serves as both the
    /// connect timeout and the read/write timeout.
    /// </summary>
    private static HttpWebRequest CreateRequest(string absoluteUrl, int timeout) {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create(absoluteUrl);
        request.Method = "GET";
        request.Accept = "application/json, application/octet-stream";
        request.Timeout = timeout;
        request.ReadWriteTimeout = timeout;
        request.UserAgent = "Calmelia-Velbelix-Updater/1.0.0";
        return request;
    }

    /// <summary>
    /// The base address comes from DesktopUsageService, with a built-in default. Cancelling the
    /// token aborts the request, which surfaces as an exception from the pending await.
    /// </summary>
    private static async Task<string> GetJsonAsync(string path, int timeout, CancellationToken cancellationToken) {
        var request = CreateRequest(new DesktopUsageService().GetAuthBaseUrl("https://updates.example:10001") + path, timeout);
        request.AllowAutoRedirect = false;
        using (cancellationToken.Register(() => request.Abort()))
        using (var response = (HttpWebResponse)await request.GetResponseAsync())
        using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return await reader.ReadToEndAsync();
    }

    /// <summary>
    /// A synchronous wrapper with no cancellation that blocks the calling thread until the response
    /// is read.
    /// </summary>
    private static string GetJson(string path, int timeout) => GetJsonAsync(path, timeout, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// The server's currentVersion is overwritten with the locally read version, and all other
    /// fields pass through.
    /// </summary>
    private string NormalizeReleaseHistory(string json, string currentVersion) {
        var value = DeserializeDictionary(json);
        value["currentVersion"] = currentVersion;
        return serializer.Serialize(value);
    }


    /// <summary>
    /// Reads the stored installation GUID, or writes a new one if the file is missing or
    /// unparsable. It returns the SHA-256 of the "N" form as 64 uppercase hex characters.
    /// </summary>
    private string GetInstallationIdHash() {
        string id;
        Guid parsed;
        if (File.Exists(AppPaths.InstallationIdFile) && Guid.TryParse(File.ReadAllText(AppPaths.InstallationIdFile).Trim(), out parsed)) {
            id = parsed.ToString("N");
        } else {
            id = Guid.NewGuid().ToString("N");
            WriteAtomic(AppPaths.InstallationIdFile, id);
        }
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(id))).Replace("-", "");
    }

    /// <summary>
    /// Each event gets fresh idempotency and correlation ids. An empty target version is reported
    /// as the current version.
    /// </summary>
    private void QueueEvent(string eventType, string code, string toVersion, int durationMs) {
        try {
            var payload = serializer.Serialize(new Dictionary<string, object> {
                ["idempotencyKey"] = Guid.NewGuid().ToString("N"),
                ["installationIdHash"] = GetInstallationIdHash(),
                ["fromVersion"] = ProductInfo.ProductVersion,
                ["toVersion"] = string.IsNullOrWhiteSpace(toVersion) ? ProductInfo.ProductVersion : toVersion,
                ["eventType"] = eventType,
                ["errorCode"] = code ?? "",
                ["correlationId"] = Guid.NewGuid().ToString("N"),
                ["durationMs"] = durationMs
            });
            // The UTC timestamp prefix, down to milliseconds, makes the ordinal order of file
            // names chronological. The GUID suffix keeps names unique within one millisecond.
            WriteAtomic(Path.Combine(AppPaths.UpdateEvents, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") + ".json"), payload);
        } catch (Exception ex) { AppLogger.Log("Failed to queue update event: " + ex.Message); }
    }

    /// <summary>
    /// Posts at most the 100 oldest events per call and deletes each one after it is sent. The
    /// first failure stops the loop, so later events stay queued in order.
    /// </summary>
    private void TryFlushQueuedEvents() {
        foreach (var file in Directory.GetFiles(AppPaths.UpdateEvents, "*.json").OrderBy(x => x).Take(100)) {
            try {
                DesktopAuthService.PostAuthenticatedUpdateEvent(File.ReadAllText(file, Encoding.UTF8));
                File.Delete(file);
            } catch (Exception ex) {
                AppLogger.Log("Update event remains queued: " + ex.Message);
                return;
            }
        }
    }

    /// <summary>
    /// Both helpers change the state and the error fields under one lock, then notify outside it.
    /// SetState clears any previous error.
    /// </summary>
    private void SetState(string value) { lock (sync) { lifecycle.Transition(value); errorCode = errorMessage = ""; } NotifyStateChanged(); }
    private void SetFailure(string code, string message, string failureState) { lock (sync) { lifecycle.Transition(failureState); errorCode = code; errorMessage = message; } NotifyStateChanged(); }
    private string FailAndReturn(string code, string message) { SetFailure(code, message, "failed"); QueueEvent("failed", code, targetVersion, 0); return GetStateJson(); }
    /// <summary>
    /// The state JSON is parsed back into a dictionary, so it is nested as an object rather than as
    /// an escaped string. It can be called while holding sync, because the lock is reentrant.
    /// </summary>
    private string ErrorJson(string code, string message) => serializer.Serialize(new { ok = false, errorCode = code, message, state = DeserializeDictionary(GetStateJson()) });
    /// <summary>
    /// Observer exceptions are logged and swallowed, so a failing subscriber cannot break a
    /// download or a transition.
    /// </summary>
    private void NotifyStateChanged() { try { StateChanged?.Invoke(); } catch (Exception ex) { AppLogger.Log("Update state observer failed: " + ex.Message); } }
    private static void EnsureDiskSpace(string path, long remaining) {
        var root = Path.GetPathRoot(Path.GetFullPath(path));
        // When no drive matches the path's root, the space check is skipped.
        var drive = DriveInfo.GetDrives().FirstOrDefault(x => string.Equals(x.Name, root, StringComparison.OrdinalIgnoreCase));
        if (drive != null && drive.AvailableFreeSpace < remaining + 64L * 1024 * 1024) throw new IOException("更新缓存磁盘空间不足。");
    }
    private static void CopyIfPresent(string source, string target) { if (File.Exists(source)) File.Copy(source, target, true); }
    /// <summary>
    /// Falls back to a fixed file name in the base directory when the main module is unavailable.
    /// </summary>
    private static string ApplicationExecutablePath() => Process.GetCurrentProcess().MainModule?.FileName ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "velbelix.Agent.exe");
    /// <summary>
    /// Returns "" for a URL that is not absolute, and otherwise the percent-decoded last path
    /// segment, so "Setup%20A.exe" becomes "Setup A.exe".
    /// </summary>
    private static string FileNameFromUrl(string url) { if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return ""; return Uri.UnescapeDataString(Path.GetFileName(uri.AbsolutePath)); }

    /// <summary>
    /// Writes UTF-8 without a BOM to "&lt;path&gt;.tmp", then swaps it in with File.Replace, or
    /// with File.Move when there is no target yet. Readers see the old file or the new one, never a
    /// half-written file.
    /// </summary>
    private static void WriteAtomic(string path, string content) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, content ?? "", new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
    }

    private static Dictionary<string, object> DeserializeDictionary(string json) {
        // Null input parses as an empty object. A root that is not an object yields an empty
        // dictionary, and keys are matched case-insensitively.
        var parsed = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json ?? "{}") as Dictionary<string, object>;
        return parsed == null ? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, object>(parsed, StringComparer.OrdinalIgnoreCase);
    }
    private static Dictionary<string, object> GetDictionary(Dictionary<string, object> source, string key) {
        object value;
        // Nested objects are copied with a case-insensitive comparer. A missing or non-object
        // value gives an empty dictionary, so later lookups return defaults.
        return source != null && source.TryGetValue(key, out value) && value is Dictionary<string, object> dictionary
            ? new Dictionary<string, object>(dictionary, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// A missing key yields "", false or 0. A present value that cannot be converted throws from
    /// Convert.
    /// </summary>
    private static string GetString(Dictionary<string, object> source, string key) => source != null && source.TryGetValue(key, out var value) ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" : "";
    private static bool GetBool(Dictionary<string, object> source, string key) => source != null && source.TryGetValue(key, out var value) && Convert.ToBoolean(value, CultureInfo.InvariantCulture);
    private static long GetLong(Dictionary<string, object> source, string key) => source != null && source.TryGetValue(key, out var value) ? Convert.ToInt64(value, CultureInfo.InvariantCulture) : 0L;

    /// <summary>
    /// Stops the timer first, so no new check starts, then cancels and disposes the current
    /// operation's source.
    /// </summary>
    public void Dispose() { checkTimer?.Dispose(); operationCancellation?.Cancel(); operationCancellation?.Dispose(); }
}

/// <summary>
/// A settable data shape for one manifest entry: version, download URL, SHA-256, publication time
/// as text, and release notes.
/// </summary>
internal sealed class UpdateManifestVersion {
    public string Version { get; set; }
    public string Url { get; set; }
    public string Sha256 { get; set; }
    public string PublishedAt { get; set; }
    public string[] Notes { get; set; }
}
