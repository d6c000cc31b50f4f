/*
 * On Linux, finds which program or desktop entry handles a file by running short child processes
 * (xdg-mime, and /bin/sh for command lookups), builds a trimmed environment for launched programs,
 * and writes optional open diagnostics to the log. Choosing a folder runs OnBrowseClick into
 * LoadFolderAsync. That method validates the folder, saves it as selected, then loads either from
 * cache or through LoadFiles on a background thread, saves the cache and shows completion.
 * Completion text is built from fileLoader counters and App.dicFiles, so it is only meaningful
 * after LoadFiles or the cache load has filled them. Progress is shown either in a native overlay
 * or inside the HTML view, and mirrored into the navigation history entry.
 */
using TormeRa;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using TormeRa.LegacyDocReader;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Text.Json;
using System.Threading;
using System;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Velopack;
using Avalonia.Platform.Storage;

namespace ValsaTec;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the command used to open office-type documents, or "" when the extension is not
    /// listed or no command is found. The desktop default wins if its id contains a known name and
    /// that command exists. Otherwise the first available command from a fixed list is used.
    /// Example: "Report.DOCX" gives ".docx"; with a default of "libreoffice-writer.desktop" and the
    /// command present, the result is "libreoffice". Each availability check starts a shell that
    /// may take up to two seconds.
    /// </summary>
    private static string FindLinuxDocumentOpener(string target, string defaultDesktopApp)
    {
        // Lowercasing lets ".DOCX" match the list; a name without an extension yields "" and
        // returns "" below.
        var extension = Path.GetExtension(target).ToLowerInvariant();

        if (!new[]
            {
                ".doc", ".docx", ".rtf", ".odt",
                ".xls", ".xlsx", ".ods",
                ".ppt", ".pptx", ".odp",
                ".wps", ".wpt", ".et", ".ett", ".dps", ".dpt"
            }.Contains(extension))
        {
            return "";
        }

        // A null default becomes "", so none of the three preference checks match and selection
        // falls through to the fixed list.
        var defaultApp = defaultDesktopApp?.Trim().ToLowerInvariant() ?? "";
        if (defaultApp.Contains("libreoffice") && IsCommandAvailable("libreoffice"))
        {
            return "libreoffice";
        }

        if (defaultApp.Contains("onlyoffice") && IsCommandAvailable("onlyoffice-desktopeditors"))
        {
            return "onlyoffice-desktopeditors";
        }

        if (defaultApp.Contains("wps") && IsCommandAvailable("wps"))
        {
            return "wps";
        }

        // FirstOrDefault stops at the first command found, so later entries are never probed.
        return new[] { "libreoffice", "lowriter", "onlyoffice-desktopeditors", "wps" }
            .FirstOrDefault(IsCommandAvailable) ?? "";
    }

    /// <summary>
    /// Makes two xdg-mime calls: one for the file's MIME type, then one for the default desktop id
    /// for that type. An empty type returns early, so the second process is not started.
    /// </summary>
    private static string GetLinuxDefaultDesktopAppForFile(string target)
    {
        var mimeType = GetLinuxMimeTypeForFile(target);
        if (string.IsNullOrWhiteSpace(mimeType))
        {
            return "";
        }

        // Yields "" when xdg-mime is absent, fails, prints nothing or runs past the timeout,
        // because the helper turns every failure into "".
        return RunLinuxCommandAndReadFirstLine("xdg-mime", "query", "default", mimeType);
    }

    private static string GetLinuxMimeTypeForFile(string target)
    {
        return RunLinuxCommandAndReadFirstLine("xdg-mime", "query", "filetype", target);
    }

    /// <summary>
    /// Matches by substring on the trimmed, lowercased id, so an id such as
    /// "Org.Example.Nautilus.desktop" counts through "nautilus". Null or blank ids are false.
    /// </summary>
    private static bool IsLinuxFileManagerDesktopApp(string desktopApp)
    {
        if (string.IsNullOrWhiteSpace(desktopApp))
        {
            return false;
        }

        var normalizedDesktopApp = desktopApp.Trim().ToLowerInvariant();
        return normalizedDesktopApp.Contains("nautilus")
            || normalizedDesktopApp.Contains("nemo")
            || normalizedDesktopApp.Contains("dolphin")
            || normalizedDesktopApp.Contains("thunar")
            || normalizedDesktopApp.Contains("caja")
            || normalizedDesktopApp.Contains("pcmanfm");
    }

    /// <summary>
    /// "command -v" is a shell builtin, not an executable, which is why the helper routes this
    /// exact call through /bin/sh. Any non-blank first line of output counts as available.
    /// </summary>
    private static bool IsCommandAvailable(string command)
    {
        var commandPath = RunLinuxCommandAndReadFirstLine("command", "-v", command);
        return !string.IsNullOrWhiteSpace(commandPath);
    }

    /// <summary>
    /// Replaces the child's inherited environment with a small set: identity, a fixed PATH, display
    /// and session variables, locale, and XDG directories. It does nothing off Linux. Values are
    /// read from this process's environment, not from startInfo, so clearing startInfo.Environment
    /// does not affect them.
    /// </summary>
    private static void ApplyCleanLinuxDesktopEnvironment(ProcessStartInfo startInfo)
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        // HOME prefers SNAP_REAL_HOME when that is set and not blank.
        var home = FirstNonEmptyEnvironmentValue("SNAP_REAL_HOME", "HOME");
        var user = FirstNonEmptyEnvironmentValue("USER", "LOGNAME");
        // The *_SNAP_ORIG variants take precedence over the plain XDG variables whenever they hold
        // a non-blank value.
        var dataDirs = FirstNonEmptyEnvironmentValue(
            "XDG_DATA_DIRS_VSCODE_SNAP_ORIG",
            "XDG_DATA_DIRS");
        var configDirs = FirstNonEmptyEnvironmentValue(
            "XDG_CONFIG_DIRS_VSCODE_SNAP_ORIG",
            "XDG_CONFIG_DIRS");

        // After Clear, only the variables set below reach the child. Blank values are skipped, so
        // a missing variable stays absent rather than set to empty.
        startInfo.Environment.Clear();

        SetProcessEnvironment(startInfo, "HOME", home);
        SetProcessEnvironment(startInfo, "USER", user);
        SetProcessEnvironment(startInfo, "LOGNAME", FirstNonEmptyEnvironmentValue("LOGNAME", "USER"));
        SetProcessEnvironment(startInfo, "SHELL", FirstNonEmptyEnvironmentValue("SHELL"));
        // PATH is a fixed list and is not inherited, so command lookups in the child do not depend
        // on this process's PATH.
        SetProcessEnvironment(
            startInfo,
            "PATH",
            "/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin:/usr/games:/usr/local/games:/snap/bin");

        SetProcessEnvironment(startInfo, "DISPLAY", FirstNonEmptyEnvironmentValue("DISPLAY"));
        SetProcessEnvironment(startInfo, "WAYLAND_DISPLAY", FirstNonEmptyEnvironmentValue("WAYLAND_DISPLAY"));
        SetProcessEnvironment(startInfo, "XAUTHORITY", FirstNonEmptyEnvironmentValue("XAUTHORITY"));
        SetProcessEnvironment(startInfo, "XDG_RUNTIME_DIR", FirstNonEmptyEnvironmentValue("XDG_RUNTIME_DIR"));
        SetProcessEnvironment(startInfo, "XDG_SESSION_TYPE", FirstNonEmptyEnvironmentValue("XDG_SESSION_TYPE"));
        SetProcessEnvironment(startInfo, "XDG_CURRENT_DESKTOP", FirstNonEmptyEnvironmentValue("XDG_CURRENT_DESKTOP"));
        SetProcessEnvironment(startInfo, "DESKTOP_SESSION", FirstNonEmptyEnvironmentValue("DESKTOP_SESSION"));
        SetProcessEnvironment(
            startInfo,
            "DBUS_SESSION_BUS_ADDRESS",
            FirstNonEmptyEnvironmentValue("DBUS_SESSION_BUS_ADDRESS"));

        SetProcessEnvironment(startInfo, "LANG", FirstNonEmptyEnvironmentValue("LANG"));
        SetProcessEnvironment(startInfo, "LC_ALL", FirstNonEmptyEnvironmentValue("LC_ALL"));
        SetProcessEnvironment(startInfo, "LC_MESSAGES", FirstNonEmptyEnvironmentValue("LC_MESSAGES"));

        // XDG_DATA_DIRS always receives a value, falling back to a fixed list when both sources
        // are blank. XDG_CONFIG_DIRS has no fallback and is left unset when blank.
        SetProcessEnvironment(
            startInfo,
            "XDG_DATA_DIRS",
            string.IsNullOrWhiteSpace(dataDirs)
                ? "/usr/share/ubuntu:/usr/share/gnome:/usr/local/share:/usr/share:/var/lib/snapd/desktop"
                : dataDirs);
        SetProcessEnvironment(startInfo, "XDG_CONFIG_DIRS", configDirs);
    }

    /// <summary>
    /// Checks names in argument order and returns the first value that is neither null nor
    /// whitespace. Returns "" when none qualify, including when no names are passed. Example: with
    /// USER="" and LOGNAME="u1", ("USER","LOGNAME") gives "u1".
    /// </summary>
    private static string FirstNonEmptyEnvironmentValue(params string[] names)
    {
        foreach (var name in names)
        {
            var value = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return "";
    }

    /// <summary>
    /// Whitespace-only values are dropped rather than written, so the child never sees an empty
    /// variable from this helper.
    /// </summary>
    private static void SetProcessEnvironment(ProcessStartInfo startInfo, string name, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            startInfo.Environment[name] = value;
        }
    }

    /// <summary>
    /// Runs a program with redirected output and returns its first stdout line, trimmed. It returns
    /// "" when the start fails, the process times out, there is no output, or any exception occurs.
    /// Callers therefore cannot tell a failure from an empty answer.
    /// </summary>
    private static string RunLinuxCommandAndReadFirstLine(string fileName, params string[] arguments)
    {
        try
        {
            ProcessStartInfo startInfo;

            // Rewrites "command -v X" as sh -c 'command -v "$1"' sh X. The name arrives as
            // positional parameter $1 and is never parsed as shell code; "sh" fills $0. The
            // rewrite needs at least two arguments, otherwise the call is started directly.
            if (fileName == "command" && arguments.Length >= 2 && arguments[0] == "-v")
            {
                startInfo = new ProcessStartInfo
                {
                    FileName = "/bin/sh",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                startInfo.ArgumentList.Add("-c");
                startInfo.ArgumentList.Add("command -v \"$1\"");
                startInfo.ArgumentList.Add("sh");
                startInfo.ArgumentList.Add(arguments[1]);
            }
            else
            {
                startInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                foreach (var argument in arguments)
                {
                    startInfo.ArgumentList.Add(argument);
                }
            }

            // Process.Start can return null when no new process is started; that case is treated
            // as no output.
            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return "";
            }

            // Waits up to 2000 ms. On timeout it attempts a kill, ignores any error from it (for
            // example, the process has already exited) and returns "".
            if (!process.WaitForExit(2000))
            {
                try
                {
                    process.Kill();
                }
                catch
                {
                }

                return "";
            }

            // Only the first line is read; the rest of the output is discarded. A null line,
            // meaning no output, becomes "".
            return process.StandardOutput.ReadLine()?.Trim() ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static string NormalizeOpenTarget(string path)
    {
        if (Uri.TryCreate(path, UriKind.Absolute, out var fileUri) && fileUri.IsFile)
        {
            return fileUri.LocalPath;
        }

        return path;
    }

    /// <summary>
    /// True for strings that do not parse as an absolute URI, or that parse as a file URI. False
    /// for other schemes such as http.
    /// </summary>
    private static bool IsLocalOpenTarget(string path)
    {
        return !Uri.TryCreate(path, UriKind.Absolute, out var uri) || uri.IsFile;
    }

    private bool OpenDiagnosticsEnabled
    {
        get
        {
            // Diagnostics are Linux-only and need TORMERA_OPEN_DIAGNOSTICS to equal "1" exactly.
            // Any other value keeps them off.
            return OperatingSystem.IsLinux()
                && string.Equals(
                    Environment.GetEnvironmentVariable("TORMERA_OPEN_DIAGNOSTICS"),
                    "1",
                    StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The flag is re-evaluated on every call, so a change to the variable is read at the next log
    /// attempt. The prefix lets diagnostic lines be picked out of the shared log file.
    /// </summary>
    private void LogOpenDiagnostic(string message)
    {
        if (!OpenDiagnosticsEnabled)
        {
            return;
        }

        var diagnostic = "[open-diagnostics] " + message;
        LogToFile(diagnostic);
    }

    /// <summary>
    /// Builds a one-line summary for the diagnostic log. Null or blank input gives "empty". The
    /// existence checks run on the normalized path, so a file URI describes the local file. On
    /// Linux, an existing file adds up to two xdg-mime processes, for example "isFile=True,
    /// isDirectory=False, mime='...', defaultDesktopApp='...'".
    /// </summary>
    private static string DescribeOpenTarget(string target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            return "empty";
        }

        var normalized = NormalizeOpenTarget(target);
        var isFile = File.Exists(normalized);
        var isDir = Directory.Exists(normalized);

        if (OperatingSystem.IsLinux() && isFile)
        {
            var mimeType = GetLinuxMimeTypeForFile(normalized);
            var defaultApp = string.IsNullOrWhiteSpace(mimeType)
                ? ""
                : RunLinuxCommandAndReadFirstLine("xdg-mime", "query", "default", mimeType);
            return $"isFile={isFile}, isDirectory={isDir}, mime='{mimeType}', defaultDesktopApp='{defaultApp}'";
        }

        return $"isFile={isFile}, isDirectory={isDir}";
    }

    /// <summary>
    /// Produces log text only; the quoted arguments are joined with spaces and are never executed.
    /// </summary>
    private static string DescribeProcessStartInfo(ProcessStartInfo startInfo)
    {
        var args = string.Join(" ", startInfo.ArgumentList.Select(QuoteShellArgumentForLog));
        return $"fileName='{startInfo.FileName}', arguments='{args}', useShellExecute={startInfo.UseShellExecute}, createNoWindow={startInfo.CreateNoWindow}";
    }

    /// <summary>
    /// Empty input gives ''. Text without spaces, tabs, quotes, backslashes or $ is returned as is.
    /// Anything else is wrapped in single quotes, with each inner quote written as '\''. Example:
    /// it's becomes 'it'\''s'.
    /// </summary>
    private static string QuoteShellArgumentForLog(string argument)
    {
        if (string.IsNullOrEmpty(argument))
        {
            return "''";
        }

        if (argument.IndexOfAny(new[] { ' ', '\t', '\'', '"', '\\', '$' }) < 0)
        {
            return argument;
        }

        return "'" + argument.Replace("'", "'\\''") + "'";
    }

    /// <summary>
    /// Logs the message and sets the status at once. The dialog is posted to the UI thread, so this
    /// method returns before the dialog is shown.
    /// </summary>
    private void ShowOpenTargetError(string message)
    {
        LogToFile(message);
        UpdateStatus(message);
        Dispatcher.UIThread.Post(async () =>
        {
            await ShowMessage(message, L("WarningTitle"));
        });
    }

    /// <summary>
    /// An async void event handler. A cancelled picker returns an empty list and nothing happens.
    /// Only the first folder is used because multiple selection is off.
    /// </summary>
    private async void OnBrowseClick(object? sender, RoutedEventArgs e)
    {
        var storageProvider = TopLevel.GetTopLevel(this)!.StorageProvider;
        var options = new FolderPickerOpenOptions
        {
            Title = L("AvaloniaChooseFolderTitle"),
            AllowMultiple = false
        };

        var folders = await storageProvider.OpenFolderPickerAsync(options);
        if (folders.Count == 0)
        {
            return;
        }

        var folder = folders[0];
        var folderPath = folder.Path.LocalPath;
        await SaveSecurityScopedBookmarkForFolderAsync(folder, folderPath);
        await LoadFolderAsync(folderPath, false);
    }

    /// <summary>
    /// Main folder-load pipeline. It validates the folder, records it as selected, clears the
    /// views, then tries the cache for a fresh pick. If that misses, it runs the full read, saves
    /// the cache and shows completion. With reload=true the cache read is skipped, and previous
    /// files are passed to the loader instead.
    /// </summary>
    private async Task LoadFolderAsync(string folderPath, bool reload)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return;
        }

        if (!await EnsureSecurityScopedFolderAccessAsync(folderPath))
        {
            var message = L("AvaloniaFolderNotFound", folderPath);
            LogToFile("Could not open security-scoped bookmark for folder: " + folderPath);
            await ShowMessage(message, L("AvaloniaLoadFolderTitle"));
            UpdateStatus(L("AvaloniaStatusFolderLoadingFailed"));
            return;
        }

        // Validation runs before any state changes, so a failure leaves selectedFolderPath and the
        // settings untouched.
        if (!TryValidateFolderForLoading(folderPath, out var accessError))
        {
            LogToFile(accessError);
            await ShowMessage(accessError, L("AvaloniaLoadFolderTitle"));
            UpdateStatus(L("AvaloniaStatusFolderLoadingFailed"));
            return;
        }

        // The folder is saved to settings before loading, so it stays selected even if the load
        // below is cancelled or fails.
        selectedFolderPath = folderPath;
        SaveSearchSettings();

        // The flag surrounds the programmatic combo update so that selection-change handling can
        // recognise it. It must be cleared afterwards, or later user selections would be treated
        // the same way.
        _updatingFolderSelection = true;
        SetSelectedFolderComboPath(selectedFolderPath);
        _updatingFolderSelection = false;
        var folderDisplay = GetFolderDisplayPath(selectedFolderPath);

        UpdateStatus(reload
            ? L("AvaloniaStatusReloadingFolder", folderDisplay)
            : L("AvaloniaStatusSelectedFolder", folderDisplay));

        // Clears the previous folder's view and context panel before the new load shows progress.
        ChangeHtml("");
        ClearContextPanel();

        // In spotlight search mode, a fresh pick loads no text. It empties the file dictionary and
        // the loader counters and marks the folder as chosen. A reload in this mode still goes
        // through the full load below.
        if (IsSpotlightSearchModeSelected() && !reload)
        {
            App.dicFiles.Clear();
            fileLoader.filesCount = 0;
            fileLoader.SetCachedFilesLoadedCount(0);
            folderIsChosen = true;
            return;
        }

        // ResetCancellationToken supplies a fresh token for this load. The finally block resets it
        // again, so a later cancel cannot reach a finished load.
        ShowFileLoadingProgress(folderDisplay);
        loadingFilesInProgress = true;
        var loadOperationToken = ResetCancellationToken();

        try
        {
            // The cache is only consulted for a fresh selection; a true result means App.dicFiles
            // was filled from the cache.
            if (!reload && await TryLoadFolderFromCacheAsync(folderPath, loadOperationToken))
            {
                CompleteFileLoadingProgress(true);
                folderIsChosen = true;
                UpdateStatus(L("AvaloniaStatusLoadedCachedTextFrom", folderPath));
                return;
            }

            // On reload, the previously cached file list, possibly null, is handed to the loader
            // together with the folder.
            var previousFilesForReload = reload
                ? await TryLoadPreviousFilesForReloadAsync(folderPath, loadOperationToken)
                : null;

            // The text read now replaces what was saved, so SaveFolderCacheAsync writes it again.
            lastCachedFolderPath = "";
            var loadSucceeded = await LoadFiles(folderPath, loadOperationToken, previousFilesForReload);
            // False means the read was cancelled. The UI ends up as in the
            // OperationCanceledException handler below.
            if (!loadSucceeded)
            {
                HideProgressUi();
                ChangeHtml(L("HtmlReadingFilesStopped"));
                ClearContextPanel();
                UpdateStatus(L("AvaloniaStatusReadingFilesStopped"));
                return;
            }

            // The save result only changes the status wording; the load counts as successful
            // either way.
            var saved = await SaveFolderCacheAsync(folderPath, loadOperationToken);
            RefreshRecentFoldersCombo(folderPath);
            CompleteFileLoadingProgress(false);
            UpdateStatus(saved
                ? L("AvaloniaStatusLoadedFilesFrom", App.dicFiles.Count, folderPath)
                : L("AvaloniaStatusLoadedFilesCacheNotSaved", App.dicFiles.Count, folderPath));
        }
        catch (OperationCanceledException)
        {
            HideProgressUi();
            ChangeHtml(L("HtmlReadingFilesStopped"));
            ClearContextPanel();
            UpdateStatus(L("AvaloniaStatusReadingFilesStopped"));
        }
        catch (Exception ex)
        {
            // Any other error is logged with the folder path, shown to the user and reported in
            // the status bar.
            HideProgressUi();
            LogToFile("Error loading folder " + folderPath + ": " + ex.Message);
            await ShowMessage(ex.Message, L("AvaloniaLoadFolderTitle"));
            UpdateStatus(L("AvaloniaStatusFolderLoadingFailed"));
        }
        finally
        {
            // Runs on every exit from the try block, including the early returns, so the
            // in-progress flag cannot stay set.
            loadingFilesInProgress = false;
            ResetCancellationToken();
        }
    }

    private async Task SaveSecurityScopedBookmarkForFolderAsync(IStorageFolder folder, string folderPath)
    {
        await Task.CompletedTask;
    }

    private async Task<bool> EnsureSecurityScopedFolderAccessAsync(string folderPath)
    {
        await Task.CompletedTask;
        return true;
    }

    private string GetSecurityScopedBookmarkId(string folderPath)
    {
        return "";
    }

    private static string GetSecurityScopedBookmarkKey(string folderPath)
    {
        return (folderPath ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, '/');
    }

    /// <summary>
    /// Directory.Exists rules out missing paths first. MoveNext then forces the directory to be
    /// opened and read, so permission errors surface here; an empty folder still passes. Errors are
    /// mapped to messages: access failures become "denied", a folder that vanished between checks
    /// becomes "not found", and other I/O errors include the system message. Any other exception
    /// type propagates to the caller.
    /// </summary>
    private static bool TryValidateFolderForLoading(string folderPath, out string message)
    {
        if (!Directory.Exists(folderPath))
        {
            message = L("AvaloniaFolderNotFound", folderPath);
            return false;
        }

        try
        {
            using var entries = Directory.EnumerateFileSystemEntries(folderPath).GetEnumerator();
            _ = entries.MoveNext();
            message = "";
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            message = L("AvaloniaFolderAccessDenied", folderPath);
            return false;
        }
        catch (System.Security.SecurityException)
        {
            message = L("AvaloniaFolderAccessDenied", folderPath);
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            message = L("AvaloniaFolderNotFound", folderPath);
            return false;
        }
        catch (IOException ex)
        {
            message = L("AvaloniaFolderAccessFailed", folderPath, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Starts progress at 0% and copies the same state into the current history entry, so
    /// navigating back to it shows progress too.
    /// </summary>
    private void ShowFileLoadingProgress(string folderPath)
    {
        var detail = L("AvaloniaFileLoadingInitial", folderPath);
        var ready = L("AvaloniaPreparingFileList");

        ShowProgressUi(detail, 0, ready);
        UpdateCurrentHistoryProgress(detail, 0, ready);
    }

    /// <summary>
    /// True only when _htmlContent exists and reports a native overlay. A null view gives false,
    /// which selects the HTML path, where the null-conditional calls then do nothing.
    /// </summary>
    private bool UseNativeProgressOverlay => _htmlContent?.UsesNativeProgressOverlay == true;

    /// <summary>
    /// True only on Linux while the Mac-style UI profile is off.
    /// </summary>
    private static bool UseLinuxHelpRenderer => OperatingSystem.IsLinux() && !PlatformProfile.UseMacUi;

    /// <summary>
    /// Clamps percent, so 150 shows as 100 and -5 as 0, and replaces null strings with "". Each
    /// control is updated only if present. Indeterminate mode hides the percent text. A blank
    /// detail hides the detail line. The native overlay is shown only in native mode; otherwise it
    /// is hidden and the HTML view draws the progress.
    /// </summary>
    private void ShowProgressUi(string message, int percent, string detail = "", bool isIndeterminate = false)
    {
        percent = Math.Clamp(percent, 0, 100);
        message ??= "";
        detail ??= "";

        if (_progressMessage != null)
        {
            _progressMessage.Text = message;
        }

        if (_fileLoadingProgress != null)
        {
            _fileLoadingProgress.IsIndeterminate = isIndeterminate;
            _fileLoadingProgress.Minimum = 0;
            _fileLoadingProgress.Maximum = 100;
            _fileLoadingProgress.Value = percent;
        }

        if (_progressText != null)
        {
            _progressText.Text = isIndeterminate ? "" : $"{percent}%";
        }

        if (_progressReady != null)
        {
            _progressReady.IsVisible = !string.IsNullOrWhiteSpace(detail);
            _progressReady.Text = detail;
        }

        if (UseNativeProgressOverlay)
        {
            if (_progressOverlay != null)
            {
                _progressOverlay.IsVisible = true;
            }
        }
        else
        {
            if (_progressOverlay != null)
            {
                _progressOverlay.IsVisible = false;
            }

            _htmlContent?.ShowProgress(message, percent, detail, isIndeterminate);
        }
    }

    /// <summary>
    /// Mirrors ShowProgressUi but forces a determinate 100%, choosing between the native overlay
    /// and the HTML view in the same way.
    /// </summary>
    private void CompleteProgressUi(string message, string detail = "")
    {
        message ??= "";
        detail ??= "";

        if (_progressMessage != null)
        {
            _progressMessage.Text = message;
        }

        if (_fileLoadingProgress != null)
        {
            _fileLoadingProgress.IsIndeterminate = false;
            _fileLoadingProgress.Minimum = 0;
            _fileLoadingProgress.Maximum = 100;
            _fileLoadingProgress.Value = 100;
        }

        if (_progressText != null)
        {
            _progressText.Text = "100%";
        }

        if (_progressReady != null)
        {
            _progressReady.IsVisible = !string.IsNullOrWhiteSpace(detail);
            _progressReady.Text = detail;
        }

        if (UseNativeProgressOverlay)
        {
            if (_progressOverlay != null)
            {
                _progressOverlay.IsVisible = true;
            }
        }
        else
        {
            if (_progressOverlay != null)
            {
                _progressOverlay.IsVisible = false;
            }

            _htmlContent?.CompleteProgress(message, detail);
        }
    }

    /// <summary>
    /// Hides both the native overlay and the HTML progress, whichever mode is active.
    /// </summary>
    private void HideProgressUi()
    {
        if (_progressOverlay != null)
        {
            _progressOverlay.IsVisible = false;
        }

        _htmlContent?.HideProgress();
    }

    /// <summary>
    /// The Linux free-version case replaces the normal completion. Otherwise the current progress
    /// message is kept as the heading and the completion text is added as detail. In native mode,
    /// the history entry is marked complete at 100%; otherwise the entry's HTML is replaced with
    /// the completion page.
    /// </summary>
    private void CompleteFileLoadingProgress(bool loadedFromCache)
    {
        if (ShouldShowLinuxFreeVersionCompletionHtml())
        {
            ShowLinuxFreeVersionCompletion(loadedFromCache);
            return;
        }

        var progressMessage = _progressMessage.Text ?? "";
        var ready = BuildFileLoadingCompletedMessage(loadedFromCache);

        CompleteProgressUi(progressMessage, ready);

        if (UseNativeProgressOverlay)
        {
            UpdateCurrentHistoryProgress(progressMessage, 100, ready, false, true);
        }
        else
        {
            ReplaceCurrentHistoryHtml(BuildFileLoadingCompletedHtml(loadedFromCache));
        }
    }

    /// <summary>
    /// All four conditions must hold: Linux, native overlay, appLicense 0, and a file limit reached
    /// by either flag.
    /// </summary>
    private bool ShouldShowLinuxFreeVersionCompletionHtml()
    {
        return OperatingSystem.IsLinux()
            && UseNativeProgressOverlay
            && appLicense == 0
            && (fileLoader.isFreeVersionLimitReached || fileLoader.MaxFilesReached == 1);
    }

    /// <summary>
    /// Updates the current history entry in place when historyCounter points inside the list.
    /// Otherwise it appends a new entry and moves the counter to it, so back and forward navigation
    /// stay consistent. It then shows the page, completes the overlay without detail, and refreshes
    /// the history buttons.
    /// </summary>
    private void ShowLinuxFreeVersionCompletion(bool loadedFromCache)
    {
        var progressMessage = _progressMessage.Text ?? "";
        var mainHtml = BuildMainHtml(BuildLinuxFreeVersionCompletionHtml(loadedFromCache));

        if (historyCounter >= 0 && historyCounter < historyList.Count)
        {
            var entry = historyList[historyCounter];
            entry.MainHtml = mainHtml;
            entry.IsSearchResults = false;
            entry.IsHelp = false;
            entry.IsProgress = true;
            entry.ProgressMessage = progressMessage;
            entry.ProgressDetail = "";
            entry.ProgressPercent = 100;
            entry.ProgressIsIndeterminate = false;
            entry.ProgressIsComplete = true;
        }
        else
        {
            var entry = CreateNavigationEntry(mainHtml, false, false);
            entry.IsProgress = true;
            entry.IsHelp = false;
            entry.ProgressMessage = progressMessage;
            entry.ProgressPercent = 100;
            entry.ProgressIsComplete = true;
            historyList.Add(entry);
            historyCounter = historyList.Count - 1;
        }

        _htmlContent.Text = mainHtml;
        CompleteProgressUi(progressMessage, "");
        UpdateHistoryButtons();
    }

    /// <summary>
    /// The processed count is the larger of the loader's count and the dictionary size, and the
    /// total is never below it. Example: loader total 120, processed 118, dictionary 119 gives "119
    /// of 120". The folder path is HTML-encoded before it goes into the localized template.
    /// </summary>
    private string BuildFileLoadingCompletedHtml(bool loadedFromCache)
    {
        var processedFiles = Math.Max(fileLoader.FilesProcessedCount, App.dicFiles.Count);
        var totalFiles = Math.Max(fileLoader.filesCount, processedFiles);
        var initialPath = L("FileLoadingInitialHtml", HttpUtility.HtmlEncode(GetFolderDisplayPath(selectedFolderPath ?? "")));
        var counter = HttpUtility.HtmlEncode(BuildFilesCounterText(processedFiles, totalFiles));
        var countMessage = BuildFilesCountMessageHtml(processedFiles);
        var ready = BuildReadyMessageHtml();
        var subfoldersHtml = GetSubfoldersNotIncludedHtml();

        return initialPath
            + BuildCompletedProgressBarHtml() + "<br>"
            + counter + countMessage + subfoldersHtml + "<br>" + ready;
    }

    /// <summary>
    /// Uses the same counts as the normal completion page, but without the folder path and bar; the
    /// leading breaks supply vertical spacing instead.
    /// </summary>
    private string BuildLinuxFreeVersionCompletionHtml(bool loadedFromCache)
    {
        var processedFiles = Math.Max(fileLoader.FilesProcessedCount, App.dicFiles.Count);
        var totalFiles = Math.Max(fileLoader.filesCount, processedFiles);
        var counter = HttpUtility.HtmlEncode(BuildFilesCounterText(processedFiles, totalFiles));
        var countMessage = BuildFilesCountMessageHtml(processedFiles);
        var ready = BuildReadyMessageHtml();
        var subfoldersHtml = GetSubfoldersNotIncludedHtml();

        return "<br><br><br><br><br>"
            + counter + countMessage + subfoldersHtml + "<br>" + ready;
    }

    /// <summary>
    /// Returns a static, fully filled bar with a fixed pixel width and a "100%" label.
    /// </summary>
    private string BuildCompletedProgressBarHtml()
    {
        var trackColor = "#E1E7E5";
        var accentColor = "#2C7A5C";

        return @"<br><br>
        <div class='progress-container' style='display:flex;align-items:center;gap:8px;'>
            <div class='progress-frame' style='width:350px;height:12px;background:" + trackColor + @";border:0;border-radius:8px;overflow:hidden;margin:0;'>
                <div class='progress-fill' style='display:block;width:350px;height:12px;background:" + accentColor + @";'></div>
            </div>
            <div class='progress-percent' style='color:" + accentColor + @";font-size:12px;font-weight:600;min-width:40px;'>100%</div>
        </div>
        <div style='clear:both'></div>";
    }

    /// <summary>
    /// An elapsed value containing ':' is treated as minutes, matching FormatElapsedTime; blank
    /// becomes "0" seconds. When a limit is reached the message leaves out the count: licensed
    /// users get the large-limit text plus extra HTML, free users the free text. Otherwise the
    /// count is grouped by the UI culture, for example 12345 as "12,345" in en-US.
    /// </summary>
    private string BuildFilesCountMessageHtml(int processedFiles)
    {
        var elapsedTime = string.IsNullOrWhiteSpace(fileLoader.ElapsedTime) ? "0" : fileLoader.ElapsedTime;
        var elapsedUnit = elapsedTime.Contains(":") ? L("TimeMinutes") : L("TimeSeconds");

        if (fileLoader.MaxFilesReached == 1 || fileLoader.isFreeVersionLimitReached)
        {
            if (appLicense == 1)
            {
                return L("FileLoadingProcessedMillionHtml", elapsedTime, elapsedUnit) + htmlLibrary.maxFilesFullVersion;
            }

            return L("FileLoadingProcessedFreeHtml", elapsedTime, elapsedUnit);
        }

        var formattedCount = processedFiles.ToString("N0", System.Globalization.CultureInfo.CurrentUICulture);
        return L("FileLoadingProcessedHtml", formattedCount, elapsedTime, elapsedUnit);
    }

    /// <summary>
    /// Licensed users always get the full-version text. Free users get an extra limit note when
    /// either limit flag is set.
    /// </summary>
    private string BuildReadyMessageHtml()
    {
        if (appLicense == 1)
        {
            return htmlLibrary.readyFullVersion;
        }

        var ready = GetPlatformReadyFreeVersionHtml();
        if (fileLoader.MaxFilesReached == 1 || fileLoader.isFreeVersionLimitReached)
        {
            return ready + htmlLibrary.maxFilesFreeVersion;
        }

        return ready;
    }

    /// <summary>
    /// With the Mac UI, each listed key word is replaced with "Return" using ordinal,
    /// case-sensitive matching, so a lowercase "enter" is left as is.
    /// </summary>
    private string GetPlatformReadyFreeVersionHtml()
    {
        if (!PlatformProfile.UseMacUi)
        {
            return htmlLibrary.readyFreeVersion;
        }

        return htmlLibrary.readyFreeVersion
            .Replace("Enter", "Return", StringComparison.Ordinal)
            .Replace("Entrée", "Return", StringComparison.Ordinal)
            .Replace("Intro", "Return", StringComparison.Ordinal)
            .Replace("Eingabetaste", "Return", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns "" when there is no message. Otherwise the message is trimmed, HTML-encoded and
    /// placed after two line breaks.
    /// </summary>
    private string GetSubfoldersNotIncludedHtml()
    {
        var subfoldersMessage = GetSubfoldersNotIncludedMessage();
        return string.IsNullOrWhiteSpace(subfoldersMessage)
            ? ""
            : "<br><br>" + HttpUtility.HtmlEncode(subfoldersMessage.Trim());
    }

    private static string FormatElapsedTime(TimeSpan elapsed)
    {
        // From one minute on the value is total minutes and seconds, so one hour and five minutes
        // shows as "65:00". Below one minute the value shows one decimal, for example 4.25 s
        // becomes "4.3".
        if (elapsed.TotalMinutes >= 1)
        {
            return ((int)elapsed.TotalMinutes).ToString("00", System.Globalization.CultureInfo.InvariantCulture)
                + elapsed.ToString(@"\:ss", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Negative durations clamp to "0.0".
        return Math.Max(0, elapsed.TotalSeconds).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Plain-text counterpart of the completion HTML. The cached variant leaves out timing. The
    /// subfolder and limit parts each bring their own blank lines and are "" when they do not
    /// apply, so they add nothing then.
    /// </summary>
    private string BuildFileLoadingCompletedMessage(bool loadedFromCache)
    {
        var processedFiles = Math.Max(fileLoader.FilesProcessedCount, App.dicFiles.Count);
        var totalFiles = Math.Max(fileLoader.filesCount, processedFiles);
        var counter = BuildFilesCounterText(processedFiles, totalFiles);

        if (loadedFromCache)
        {
            return counter
                + Environment.NewLine
                + Environment.NewLine
                + L("AvaloniaLoadedCachedText")
                + GetSubfoldersNotIncludedMessage()
                + GetFreeVersionLimitMessage()
                + Environment.NewLine
                + Environment.NewLine
                + L("AvaloniaStatusReady") + ".";
        }

        var elapsedTime = string.IsNullOrWhiteSpace(fileLoader.ElapsedTime) ? "0" : fileLoader.ElapsedTime;
        var elapsedUnit = elapsedTime.Contains(":") ? L("TimeMinutes") : L("TimeSeconds");
        var formattedCount = processedFiles.ToString("N0", System.Globalization.CultureInfo.CurrentUICulture);
        return counter
            + Environment.NewLine
            + Environment.NewLine
            + L("AvaloniaFileLoadingProcessed", formattedCount, elapsedTime, elapsedUnit)
            + GetSubfoldersNotIncludedMessage()
            + GetFreeVersionLimitMessage()
            + Environment.NewLine
            + Environment.NewLine
            + L("AvaloniaStatusReady") + ".";
    }

    private string BuildFilesCounterText(int processedFiles, int totalFiles)
    {
        return L("AvaloniaFilesCounterProcessed", processedFiles, totalFiles);
    }

    /// <summary>
    /// Returns a message only when subfolders are excluded (a missing checkbox counts as unchecked)
    /// and the selected folder exists with at least one subdirectory. Any() stops at the first
    /// subdirectory. Enumeration errors are logged and treated as having no subfolders.
    /// </summary>
    private string GetSubfoldersNotIncludedMessage()
    {
        if (_checkIncludeSubfolders?.IsChecked == true
            || string.IsNullOrWhiteSpace(selectedFolderPath)
            || !Directory.Exists(selectedFolderPath))
        {
            return "";
        }

        try
        {
            if (!Directory.EnumerateDirectories(selectedFolderPath).Any())
            {
                return "";
            }
        }
        catch (Exception ex)
        {
            LogToFile("Error checking subfolders for " + selectedFolderPath + ": " + ex.Message);
            return "";
        }

        return Environment.NewLine
            + Environment.NewLine
            + L("AvaloniaSubfoldersNotIncluded");
    }

    /// <summary>
    /// Checks only isFreeVersionLimitReached; MaxFilesReached alone does not produce this note.
    /// </summary>
    private string GetFreeVersionLimitMessage()
    {
        if (!fileLoader.isFreeVersionLimitReached)
        {
            return "";
        }

        return Environment.NewLine + Environment.NewLine + L("AvaloniaFreeVersionLimit");
    }

    /// <summary>
    /// Resets the progress fields, then applies settings to the loader before reading. The
    /// Progress&lt;int&gt; is created on the calling UI thread, so its ProgressBarStep callbacks
    /// run through that thread's synchronization context while GetAllText runs on the thread pool.
    /// </summary>
    private async Task<bool> LoadFiles(string folderPath, CancellationToken loadCancellationToken, IReadOnlyList<FileData>? previousFiles = null)
    {
        progressWidth = 0;
        progressPercent = 0;

        var progress = new Progress<int>(ProgressBarStep);
        loadingFilesInProgress = true;

        ConfigureFileLoaderFromSettings();

        // Passing the token to Task.Run means an already-cancelled token prevents the start and
        // throws OperationCanceledException, which LoadFolderAsync catches.
        await Task.Run(() => fileLoader.GetAllText(folderPath, progress, loadCancellationToken, previousFiles), loadCancellationToken);
        // Cancellation is checked through both the loader flag and the token, because the loader
        // can stop without throwing. In that case folderIsChosen is left unchanged.
        if (fileLoader.WasLastLoadCancelled || loadCancellationToken.IsCancellationRequested)
        {
            return false;
        }

        folderIsChosen = true;
        return true;
    }
}
