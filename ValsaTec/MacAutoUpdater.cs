/*
 * Checks for and downloads macOS updates through Velopack. The feed URL comes from the
 * TORMERA_MACOS_UPDATE_URL environment variable or from Constants.MacosUpdateUrl. CheckAsync asks
 * an UpdateManager for the newest release, reuses a release that is already staged for restart
 * when the versions match, and prunes stale package files from the local Velopack cache. The
 * returned MacUpdateCheckResult carries the manager and release, so DownloadAsync can later fetch
 * that exact release. An app not installed through Velopack reports NotVelopackInstalled, and
 * other errors propagate.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Exceptions;
using Velopack.Locators;
using Velopack.Sources;

namespace ValsaTec
{
    internal sealed class MacAutoUpdater
    {
        private const string UpdateUrlEnvironmentVariable = "TORMERA_MACOS_UPDATE_URL";
        private const string MacosVelopackPackageId = "org.tormera.TormeRa";

        private readonly string _updateUrl;

        public MacAutoUpdater()
            : this(GetConfiguredUpdateUrl())
        {
        }

        public MacAutoUpdater(string updateUrl)
        {
            // A null or blank URL leaves IsSupported false, so CheckAsync returns NotConfigured
            // without creating a manager.
            _updateUrl = (updateUrl ?? "").Trim();
        }

        public bool IsSupported =>
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && !string.IsNullOrWhiteSpace(_updateUrl);
        public string UpdateUrl => _updateUrl;

        public async Task<MacUpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
        {
            if (!IsSupported)
                return MacUpdateCheckResult.NotConfigured();

            try
            {
                var manager = new UpdateManager(_updateUrl);
                // The release staged for restart is read before the check, so it can be compared
                // with the newest target.
                var pendingUpdate = manager.UpdatePendingRestart;
                // The token is not passed to Velopack, so a cancellation is only honoured once the
                // check completes.
                var update = await manager.CheckForUpdatesAsync();
                cancellationToken.ThrowIfCancellationRequested();
                if (update == null)
                {
                    // When nothing is newer, every cached .nupkg and .partial file is deleted.
                    CleanLocalPackages(null);
                    return MacUpdateCheckResult.NoUpdate();
                }

                // A staged release with the same version as the target is returned without
                // UpdateInfo, so DownloadAsync does nothing for it.
                if (pendingUpdate != null &&
                    update.TargetFullRelease != null &&
                    string.Equals(pendingUpdate.Version.ToString(), update.TargetFullRelease.Version.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    return MacUpdateCheckResult.UpdateReady(manager, pendingUpdate);
                }

                // Every package except the target's file is removed, for example an older .nupkg
                // or an interrupted .partial download.
                CleanLocalPackages(update.TargetFullRelease?.FileName);
                return MacUpdateCheckResult.UpdateReady(manager, update);
            }
            catch (NotInstalledException)
            {
                return MacUpdateCheckResult.NotVelopackInstalled();
            }
        }

        public Task DownloadAsync(
            MacUpdateCheckResult update,
            Action<int>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Results that lack a manager or an UpdateInfo complete at once: no update, not
            // configured, or the staged-release case. Otherwise the progress callback goes
            // straight to Velopack.
            if (update.Manager == null || update.UpdateInfo == null)
                return Task.CompletedTask;

            return update.Manager.DownloadUpdatesAsync(update.UpdateInfo, progress, cancellationToken);
        }

        private static string GetConfiguredUpdateUrl()
        {
            var environmentValue = Environment.GetEnvironmentVariable(UpdateUrlEnvironmentVariable);
            // A blank variable counts as unset, and the constructor trims the chosen value.
            if (!string.IsNullOrWhiteSpace(environmentValue))
                return environmentValue;

            return Constants.MacosUpdateUrl;
        }

        private static void CleanLocalPackages(string? packageToKeep)
        {
            // Cleanup is best effort: any error, including one from a single delete, is swallowed
            // and ends the pass, so the remaining files stay.
            try
            {
                var packagesDirectory = GetMacosPackagesDirectory();
                if (string.IsNullOrWhiteSpace(packagesDirectory) || !Directory.Exists(packagesDirectory))
                    return;

                foreach (var path in Directory.EnumerateFiles(packagesDirectory))
                {
                    // Only package archives and partial downloads are deleted; other files in the
                    // cache stay.
                    var extension = Path.GetExtension(path);
                    if (!string.Equals(extension, ".nupkg", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(extension, ".partial", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(packageToKeep) &&
                        string.Equals(Path.GetFileName(path), packageToKeep, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        private static string GetMacosPackagesDirectory()
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // HOME is the fallback when the user profile folder is empty. With neither available,
            // the empty path makes the cleanup return early.
            if (string.IsNullOrWhiteSpace(home))
                home = Environment.GetEnvironmentVariable("HOME") ?? "";

            return string.IsNullOrWhiteSpace(home)
                ? ""
                : Path.Combine(home, "Library", "Caches", "velopack", MacosVelopackPackageId, "packages");
        }
    }

    /// <summary>
    /// Pairs a status with the UpdateManager and release behind it; only UpdateReady results carry
    /// a manager.
    /// </summary>
    internal sealed class MacUpdateCheckResult
    {
        private MacUpdateCheckResult(
            MacUpdateCheckStatus status,
            UpdateManager? manager = null,
            VelopackAsset? update = null,
            UpdateInfo? updateInfo = null)
        {
            Status = status;
            Manager = manager;
            Update = update;
            UpdateInfo = updateInfo;
        }

        public MacUpdateCheckStatus Status { get; }
        public UpdateManager? Manager { get; }
        /// <summary>
        /// Size feeds EstimatedDownloadDuration: a 50 MiB package gives 25 seconds, while 10 MiB or
        /// a missing release falls to the 10-second floor.
        /// </summary>
        public VelopackAsset? Update { get; }
        public UpdateInfo? UpdateInfo { get; }

        /// <summary>
        /// The download reports no progress, so the install dialog moves its bar over this
        /// estimate: the package size at about 2 MB per second, and at least 10 seconds.
        /// </summary>
        public TimeSpan EstimatedDownloadDuration =>
            TimeSpan.FromSeconds(Math.Max(10, (Update?.Size ?? 0) / (2.0 * 1024 * 1024)));

        public static MacUpdateCheckResult NoUpdate() => new(MacUpdateCheckStatus.NoUpdate);

        public static MacUpdateCheckResult NotConfigured() => new(MacUpdateCheckStatus.NotConfigured);

        public static MacUpdateCheckResult NotVelopackInstalled() => new(MacUpdateCheckStatus.NotVelopackInstalled);

        /// <summary>
        /// This overload leaves UpdateInfo null, so DownloadAsync skips the result. The overload
        /// below keeps the UpdateInfo and uses its TargetFullRelease as the asset.
        /// </summary>
        public static MacUpdateCheckResult UpdateReady(UpdateManager manager, VelopackAsset update)
        {
            return new MacUpdateCheckResult(MacUpdateCheckStatus.UpdateReady, manager, update);
        }

        public static MacUpdateCheckResult UpdateReady(UpdateManager manager, UpdateInfo updateInfo)
        {
            return new MacUpdateCheckResult(MacUpdateCheckStatus.UpdateReady, manager, updateInfo.TargetFullRelease, updateInfo);
        }
    }
}
