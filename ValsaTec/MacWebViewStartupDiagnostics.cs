using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ValsaTec
{
    /// <summary>
    /// Startup diagnostics for the native WebView on macOS. This layer only
    /// records environment information to a log file; it does not add retries
    /// or change native rendering.
    /// </summary>
    public static class MacWebViewStartupDiagnostics
    {
        /// <summary>
        /// Guards the log path and file writes across threads.
        /// </summary>
        private static readonly object Sync = new();
        /// <summary>
        /// Eight hex characters tag every line so runs in the same log can be told apart.
        /// </summary>
        private static readonly string Session = Guid.NewGuid().ToString("N")[..8];
        private static string? _path;

        public static void Initialize(
            bool enableOnOtherPlatforms = false,
            string? path = null)
        {
            // Off macOS this does nothing unless asked, leaving _path null so Write ignores
            // messages.
            if (!OperatingSystem.IsMacOS() && !enableOnOtherPlatforms)
                return;

            lock (Sync)
            {
                _path = path ?? Path.Combine(
                    Constants.GetAppDataFolder(),
                    "webview-startup.log");
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(
                        Path.GetFullPath(_path))!);
                    // Logs over 1 MiB are moved aside, replacing any older .previous file, so at
                    // most two files are kept.
                    if (File.Exists(_path) && new FileInfo(_path).Length > 1024 * 1024)
                        File.Move(_path, _path + ".previous", true);
                }
                catch
                {
                }
            }

            Write(
                $"Startup OS={RuntimeInformation.OSDescription}; " +
                $"architecture={RuntimeInformation.ProcessArchitecture}; " +
                $"app={Constants.DisplayVersion}; " +
                $"Avalonia={typeof(Avalonia.Controls.Control).Assembly.GetName().Version}; " +
                $"WebView={typeof(Avalonia.Controls.NativeWebView).Assembly.GetName().Version}; " +
                $"initFrameBytes={GetInitFrameSize()}");
        }

        /// <summary>
        /// Reads by reflection the size of the CGRect type used by the WebView's objc_msgSend
        /// binding; gives -1 if the interop type or a single matching method is missing, so the
        /// diagnostics never stop startup.
        /// </summary>
        public static int GetInitFrameSize()
        {
            try
            {
                var method = typeof(Avalonia.Controls.NativeWebView).Assembly
                    .GetType("Avalonia.Controls.Macios.Interop.Libobjc", true)!
                    .GetMethods(BindingFlags.Public | BindingFlags.Static);
                // A method with this name is used first when present; otherwise exactly one
                // four-parameter overload taking CGRect third must exist.
                var informed = method.FirstOrDefault(m =>
                    m.Name == "intptr_objc_msgSend_TormeRaCGRect64");
                var known = informed ?? method.Single(m =>
                    m.Name == "intptr_objc_msgSend" &&
                    m.GetParameters().Length == 4 &&
                    m.GetParameters()[2].ParameterType.Name == "CGRect");
                return Marshal.SizeOf(known.GetParameters()[2].ParameterType);
            }
            catch
            {
                return -1;
            }
        }

        public static void Write(string message)
        {
            lock (Sync)
            {
                // Messages before Initialize, or on skipped platforms, are dropped.
                if (_path == null)
                    return;
                try
                {
                    // UTC ISO 8601 timestamp; write failures are swallowed so logging never breaks
                    // startup.
                    File.AppendAllText(
                        _path,
                        $"{DateTimeOffset.UtcNow:O} [{Session}] {message}{Environment.NewLine}");
                }
                catch
                {
                }
            }
        }
    }
}
