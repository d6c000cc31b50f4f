/*
 * Holds the main window's maintenance and update UI: resetting settings, help and about menu
 * handlers, modal message and confirmation dialogs, update checks, and restarting the app. Dialog
 * methods called off the UI thread re-post themselves to the dispatcher. The void-returning ones
 * return at once. The result-returning ones pass the outcome back through a TaskCompletionSource.
 * An update check runs from CheckForUpdatesAsync through either the Linux checker or the
 * other-platform updater into a dialog. A confirmed install ends in RestartApplicationAsync, which
 * launches a new process and then shuts this one down. The _updateCheckInProgress and
 * _restartInProgress flags stop these flows from running twice at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using TormeRa.Core;
using TormeRa.Core.Localization;

namespace ValsaTec;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stops work, clears stored license data, removes the app-data folder and relaunches. An
    /// exception at any step skips the rest, including the restart, and is logged and shown as a
    /// warning instead.
    /// </summary>
    private async Task ResetApplicationSettingsAsync()
    {
        try
        {
            StopCurrentOperation();
            _licenseStorage?.Clear();

            var appDataFolder = Constants.GetAppDataFolder();
            // The folder is deleted only when its name passes IsTormeRaAppDataFolder and it
            // exists, so a missing folder still leads straight to the restart.
            if (IsTormeRaAppDataFolder(appDataFolder) && Directory.Exists(appDataFolder))
            {
                Directory.Delete(appDataFolder, recursive: true);
            }

            await RestartApplicationAsync();
        }
        catch (Exception ex)
        {
            LogToFile($"Could not reset application settings: {ex.Message}");
            await ShowMessage(L("AvaloniaResetSettingsFailed", ex.Message), L("WarningTitle"));
        }
    }

    /// <summary>
    /// Guards the recursive delete: only a folder whose last path segment is "TormeRa" (any case)
    /// is removed. Trailing separators are trimmed first, so "/home/u/.config/TormeRa/" still
    /// yields the name "TormeRa". An empty or whitespace path is rejected.
    /// </summary>
    private static bool IsTormeRaAppDataFolder(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return false;
        }

        // GetFullPath resolves relative segments before the name check: "/a/TormeRa/.." becomes
        // "/a", whose name "a" is rejected. Trimming matters because GetFileName("/x/TormeRa/") is
        // empty. A root such as "/" trims to "", which also fails the comparison.
        var normalized = Path.GetFullPath(folderPath).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        return string.Equals(Path.GetFileName(normalized), "TormeRa", StringComparison.OrdinalIgnoreCase);
    }

    private async void OnExportOptionsClick(object? sender, RoutedEventArgs e)
    {
        await ShowPreferencesDialog(2);
    }

    private void OnFaqClick(object? sender, RoutedEventArgs e)
    {
        // The FAQ and support handlers both build a site URL from a path and hand it to
        // OpenFileWithProcess.
        OpenFileWithProcess(SharedLocalizationManager.GetTormeRaUrl("/faq"));
    }

    private void OnSupportClick(object? sender, RoutedEventArgs e)
    {
        OpenFileWithProcess(SharedLocalizationManager.GetTormeRaUrl("/support"));
    }

    private async void OnAboutClick(object? sender, RoutedEventArgs e)
    {
        await ShowAboutDialog();
    }

    private async void OnCheckForUpdatesClick(object? sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync();
    }

    private async void OnFolderSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // While this flag is set, selection changes are ignored, so a selection set while it is
        // raised does not trigger a folder load.
        if (_updatingFolderSelection)
        {
            return;
        }

        var selectedFolder = GetComboFolderPath(_comboFolders);
        // An empty or whitespace path from the combo, such as no selection, loads nothing.
        if (string.IsNullOrWhiteSpace(selectedFolder))
        {
            return;
        }

        await LoadFolderAsync(selectedFolder, reload: false);
    }

    private async Task ShowMessage(string message, string title)
    {
        // Off the UI thread, the call is re-posted and this task finishes immediately, so awaiting
        // it then does not wait for the user to close the box.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(async () => await ShowMessage(message, title));
            return;
        }

        var okButton = CreateDialogButton(L("AvaloniaOk"), 80);
        // IsDefault lets Enter press OK. Since OK only closes the window, the dialog has no result
        // to return.
        okButton.IsDefault = true;

        var messageBox = new Window
        {
            Title = title,
            Width = 400,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Children =
                {
                    new TextBlock
                    {
                        Text = message,
                        Foreground = DialogPrimaryTextBrush(),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 20)
                    },
                    CreateDialogButtonPanel(okButton)
                }
            }
        };
        AppIcon.ApplyTo(messageBox);
        ApplyPlatformDialogBackground(messageBox);

        okButton.Click += (_, _) => messageBox.Close();
        // Modal to this window. The task completes when the box is closed by any means.
        await messageBox.ShowDialog(this);
    }

    private async Task CheckForUpdatesAsync()
    {
        // Re-posting means a call from a background thread returns before the check has run.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(async () => await CheckForUpdatesAsync());
            return;
        }

        // The flag is read and written only on the UI thread, past the re-post above, so a second
        // menu click during a check is simply dropped.
        if (_updateCheckInProgress)
        {
            return;
        }

        if (AppStoreDistribution.IsEnabled)
        {
            // The title is the menu label with "_" (the access-key marker) and "..." removed, e.g.
            // "_Check for Updates..." becomes "Check for Updates". The same trimming is used for
            // the update dialogs below.
            await ShowMessage("Updates are managed by the Mac App Store.", L("AvaloniaCheckForUpdatesMenu").Replace("_", "").Replace("...", ""));
            return;
        }

        if (!IsUpdateCheckSupportedOnThisPlatform())
        {
            await ShowMessage(L("AvaloniaUpdateNotConfiguredMessage"), L("UpdateCheckFailedTitle"));
            return;
        }

        // The flag and disabled menus are set before the first await, so nothing can start a
        // second check in between. The finally block undoes both on every exit path, early returns
        // included.
        _updateCheckInProgress = true;
        SetUpdateMenusEnabled(false);
        UpdateStatus(L("AvaloniaUpdateCheckingStatus"));

        try
        {
            // Yields to the dispatcher so pending UI work, such as the checking status just set,
            // can run before the check begins.
            await Task.Yield();

            // Linux uses its own checker and returns from this branch in every case. All other
            // supported platforms go through the updater below.
            if (OperatingSystem.IsLinux())
            {
                var linuxResult = await _linuxUpdateChecker.CheckAsync();
                if (linuxResult.Status == LinuxUpdateCheckStatus.NotConfigured)
                {
                    await ShowMessage(L("AvaloniaUpdateNotConfiguredMessage"), L("UpdateCheckFailedTitle"));
                    UpdateStatus(L("AvaloniaStatusReady"));
                    return;
                }

                if (linuxResult.Status == LinuxUpdateCheckStatus.NoUpdate)
                {
                    await ShowMessage(L("LinuxUpdateLatestVersionMessage", "7.5"), L("UpdateNoUpdateTitle"));
                    UpdateStatus(L("AvaloniaStatusReady"));
                    return;
                }

                await ShowLinuxUpdateAvailableDialog(linuxResult);
                UpdateStatus(L("AvaloniaStatusReady"));
                return;
            }

            var result = await _macAutoUpdater.CheckAsync();
            if (result.Status == MacUpdateCheckStatus.NotVelopackInstalled)
            {
                await ShowMessage(L("AvaloniaUpdateNotInstalledMessage"), L("UpdateCheckFailedTitle"));
                UpdateStatus(L("AvaloniaStatusReady"));
                return;
            }

            if (result.Status == MacUpdateCheckStatus.NoUpdate)
            {
                await ShowMessage(L("UpdateLatestVersionMessage"), L("UpdateNoUpdateTitle"));
                UpdateStatus(L("AvaloniaStatusReady"));
                return;
            }

            // An update result is usable only with both the update and its manager.
            // ShowUpdateInstallDialog checks the same pair again.
            if (result.Update == null || result.Manager == null)
            {
                await ShowMessage(L("AvaloniaUpdateUnavailableMessage"), L("UpdateCheckFailedTitle"));
                UpdateStatus(L("AvaloniaStatusReady"));
                return;
            }

            var latestVersion = result.Update.Version.ToString();
            var installStarted = await ShowUpdateInstallDialog(result, latestVersion);

            // When the install started, the app is already restarting, so the status is left as
            // the dialog set it.
            if (!installStarted)
            {
                UpdateStatus(L("AvaloniaStatusReady"));
            }
        }
        catch (Exception ex)
        {
            // The full exception is logged, but only its message is shown. Install errors
            // re-thrown by ShowUpdateInstallDialog also end up here.
            LogToFile($"{(OperatingSystem.IsLinux() ? "Linux" : "Mac")} update check failed: {ex}");
            await ShowMessage(L("UpdateCheckErrorMessage", ex.Message), L("UpdateCheckFailedTitle"));
            UpdateStatus(L("AvaloniaStatusReady"));
        }
        finally
        {
            _updateCheckInProgress = false;
            // Menus are re-enabled only where update checks are supported, so an unsupported
            // platform keeps them disabled after a failed or finished check.
            SetUpdateMenusEnabled(IsUpdateCheckSupportedOnThisPlatform());
        }
    }

    private async Task ShowLinuxUpdateAvailableDialog(LinuxUpdateCheckResult update)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(async () => await ShowLinuxUpdateAvailableDialog(update));
            return;
        }

        var cancelButton = CreateDialogButton(L("AvaloniaCancel"), 90);
        var downloadButton = CreateDialogButton(L("LinuxUpdateDownloadPageButton"), 140);
        cancelButton.IsCancel = true;
        downloadButton.IsDefault = true;

        // Empty or whitespace instructions from the checker fall back to the generic
        // manual-install text. Otherwise they are trimmed and shown as given.
        var instructions = string.IsNullOrWhiteSpace(update.Instructions)
            ? L("LinuxUpdateManualInstructions")
            : update.Instructions.Trim();

        var dialog = new Window
        {
            Title = L("AvaloniaCheckForUpdatesMenu").Replace("_", "").Replace("...", ""),
            Width = 520,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 16,
                Children =
                {
                    new TextBlock
                    {
                        Text = L("AvaloniaUpdateDialogHeader", update.LatestVersion),
                        FontSize = 18,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = DialogPrimaryTextBrush(),
                        TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        Text = L("LinuxUpdateVersionInfo", "7.5", update.LatestVersion),
                        Foreground = DialogSecondaryTextBrush(),
                        TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        Text = instructions,
                        Foreground = DialogSecondaryTextBrush(),
                        TextWrapping = TextWrapping.Wrap
                    },
                    CreateDialogButtonPanel(cancelButton, downloadButton)
                }
            }
        };
        AppIcon.ApplyTo(dialog);
        ApplyPlatformDialogBackground(dialog);

        cancelButton.Click += (_, _) => dialog.Close();
        // The download button opens the result's DownloadUrl and closes the dialog. Nothing is
        // installed from here.
        downloadButton.Click += (_, _) =>
        {
            OpenFileWithProcess(update.DownloadUrl);
            dialog.Close();
        };

        await dialog.ShowDialog(this);
    }

    private async Task<bool> ShowUpdateInstallDialog(MacUpdateCheckResult update, string version)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Marshals to the UI thread while keeping the result: the posted call completes the
            // source with its bool or its exception, and this caller awaits that.
            var source = new System.Threading.Tasks.TaskCompletionSource<bool>();
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    source.SetResult(await ShowUpdateInstallDialog(update, version));
                }
                catch (Exception ex)
                {
                    source.SetException(ex);
                }
            });
            return await source.Task;
        }

        // Without a manager and update there is nothing to install, so false is returned with no
        // dialog shown.
        if (update.Manager == null || update.Update == null)
        {
            return false;
        }

        var installStarted = false;
        var restartRequested = false;
        var closeBlocked = false;
        Exception? installError = null;
        // A null UpdateInfo is treated as "already downloaded". The install button then reads as a
        // restart, and no download or progress estimate happens.
        var updateAlreadyDownloaded = update.UpdateInfo == null;
        var cancelButton = CreateDialogButton(L("AvaloniaCancel"), 90);
        var installButton = CreateDialogButton(updateAlreadyDownloaded ? L("AvaloniaRestartNow") : L("AvaloniaUpdateInstallButton"), 120);
        cancelButton.IsCancel = true;
        installButton.IsDefault = true;
        var messageText = new TextBlock
        {
            Text = updateAlreadyDownloaded
                ? L("AvaloniaUpdateReadyToRestartMessage", version)
                : L("AvaloniaUpdateInstallMessage", version),
            Foreground = DialogSecondaryTextBrush(),
            TextWrapping = TextWrapping.Wrap
        };
        // The status line stays hidden until the install button is pressed.
        var statusText = new TextBlock
        {
            Text = updateAlreadyDownloaded ? "" : L("AvaloniaUpdateWaitingStatus"),
            Foreground = DialogSecondaryTextBrush(),
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap
        };
        var progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Height = 10,
            IsVisible = false,
            IsIndeterminate = true,
            Value = 0,
            Background = TormeRaThemePalette.ProgressTrack(IsDialogDarkThemeActive()),
            Foreground = TormeRaThemePalette.ProgressAccent(IsDialogDarkThemeActive())
        };
        var dialog = new Window
        {
            Title = L("AvaloniaCheckForUpdatesMenu").Replace("_", "").Replace("...", ""),
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 16,
                Children =
                {
                    new TextBlock
                    {
                        Text = L("AvaloniaUpdateDialogHeader", version),
                        FontSize = 18,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = DialogPrimaryTextBrush(),
                        TextWrapping = TextWrapping.Wrap
                    },
                    messageText,
                    progressBar,
                    statusText,
                    CreateDialogButtonPanel(cancelButton, installButton)
                }
            }
        };
        AppIcon.ApplyTo(dialog);
        ApplyPlatformDialogBackground(dialog);
        // Declared before the Closing handler so that handler can stop the timer once the install
        // click creates it.
        DispatcherTimer? estimatedDownloadTimer = null;

        // Closing is refused while an install is running, so Escape or the window's close button
        // can't dismiss the dialog mid-apply. The error path clears closeBlocked first, and the
        // success path sets restartRequested first, so their Close() goes through.
        dialog.Closing += (_, eventArgs) =>
        {
            if ((closeBlocked || installStarted) && !restartRequested)
            {
                eventArgs.Cancel = true;
                return;
            }

            // Any allowed close stops the estimate timer, so it does not keep ticking a bar in a
            // closed window.
            estimatedDownloadTimer?.Stop();
        };
        cancelButton.Click += (_, _) => dialog.Close();
        installButton.Click += async (_, _) =>
        {
            try
            {
                // Buttons are disabled and closing is blocked before the first await, so the
                // dialog cannot be dismissed or re-clicked while the install runs.
                installButton.IsEnabled = false;
                cancelButton.IsEnabled = false;
                closeBlocked = true;
                progressBar.IsIndeterminate = false;
                progressBar.Value = updateAlreadyDownloaded ? 100 : 0;
                // The progress bar is shown only when a download is needed. An already-downloaded
                // update shows just the restarting status.
                progressBar.IsVisible = update.UpdateInfo != null;
                statusText.Text = updateAlreadyDownloaded ? L("AvaloniaUpdateRestartingStatus") : L("AvaloniaUpdateInstallingStatus");
                statusText.IsVisible = true;

                if (!updateAlreadyDownloaded)
                {
                    // The timer drives the progress bar from the update's
                    // EstimatedDownloadDuration while DownloadAsync runs.
                    estimatedDownloadTimer = StartEstimatedDownloadTimer(progressBar, update.EstimatedDownloadDuration);
                }

                // Install arguments are configured on non-Linux platforms before the manager is
                // told to apply updates.
                if (!System.OperatingSystem.IsLinux())
                {
                    await ConfigureMacUpdateInstallArgumentsAsync(update.Manager);
                }

                // The session is persisted before the update is queued and the app restarts.
                await LicenseManager.PersistSessionIfNeededAsync();

                if (updateAlreadyDownloaded)
                {
                    // Passes a null update to apply since the download is already on disk. restart
                    // is false in both branches because this method relaunches the app itself
                    // through RestartApplicationAsync.
                    update.Manager.WaitExitThenApplyUpdates(
                        toApply: null,
                        silent: false,
                        restart: false,
                        restartArgs: null);
                }
                else
                {
                    await new MacAutoUpdater().DownloadAsync(update);
                    update.Manager.WaitExitThenApplyUpdates(
                        update.Update,
                        silent: false,
                        restart: false,
                        restartArgs: null);
                }

                progressBar.IsIndeterminate = false;
                progressBar.Value = 100;
                progressBar.IsVisible = true;
                statusText.Text = L("AvaloniaUpdateRestartingStatus");
                statusText.IsVisible = true;
                // Both flags are set before Close so the Closing handler lets this close through.
                // installStarted also makes the method return true.
                installStarted = true;
                restartRequested = true;
                dialog.Close();
                // The dialog is closed before the restart so the shutdown does not meet a
                // still-open modal window.
                await RestartApplicationAsync();
            }
            catch (Exception ex)
            {
                // The error is stored rather than thrown inside the event handler. After the
                // dialog closes it is re-thrown to the caller, whose catch shows the failure
                // message.
                installError = ex;
                estimatedDownloadTimer?.Stop();
                // closeBlocked is cleared before Close and installStarted is still false, so the
                // Closing handler permits this close.
                closeBlocked = false;
                installButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
                statusText.Text = L("AvaloniaUpdateInstallFailedStatus");
                progressBar.IsVisible = false;
                dialog.Close();
            }
        };

        await dialog.ShowDialog(this);
        if (installError != null)
        {
            throw installError;
        }

        // True means an install was handed off and a restart requested. A cancelled dialog returns
        // false.
        return installStarted || restartRequested;
    }

    private void SetUpdateMenusEnabled(bool isEnabled)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => SetUpdateMenusEnabled(isEnabled));
            return;
        }

        // Either menu item can be null. Each one that exists gets the same enabled state.
        if (_menuMacCheckForUpdates != null)
        {
            _menuMacCheckForUpdates.IsEnabled = isEnabled;
        }

        if (_menuCheckForUpdates != null)
        {
            _menuCheckForUpdates.IsEnabled = isEnabled;
        }
    }

    private async Task RestartApplicationAsync()
    {
        // Repeated restart requests are ignored while one is in progress.
        if (_restartInProgress)
        {
            return;
        }

        _restartInProgress = true;

        try
        {
            // The new instance is started first. If that throws, no shutdown happens and the flag
            // is cleared so a later restart can be tried.
            StartNewApplicationInstance();

            // Under the classic desktop lifetime the whole app shuts down with exit code 0.
            // Otherwise only this window is closed.
            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
            {
                lifetime.Shutdown(0);
            }
            else
            {
                Close();
            }
        }
        catch (Exception ex)
        {
            _restartInProgress = false;
            await ShowMessage($"TormeRa could not restart automatically. {ex.Message}", L("WarningTitle"));
        }
    }

    private static void StartNewApplicationInstance()
    {
        // ProcessPath is tried first, then the current process's main module file name. If both
        // are empty, the restart fails with an exception.
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            executablePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        }

        if (string.IsNullOrWhiteSpace(executablePath))
        {
            throw new InvalidOperationException("Could not determine the application executable path.");
        }

        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
        {
            // On macOS inside an app bundle, "open -n" launches the bundle as a new instance even
            // though this one is still running.
            var appBundlePath = FindContainingAppBundle(executablePath);
            if (!string.IsNullOrWhiteSpace(appBundlePath))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "/usr/bin/open",
                    UseShellExecute = false,
                    ArgumentList = { "-n", appBundlePath }
                });
                return;
            }
        }

        // When running under the dotnet host, relaunching the host alone would not start this app,
        // so the app's DLL must be passed to it.
        if (IsDotNetHost(executablePath))
        {
            StartDotNetApplicationInstance(executablePath);
            return;
        }

        // For a standalone executable, the launch uses the base directory as working directory and
        // passes no command-line arguments.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = executablePath,
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = true
        });
    }

    private static bool IsDotNetHost(string processPath)
    {
        // Matches "dotnet" and "dotnet.exe" alike, since the extension is dropped and case is
        // ignored.
        return string.Equals(Path.GetFileNameWithoutExtension(processPath), "dotnet", StringComparison.OrdinalIgnoreCase);
    }

    private static void StartDotNetApplicationInstance(string dotnetPath)
    {
        var commandLineArgs = Environment.GetCommandLineArgs();
        // The app DLL is the first argument that ends in ".dll" and exists on disk.
        var applicationDllPath = commandLineArgs.FirstOrDefault(arg =>
            arg.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) &&
            File.Exists(arg));

        if (string.IsNullOrWhiteSpace(applicationDllPath))
        {
            // If no such argument is found, the DLL of the assembly defining App is used. It still
            // has to exist or the restart fails.
            applicationDllPath = typeof(App).Assembly.Location;
        }

        if (string.IsNullOrWhiteSpace(applicationDllPath) || !File.Exists(applicationDllPath))
        {
            throw new InvalidOperationException("Could not determine the application DLL path.");
        }

        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = dotnetPath,
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = false
        };
        // The DLL goes first, as the dotnet host expects.
        startInfo.ArgumentList.Add(applicationDllPath);

        // Element 0 is skipped and any repeat of the DLL path is dropped, so ["/p/app.dll", "--x"]
        // relaunches as dotnet /p/app.dll --x.
        foreach (var arg in commandLineArgs.Skip(1))
        {
            if (!string.Equals(arg, applicationDllPath, StringComparison.OrdinalIgnoreCase))
            {
                startInfo.ArgumentList.Add(arg);
            }
        }

        System.Diagnostics.Process.Start(startInfo);
    }

    /// <summary>
    /// Walks up from the executable's folder to the nearest ".app" directory. For example,
    /// /Applications/TormeRa.app/Contents/MacOS/TormeRa gives /Applications/TormeRa.app. Returns
    /// null when no ancestor is a bundle.
    /// </summary>
    private static string? FindContainingAppBundle(string executablePath)
    {
        var current = new DirectoryInfo(Path.GetDirectoryName(executablePath) ?? "");
        while (current != null)
        {
            if (current.Extension.Equals(".app", StringComparison.OrdinalIgnoreCase))
            {
                return current.FullName;
            }

            current = current.Parent;
        }

        return null;
    }

    private async Task<bool> ShowConfirmationDialog(string message, string title, string? confirmButtonText = null)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Same marshalling as the install dialog: the UI-thread call's result or exception
            // completes the source awaited here.
            var source = new System.Threading.Tasks.TaskCompletionSource<bool>();
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    source.SetResult(await ShowConfirmationDialog(message, title, confirmButtonText));
                }
                catch (Exception ex)
                {
                    source.SetException(ex);
                }
            });
            return await source.Task;
        }

        var confirmed = false;
        var cancelButton = CreateDialogButton(L("AvaloniaCancel"), 90);
        // A non-empty custom label gets a 100-wide button, the default OK label 80.
        var confirmButton = CreateDialogButton(confirmButtonText ?? L("AvaloniaOk"),
            string.IsNullOrWhiteSpace(confirmButtonText) ? 80 : 100);
        cancelButton.IsCancel = true;
        confirmButton.IsDefault = true;

        var dialog = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 20,
                Children =
                {
                    new TextBlock
                    {
                        Text = message,
                        Foreground = DialogPrimaryTextBrush(),
                        TextWrapping = TextWrapping.Wrap
                    },
                    CreateDialogButtonPanel(cancelButton, confirmButton)
                }
            }
        };
        AppIcon.ApplyTo(dialog);
        ApplyPlatformDialogBackground(dialog);

        confirmButton.Click += (_, _) =>
        {
            confirmed = true;
            dialog.Close();
        };
        cancelButton.Click += (_, _) => dialog.Close();

        await dialog.ShowDialog(this);
        // Only the confirm button sets confirmed, so Cancel, Escape or closing the window all
        // return false.
        return confirmed;
    }
}
